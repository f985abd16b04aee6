/*
 * Lists fiscal years in a read-only grid and edits the focused year through the fields above it,
 * keeping both in step through the grid's focus events. Saves go through the FiscalYear model
 * after checks for date order, a non-empty name and overlap with other loaded years.
 * Closing-preview, undo-closing and final-close actions go to the report form and to
 * ClosingUndoService, each behind its own permission checks and confirmations. The permission
 * record is cached on first show, and ApplyPermissions recomputes every button and editor from
 * isNewMode and the year's closed flag after each load, fill or clear. The constructor must build
 * the grid and wire events before the first load so that loading the data fills the form.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Mask;
using DevExpress.XtraEditors.Repository;
using DevExpress.Utils;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraLayout;
using System.ComponentModel;
using System.Drawing;
using RalveDor.AppForms.Accounts;
using RalveDor.AppReports.Accounts;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraGrid;

namespace RalveDor
{
    public partial class FrmFiscalYears : XtraForm
    {
        /// <summary>
        /// True while the fields describe a year that does not exist yet. ApplyPermissions reads it
        /// to choose between the add-only and add-or-edit rules, and SaveOrUpdate reads it to
        /// decide whether to take an ID from the focused row. It is set by New and by focus leaving
        /// every row, and cleared by Refresh, by focusing a row and by a successful save.
        /// </summary>
        private bool isNewMode;
        /// <summary>
        /// Null until OnShown, so during construction every PR access asks PermissionService again.
        /// </summary>
        private PermissionRecord _pr;
        /// <summary>
        /// Key for the permission lookup, and the source form name on every logged exception.
        /// </summary>
        private const string ThisForm = "FrmFiscalYears";
        /// <summary>
        /// The order matters. SetupGridLayout must run before WireEvents, which re-subscribes the
        /// same view handlers. SetupCloseYearButton places its buttons relative to the designer's
        /// btnCloseYear. LoadGridData runs last so the first row can fill the form.
        /// </summary>
        public FrmFiscalYears()
        {
            InitializeComponent();
            SetMaskSettings_Date(dtStart, "تاريخ البداية");
            SetMaskSettings_Date(dtEnd, "تاريخ النهاية");
            txtName.Properties.NullValuePrompt = "اسم السنة المالية";
            txtName.Properties.NullValuePromptShowForEmptyValue = true;

            SetupGridLayout();
            WireEvents();
            SetupCloseYearButton();
            LoadGridData();

            // Lets the form see F3 before the focused editor does.
            this.KeyPreview = true;
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FrmFiscalYears_KeyDown);
        }

        // ════════════════════════════════════════════════════════════════════
        //  Permission helpers
        // ════════════════════════════════════════════════════════════════════
        private PermissionRecord PR =>
            _pr ?? PermissionService.For(ThisForm);

        /// <summary>
        /// Feeds only the save-button and editor enablement. The actual save check is
        /// EnsureCanAddOrEdit.
        /// </summary>
        private bool CanEditWithSupervisor =>
            PermissionUI.HasDirectOrSupervisor(PR, r => r.CanEdit, r => r.RequireSupervisorEdit);

        // Direct close/finalize: bypasses supervisor-PIN tunnel.
        private bool CanCloseFiscalYearDirect =>
            PR.CanClosePeriod || PR.CanApprove;

        // Effective: direct OR via PIN tunnel.
        private bool CanCloseFiscalYear =>
            CanCloseFiscalYearDirect || PR.RequireSupervisorEdit;

        /// <summary>
        /// A new year needs CanAdd alone and gets its own warning. An existing year goes through
        /// PermissionUI.EnsureAllowed with the edit and supervisor selectors, passing this form as
        /// owner.
        /// </summary>
        private bool EnsureCanAddOrEdit(bool isNew)
        {
            if (isNew)
            {
                if (PR.CanAdd) return true;
                MessageBox.Show("لا تملك صلاحية إضافة سنة مالية جديدة",
                    "السنوات المالية", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return PermissionUI.EnsureAllowed(
                PR,
                p => p.CanEdit,
                p => p.RequireSupervisorEdit,
                "تعديل سنة مالية",
                "السنوات المالية",
                this);
        }

        /// <summary>
        /// This is the gate shared by undo-closing, finalize and closing preview. It accepts
        /// CanClosePeriod or CanApprove directly, with RequireSupervisorEdit as the alternative
        /// selector.
        /// </summary>
        private bool EnsureCanCloseYear() =>
            PermissionUI.EnsureAllowed(
                PR,
                p => p.CanClosePeriod || p.CanApprove,
                p => p.RequireSupervisorEdit,
                "حذف سنة مالية",
                "السنوات المالية",
                this);

        // ── Models ────────────────────────────────────────────────────────
        private readonly FiscalYear fyModel = new FiscalYear();

        // BindingSource behind the grid
        BindingSource bs = new BindingSource();

        /// <summary>
        /// Permissions are checked here rather than in the constructor, so a user without CanView
        /// sees the window close right after it appears.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _pr = PermissionService.For(ThisForm);
            if (!PR.CanView)
            {
                MessageBox.Show("لا تملك صلاحية عرض السنوات المالية",
                    "السنوات المالية", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Returning right after Close skips ApplyPermissions on a form that is shutting
                // down.
                Close();
                return;
            }
            ApplyPermissions();
        }

        /// <summary>
        /// Sets all three properties together, so a disabled editor cannot be typed into, looks
        /// greyed and is skipped by Tab. A null editor is ignored.
        /// </summary>
        private static void SetEditorEnabled(BaseEdit edit, bool enabled)
        {
            if (edit == null) return;
            edit.Properties.ReadOnly = !enabled;
            edit.Enabled = enabled;
            edit.TabStop = enabled;
        }

        /// <summary>
        /// A null override counts as an open year. For example, in edit mode with CanAdd false,
        /// edit allowed and the year closed: Save, Delete, Close and the four editors are disabled,
        /// while Undo and Finalize still follow CanCloseFiscalYear.
        /// </summary>
        private void ApplyPermissions(bool? isClosedOverride = null)
        {
            bool canAdd = PR.CanAdd;
            bool canEditDirect = CanEditWithSupervisor;
            bool canDelete = PR.CanDelete;
            // In "new" mode, the only relevant permission is add. In edit mode,
            // PIN-gated edit counts. This prevents a user with only canAdd
            // from being able to "save" changes to an existing year just
            // because both canAdd and canEditDirect are computed the same way.
            bool canSave = isNewMode ? canAdd : (canAdd || canEditDirect);
            bool isClosed = isClosedOverride ?? false;
            if (btnNew != null) btnNew.Enabled = canAdd;
            if (btnSave != null) btnSave.Enabled = canSave && !isClosed;
            if (btnDelete != null) btnDelete.Enabled = canDelete && !isClosed;
            if (btnRefresh != null) btnRefresh.Enabled = true;

            // Close/finalize buttons use the dedicated close permission,
            // not the canAdd || canEdit combined ceiling.
            if (btnCloseYear != null)
                btnCloseYear.Enabled = CanCloseFiscalYear && !isClosed;
            if (btnUndoClosing != null)
                btnUndoClosing.Enabled = CanCloseFiscalYear; // Undo works on closed years too
            if (btnFinalizeYear != null)
                btnFinalizeYear.Enabled = CanCloseFiscalYear;

            // Same rule as canSave, further blocked for a closed year, so the fields are editable
            // exactly when Save is usable.
            bool editableMode = (isNewMode ? canAdd : (canAdd || canEditDirect)) && !isClosed;
            if (txtName != null) SetEditorEnabled(txtName, editableMode);
            if (dtStart != null) SetEditorEnabled(dtStart, editableMode);
            if (dtEnd != null) SetEditorEnabled(dtEnd, editableMode);
            if (txtNotes != null) SetEditorEnabled(txtNotes, editableMode);
            if (chkClosed != null)
            {
                // A year being created cannot be marked closed from the form, whatever the close
                // permission.
                if (isNewMode)
                {
                    SetEditorEnabled(chkClosed, false);
                    chkClosed.Checked = false;
                }
                else
                {
                    bool allowCheckboxToggle = CanCloseFiscalYear && !isClosed;
                    SetEditorEnabled(chkClosed, allowCheckboxToggle);
                }
            }
        }

        /// <summary>
        /// Hooks the toolbar buttons to their actions and makes sure the grid focus and
        /// double-click handlers are each subscribed once.
        /// </summary>
        private void WireEvents()
        {
            if (btnNew != null) btnNew.Click += (s, e) =>
            {
                // Set before ClearForm, because ClearForm ends with ApplyPermissions, which reads
                // this flag.
                isNewMode = true;
                ClearForm();
                if (chkClosed != null)
                {
                    SetEditorEnabled(chkClosed, false);
                    chkClosed.Checked = false;
                }
            };
            if (btnSave != null) btnSave.Click += (s, e) => SaveOrUpdate();
            if (btnRefresh != null) btnRefresh.Click += (s, e) =>
            {
                // Leaving new mode first makes LoadGridData focus row 0 and fill the form instead
                // of clearing it.
                isNewMode = false;
                LoadGridData();
            };
            if (btnDelete != null) btnDelete.Click += (s, e) => DeleteYear();

            // Grid navigation stays enabled — only the form fields move with it.
            if (view != null)
            {
                // Removing before adding keeps a single subscription, since SetupGridLayout
                // wires the same handlers first.
                view.FocusedRowChanged -= View_FocusedRowChanged;
                // Focus changes drive the form fields; see View_FocusedRowChanged for the mode
                // switch.
                view.FocusedRowChanged += View_FocusedRowChanged;

                view.DoubleClick -= View_DoubleClick;
                view.DoubleClick += View_DoubleClick;
            }
        }

        // Undo-closing and finalize buttons are added at runtime beside btnCloseYear.
        private SimpleButton btnUndoClosing;
        /// <summary>
        /// Created at runtime, and stays null when btnCloseYear is absent; ApplyPermissions
        /// null-checks both runtime buttons.
        /// </summary>
        private SimpleButton btnFinalizeYear;
        private IContainer components;
        private LayoutControl layoutControl1;
        private DevExpress.XtraGrid.GridControl grid;
        private GridView view;
        private CheckEdit chkClosed;
        private SimpleButton btnSave;
        private LayoutControlGroup Root;
        private LayoutControlItem layoutControlItem1;
        private LayoutControlItem layoutControlItem2;
        private LayoutControlItem layoutControlItem3;
        private SimpleButton btnRefresh;
        private SimpleButton btnDelete;
        private SimpleButton btnNew;
        private TextEdit txtName;
        private LayoutControlItem layoutControlItem4;
        private LayoutControlItem layoutControlItem5;
        private LayoutControlItem layoutControlItem6;
        private LayoutControlItem layoutControlItem7;
        private DateEdit dtStart;
        private DateEdit dtEnd;
        private LayoutControlItem layoutControlItem8;
        private LayoutControlItem layoutControlItem9;
        private LayoutControlItem layoutControlItem10;
        private TextEdit txtNotes;
        /// <summary>
        /// Its Click is wired in InitializeComponent to BtnClosingPreview_Click, which opens the
        /// closing preview rather than closing anything itself.
        /// </summary>
        private SimpleButton btnCloseYear;
        private LayoutControlItem layoutControlItem11;

        /// <summary>
        /// Adds the undo and finalize buttons to btnCloseYear's parent as plain controls with no
        /// layout items, stepping left one button width plus a 6-pixel gap each. For example, with
        /// Left 600 and Width 100, undo goes at x 494 and finalize at x 388. Nothing is added when
        /// btnCloseYear is null.
        /// </summary>
        private void SetupCloseYearButton()
        {
            if (btnCloseYear == null) return;

            btnUndoClosing = new SimpleButton
            {
                Name = "btnUndoClosing",
                Text = "فتح السنة",
                Size = btnCloseYear.Size,
                Location = new System.Drawing.Point(
                    btnCloseYear.Left - btnCloseYear.Width - 6,
                    btnCloseYear.Top),
                Anchor = btnCloseYear.Anchor
            };
            btnUndoClosing.Click += BtnUndoClosing_Click;

            btnFinalizeYear = new SimpleButton
            {
                Name = "btnFinalizeYear",
                Text = "إقفال نهائي",
                Size = btnCloseYear.Size,
                Location = new System.Drawing.Point(
                    btnCloseYear.Left - 2 * (btnCloseYear.Width + 6),
                    btnCloseYear.Top),
                Anchor = btnCloseYear.Anchor
            };
            btnFinalizeYear.Click += BtnFinalizeYear_Click;

            btnCloseYear.Parent.Controls.Add(btnUndoClosing);
            btnCloseYear.Parent.Controls.Add(btnFinalizeYear);
        }

        /// <summary>
        /// Returns 0 when no data row is focused or the table has no FiscalYearID column. Callers
        /// treat 0 or less as nothing selected.
        /// </summary>
        private int GetSelectedYearId()
        {
            var row = view?.GetFocusedDataRow();
            if (row == null || !row.Table.Columns.Contains("FiscalYearID")) return 0;
            return Convert.ToInt32(row["FiscalYearID"]);
        }

        /// <summary>
        /// Reopens a closed year in stages, and any refusal returns early. The stages are: the
        /// close permission, a preview that can block the undo, a confirmation listing the entries
        /// to reverse, an extra confirmation if the next year has posted movements, the CanUnpost
        /// permission, a supervisor PIN, and a reason. Only then is the service called. Any
        /// exception is logged under Accounting and shown as a generic error.
        /// </summary>
        private void BtnUndoClosing_Click(object sender, EventArgs e)
        {
            try
            {
                if (!EnsureCanCloseYear()) return;

                int fyId = GetSelectedYearId();
                if (fyId <= 0) return;

                var svc = new ClosingUndoService();
                // The preview decides whether undo is possible, which entries will be reversed,
                // and whether a following year is affected.
                var preview = svc.BuildPreview(fyId);

                if (!preview.CanUndo)
                {
                    MessageBox.Show(preview.BlockReason, "فتح السنة",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // One bullet line per entry, giving its kind, head code and creation date.
                string entrySummary = string.Join("\n",
                    System.Linq.Enumerable.Select(preview.EntriesToReverse,
                        en => $"• {en.Kind}: {en.RegHeadCode} ({en.CreatedDate})"));

                string nextYearWarning = preview.NextYearHasMovements
                    ? $"\n\n⚠️ تحذير: السنة '{preview.NextFiscalYearName}' تحتوي على {preview.NextYearMovementCount} حركة مُرحَّلة.\nستحتاج لتأكيد إضافي لاستكمال العملية."
                    : "";

                var confirm = MessageBox.Show(
                    $"سيتم فتح السنة '{preview.FiscalYearName}' عن طريق قيود عكسية لـ:\n{entrySummary}{nextYearWarning}\n\nمتابعة؟",
                    "تأكيد فتح السنة المالية",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (confirm != DialogResult.Yes) return;

                // Passed to the service. It is true when the next year has no movements, or once
                // the user accepts the second warning.
                bool allowNextYear = !preview.NextYearHasMovements;
                if (preview.NextYearHasMovements)
                {
                    // Defaults to No, so pressing Enter on this warning cancels the operation.
                    var nextYearConfirm = MessageBox.Show(
                        $"سنة '{preview.NextFiscalYearName}' تحتوي على {preview.NextYearMovementCount} حركة مُرحَّلة.\nالمتابعة ستفتح هذه السنة أيضاً.\n\nمتأكد؟",
                        "تحذير — سيتم فتح سنة تاريخية",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                    if (nextYearConfirm != DialogResult.Yes) return;
                    allowNextYear = true;
                }

                // Checked after the confirmations and separately from the close gate above, so the
                // user also needs CanUnpost or its supervisor path.
                if (!PermissionUI.EnsureAllowed(
                        PR,
                        p => p.CanUnpost,
                        p => p.RequireSupervisorEdit,
                        "فتح سنة مالية مقفلة",
                        "السنوات المالية",
                        this))
                    return;

                // Requires the supervisor PIN on every undo, whichever permission path let the
                // user this far.
                if (!RalveDor.AppForms.UserAndLogin.FrmSupervisorPin.Require(
                        "سيتم فتح السنة '" + preview.FiscalYearName + "'", this))
                    return;

                string reason = DevExpress.XtraEditors.XtraInputBox.Show(
                    "سبب فتح السنة:", "فتح السنة المالية", "");
                // The reason is trimmed before its length is counted. For example, "  short  "
                // trims to 5 characters and is rejected.
                if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 10)
                {
                    MessageBox.Show(
                        "يجب تحديد سبب الفتح (10 حرفاً على الأقل).",
                        "فتح السنة",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                // Disables the form while the service runs. The finally block restores it even
                // when UndoClosing throws, and the exception then reaches the outer catch.
                this.Cursor = Cursors.WaitCursor;
                this.Enabled = false;

                ClosingUndoService.UndoResult result;
                try
                {
                    result = svc.UndoClosing(
                        fyId,
                        global::App.AppSettings2.Default.CurrentUserID,
                        reason.Trim(),
                        allowNextYear);
                }
                finally
                {
                    this.Cursor = Cursors.Default;
                    this.Enabled = true;
                }

                MessageBox.Show(result.Message,
                    result.Success ? "تم فتح السنة" : "فشل",
                    MessageBoxButtons.OK,
                    result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

                // The grid is reloaded only on success, so a failed undo leaves the current grid
                // and form as they were.
                if (result.Success)
                    LoadGridData();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex, MelroliaErrorCategory.Accounting, nameof(BtnUndoClosing_Click),
                    sourceForm: ThisForm,
                    handlingAction: "UndoClosing", severity: MelroliaErrorSeverity.Error);
                MessageBox.Show("حدث خطأ أثناء فتح السنة المالية.", "خطأ",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Marks the focused year as finally closed after one confirmation and an optional reason.
        /// FinalizeYear returns an error text, and null or empty means success. Exceptions are
        /// logged under Accounting.
        /// </summary>
        private void BtnFinalizeYear_Click(object sender, EventArgs e)
        {
            try
            {
                if (!EnsureCanCloseYear()) return;

                var row = view?.GetFocusedDataRow();
                // The focused row is needed here as well as its ID, because the name in the
                // messages comes straight from its Name column.
                if (row == null) return;

                int fyId = GetSelectedYearId();
                if (fyId <= 0) return;

                string fyName = Convert.ToString(row["Name"]);

                var confirm = MessageBox.Show(
                    $"سيتم إقفال السنة '{fyName}' إقفالاً نهائياً.\n\n" +
                    "بعد الإقفال النهائي:\n" +
                    "• لن يمكن فتح السنة من زر 'فتح السنة'\n" +
                    "• القيود والحركات تبقى كما هي\n" +
                    "• البيانات تصبح للقراءة فقط\n\n" +
                    "متابعة الإقفال النهائي؟",
                    "تأكيد الإقفال النهائي",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                if (confirm != DialogResult.Yes) return;

                // Unlike undo, the reason is optional, so empty input or a cancelled box still
                // proceeds.
                string fnWarning = DevExpress.XtraEditors.XtraInputBox.Show(
                    "سبب الإقفال النهائي (اختياري):",
                    "إقفال نهائي",
                    "");

                var svc = new ClosingUndoService();
                string err = svc.FinalizeYear(
                    fyId,
                    global::App.AppSettings2.Default.CurrentUserID,
                    fnWarning);

                // Success reloads the grid. Otherwise the service's own message is shown as a
                // warning.
                if (string.IsNullOrEmpty(err))
                {
                    MessageBox.Show(
                        $"تم إقفال السنة '{fyName}' إقفالاً نهائياً.",
                        "تم الإقفال النهائي",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    LoadGridData();
                }
                else
                {
                    MessageBox.Show(err,
                        "لا يمكن الإقفال النهائي",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex, MelroliaErrorCategory.Accounting, nameof(BtnFinalizeYear_Click),
                    sourceForm: ThisForm,
                    handlingAction: "FinalizeYear", severity: MelroliaErrorSeverity.Error);
                MessageBox.Show("حدث خطأ أثناء الإقفال النهائي.", "خطأ",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ══════════════════════════════════════════════════════════════════════
        //  Load grid data
        // ══════════════════════════════════════════════════════════════════════
        private void LoadGridData()
        {
            // Refetches all years, rebinds them, fills or clears the form and reapplies
            // permissions. Any failure is logged and shown as a retry message.
            try
            {
                // Data_Get refreshes Dt_Get. The same table is rebound to the BindingSource that
                // SetupGridLayout attached to the grid.
                fyModel.Data_Get();
                bs.DataSource = fyModel.Dt_Get;
                // Columns are generated only when the view has none, which in practice is the
                // first load. Later loads keep the existing columns and only reapply captions.
                bool needsColumns = view.Columns.Count == 0 && fyModel.Dt_Get.Columns.Count > 0;

                // Batches the column, caption and focus changes into one repaint, and the finally
                // block guarantees EndUpdate even if one of them throws.
                view.BeginUpdate();
                try
                {
                    if (needsColumns) view.PopulateColumns();
                    ApplyArabicCaptions();
                    // In edit mode the first year gets focus so the form has something to show. In
                    // new mode focus is left alone.
                    if (!isNewMode && fyModel.Dt_Get.Rows.Count > 0)
                        view.FocusedRowHandle = 0;
                }
                finally
                {
                    view.EndUpdate();
                }

                // New mode keeps the blank entry form across a reload.
                if (isNewMode) ClearForm();
                else FillFormFromRow();

                // Reapplies permissions using the closed flag now shown in the checkbox. A missing
                // checkbox counts as an open year.
                ApplyPermissions(chkClosed?.Checked);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex, MelroliaErrorCategory.General, nameof(LoadGridData),
                    sourceForm: ThisForm,
                    handlingAction: "Load", severity: MelroliaErrorSeverity.Error);
                MessageBox.Show("حدث خطأ أثناء تحميل السنوات المالية. حاول مرة أخرى بعد قليل.",
                    "السنوات المالية", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Display and group formats both use year/month/day. A field not present in the view is
        /// ignored.
        /// </summary>
        private void SetDateFormat(string fieldName)
        {
            GridColumn col = view.Columns.ColumnByFieldName(fieldName);
            if (col == null) return;
            col.DisplayFormat.FormatType = FormatType.DateTime;
            col.DisplayFormat.FormatString = "yyyy/MM/dd";
            col.GroupFormat.FormatType = FormatType.DateTime;
            col.GroupFormat.FormatString = "yyyy/MM/dd";
        }

        // ══════════════════════════════════════════════════════════════════════
        //  Grid captions, date formats and layout
        // ══════════════════════════════════════════════════════════════════════
        private void ApplyArabicCaptions()
        {
            // Each caption is skipped when its column does not exist. The method runs on every
            // load, so captions survive column regeneration.
            SetCaption("FiscalYearID", "الرقم");
            SetCaption("Name", "اسم السنة المالية");
            SetCaption("StartDate", "تاريخ البداية");
            SetCaption("EndDate", "تاريخ النهاية");
            SetCaption("IsClosed", "مقفلة");
            SetCaption("Notes", "ملاحظات");
            SetCaption("CreatedDate", "تاريخ الإنشاء");
            SetCaption("CreatedById", "أنشأها");

            SetDateFormat("StartDate");
            SetDateFormat("EndDate");
            view.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
            // Keeps the grid read-only after PopulateColumns, with the shared Arabic layout helper
            // applied last.
            view.OptionsBehavior.Editable = false;
            RalveDor.Classes.ArabicReportLayoutHelper.ApplyGridLayout(view);
        }

        private void SetCaption(string fieldName, string caption)
        {
            GridColumn col = view.Columns.ColumnByFieldName(fieldName);
            if (col != null) col.Caption = caption;
        }

        // ══════════════════════════════════════════════════════════════════════
        //  Populate form from selected grid row
        // ══════════════════════════════════════════════════════════════════════
        private void FillFormFromRow()
        {
            // With no focused data row the form is cleared. Otherwise each field is read with a
            // tolerant helper, and Notes may be absent from the table.
            var row = view.GetFocusedDataRow();
            if (row == null) { ClearForm(); return; }

            txtName.Text = row["Name"]?.ToString() ?? "";
            dtStart.EditValue = GetDate(row, "StartDate");
            dtEnd.EditValue = GetDate(row, "EndDate");
            chkClosed.Checked = GetBool(row, "IsClosed");
            txtNotes.Text = row.Table.Columns.Contains("Notes") ? row["Notes"]?.ToString() ?? "" : "";
            // Enables or disables the editors and buttons according to the closed flag just
            // loaded.
            ApplyPermissions(chkClosed?.Checked);
        }

        /// <summary>
        /// Safely reads a DateTime column — returns today if value is NULL.
        /// </summary>
        private DateTime GetDate(DataRow row, string col)
        {
            // A missing column or a database null gives today's date, so an existing year never
            // shows empty date fields.
            if (!row.Table.Columns.Contains(col)) return DateTime.Today;
            return row[col] != DBNull.Value ? Convert.ToDateTime(row[col]) : DateTime.Today;
        }

        /// <summary>
        /// Safely reads a bool / byte column into a C# bool.
        /// MySQL may serialise tinyint(1) as Boolean or Byte depending on connector version.
        /// </summary>
        private bool GetBool(DataRow row, string col)
        {
            // A missing column or a null gives false. A boolean is returned as is, and any other
            // value is compared numerically, so byte 1 gives true and 0 gives false.
            if (!row.Table.Columns.Contains(col)) return false;

            var val = row[col];

            if (val == DBNull.Value) return false;
            if (val is bool) return (bool)val;
            return Convert.ToInt32(val) != 0;   // handles Byte (0/1) from MySQL tinyint
        }

        /// <summary>
        /// Focus is moved to the invalid handle so no grid row stays selected while entering a new
        /// year. The dates are emptied so SaveOrUpdate insists on both being chosen. Permissions
        /// are then reapplied as for an open year.
        /// </summary>
        private void ClearForm()
        {
            view.FocusedRowHandle = GridControl.InvalidRowHandle;
            view.ClearSelection();
            txtName.Text = "";
            dtStart.EditValue = null;
            dtEnd.EditValue = null;
            chkClosed.Checked = false;
            txtNotes.Text = "";
            if (chkClosed != null)
            {
                SetEditorEnabled(chkClosed, false);
            }
            ApplyPermissions(false);
        }

        // ══════════════════════════════════════════════════════════════════════
        //  DateEdit: calendar popup + mask
        // ══════════════════════════════════════════════════════════════════════
        private void SetMaskSettings_Date(DateEdit dt, string prompt)
        {
            // Uses the touch calendar, shows the prompt while empty, and sets the mask manager
            // through MaskSettings with the mask reused as the display format. The editor starts
            // empty.
            dt.Properties.CalendarView = CalendarView.TouchUI;
            dt.Properties.NullValuePrompt = prompt;
            dt.Properties.NullValuePromptShowForEmptyValue = true;
            dt.Properties.ShowToday = true;
            dt.Properties.ShowClear = true;
            dt.Properties.MaskSettings.Set("MaskManagerType", (object)"DevExpress.XtraEditors.Mask.DateTimeMaskManager");
            dt.Properties.Mask.UseMaskAsDisplayFormat = true;
            dt.EditValue = null;
        }

        /// <summary>
        /// Handles three starting states: a grid with a view, a grid without a view, and no grid at
        /// all, creating whatever is missing. InitializeComponent creates both, so normally only
        /// the options, row styling, binding, handlers and context menu below take effect.
        /// </summary>
        private void SetupGridLayout()
        {
            if (grid != null && view == null)
                view = grid.MainView as GridView;

            if (grid == null)
            {
                grid = new DevExpress.XtraGrid.GridControl { Dock = DockStyle.Fill };
                view = new GridView(grid);
                grid.MainView = view;
                grid.ViewCollection.Add(view);
                if (layoutControl1 != null) layoutControl1.Controls.Add(grid);
                else Controls.Add(grid);
            }
            else if (view == null)
            {
                view = new GridView(grid);
                grid.MainView = view;
                grid.ViewCollection.Add(view);
            }

            // Read-only grid
            view.OptionsBehavior.Editable = false;
            view.OptionsView.ShowGroupPanel = false;
            view.Appearance.HeaderPanel.TextOptions.HAlignment = HorzAlignment.Center;
            view.Appearance.Row.TextOptions.HAlignment = HorzAlignment.Center;

            // Closed rows are greyed out
            view.RowStyle += (s, e) =>
            {
                // Negative handles are not data rows, so they keep the default look.
                if (e.RowHandle < 0) return;
                // A missing cell value counts as not closed.
                bool closed = Convert.ToBoolean(
                    (s as DevExpress.XtraGrid.Views.Grid.GridView)
                        .GetRowCellValue(e.RowHandle, "IsClosed") ?? false);
                if (closed)
                {
                    // Closed years are drawn with a pale background and grey text.
                    e.Appearance.BackColor = System.Drawing.Color.FromArgb(250, 245, 245);
                    e.Appearance.ForeColor = System.Drawing.Color.Gray;
                }
            };
            // Prevent opening the in-cell editor on a closed row
            view.ShowingEditor += (s, e) =>
            {
                var gridView = s as DevExpress.XtraGrid.Views.Grid.GridView;
                if (gridView.FocusedRowHandle < 0) return;
                bool closed = Convert.ToBoolean(
                    gridView.GetFocusedRowCellValue("IsClosed") ?? false);
                // This stops in-cell editing of a closed year even if the view is later made
                // editable.
                if (closed) e.Cancel = true;
            };

            // BindingSource + row navigation wire-up
            grid.DataSource = bs;

            // Removing before adding keeps exactly one subscription even if this method runs more
            // than once.
            view.FocusedRowChanged -= View_FocusedRowChanged;
            view.DoubleClick -= View_DoubleClick;
            view.FocusedRowChanged += View_FocusedRowChanged;
            view.DoubleClick += View_DoubleClick;

            // The menu is added only when the grid has none, so a designer-assigned menu is kept.
            if (grid.ContextMenuStrip == null)
            {
                var ctxMenu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
                var openVouchers = new ToolStripMenuItem("عرض القيود المحاسبية لهذه السنة");
                openVouchers.Click += (s2, e2) => OpenVouchersForSelectedYear();
                ctxMenu.Items.Add(openVouchers);
                grid.ContextMenuStrip = ctxMenu;
            }
        }

        // ══════════════════════════════════════════════════════════════════════
        //  Context menu → open vouchers for selected year
        // ══════════════════════════════════════════════════════════════════════
        private void OpenVouchersForSelectedYear()
        {
            try
            {
                // Needs a focused data row with a non-null ID. The target form's own view
                // permission is checked by its name before it is opened.
                if (view == null || view.FocusedRowHandle < 0) return;
                var fyId = view.GetFocusedRowCellValue("FiscalYearID");
                if (fyId == null || fyId == DBNull.Value) return;

                // Permission gate — this form opens other forms (navigation).
                if (!PermissionUI.EnsureCanView(nameof(FrmFinancialPackage), this))
                    return;

                var frm = new FrmFinancialPackage(Convert.ToInt32(fyId));
                // Opened modeless and owned by this form, so it stays above this window without
                // blocking it.
                frm.Show(this);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex, MelroliaErrorCategory.Ui, nameof(OpenVouchersForSelectedYear),
                    sourceForm: ThisForm,
                    handlingAction: "OpenVouchers", severity: MelroliaErrorSeverity.Error);
                MessageBox.Show("تعذر فتح شاشة القيود.", "السنوات المالية",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ══════════════════════════════════════════════════════════════════════
        //  Grid navigation fills the form fields
        // ══════════════════════════════════════════════════════════════════════
        private void View_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {
            // A real row switches to edit mode and fills the fields. A negative handle, including
            // the one ClearForm sets, switches to new mode and clears them.
            if (e.FocusedRowHandle >= 0)
            {
                isNewMode = false;
                FillFormFromRow();
            }
            else
            {
                isNewMode = true;
                ClearForm();
            }
        }

        /// <summary>
        /// Double-clicking refills the fields from the focused row, undoing any unsaved edits in
        /// the form.
        /// </summary>
        private void View_DoubleClick(object sender, EventArgs e) => FillFormFromRow();

        // ══════════════════════════════════════════════════════════════════════
        //  SaveOrUpdate
        // ══════════════════════════════════════════════════════════════════════
        private void SaveOrUpdate()
        {
            // Permission is checked by mode first, then a closed focused year is refused. After
            // that come required dates, date order, required name and overlap, in that order. A
            // false result from Insert or Update ends the method quietly. Validation exceptions
            // flagged as user-facing are shown as warnings, and anything else is logged.
            if (!EnsureCanAddOrEdit(isNewMode)) return;
            DataRow selRow = view.GetFocusedDataRow();
            if (selRow != null && GetBool(selRow, "IsClosed"))
            {
                MessageBox.Show("لا يمكن تعديل سنة مالية مقفلة", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                // Stays 0 in new mode or when the row has no ID, and a 0 ID leads to Insert below.
                int fyId = 0;
                if (!isNewMode)
                {
                    DataRow row = view.GetFocusedDataRow();
                    if (row != null && row.Table.Columns.Contains("FiscalYearID") && row["FiscalYearID"] != DBNull.Value)
                        fyId = Convert.ToInt32(row["FiscalYearID"]);
                }

                // Checked before conversion, because Convert.ToDateTime would otherwise turn a
                // missing value into a default date.
                if (dtStart.EditValue == null || dtEnd.EditValue == null)
                {
                    MessageBox.Show("تاريخ البداية والنهاية مطلوبان", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                fyModel.FiscalYearID = fyId;
                fyModel.Name = txtName.Text?.Trim() ?? "";
                fyModel.StartDate = Convert.ToDateTime(dtStart.EditValue).Date;
                fyModel.EndDate = Convert.ToDateTime(dtEnd.EditValue).Date;
                // The closed flag comes from the model's lookup by ID, not from the checkbox,
                // which the user may be unable to change.
                fyModel.IsClosed = (fyId > 0) ? fyModel.IsClosedById(fyId) : false;
                fyModel.Notes = txtNotes.Text?.Trim() ?? "";

                // Equal start and end dates are accepted. Only a start after the end is rejected.
                if (fyModel.StartDate > fyModel.EndDate)
                {
                    MessageBox.Show("تاريخ بداية السنة يجب أن يكون قبل نهايتها", "تنبيه");
                    return;
                }
                if (string.IsNullOrWhiteSpace(fyModel.Name))
                {
                    MessageBox.Show("اسم السنة المالية مطلوب", "تنبيه");
                    return;
                }

                // Compares against the table from the last load. It excludes the year being edited
                // by ID, so editing a year never conflicts with itself.
                bool overlaps = fyModel.Dt_Get
                    .AsEnumerable()
                    .Where(IsOtherFiscalYearRow)
                    .Any(IntersectsExisting);

                if (overlaps)
                {
                    MessageBox.Show("الفترة المحددة تتقاطع مع سنة مالية أخرى", "تنبيه");
                    return;
                }

                // Which call runs depends on the ID: 0 inserts, anything else updates.
                if (!(fyId == 0 ? fyModel.Insert() : fyModel.Update())) return;

                MessageBox.Show(fyId == 0 ? "تم إضافة السنة بنجاح" : "تم تعديل السنة بنجاح",
                    "تم", MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Cleared before the reload so LoadGridData focuses row 0 and fills the form.
                isNewMode = false;
                LoadGridData();

                // A new year has no ID known here, so it is found again by its name in the Name
                // column, starting at row 0. With duplicate names the first match gets focus.
                if (fyId == 0)
                {
                    int rowIdx = view.LocateByDisplayText(0, view.Columns["Name"], fyModel.Name);
                    if (rowIdx >= 0) view.FocusedRowHandle = rowIdx;
                }
            }
            catch (InvalidOperationException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                // These messages are meant for the user, so they are shown as given and not
                // logged.
                MessageBox.Show(ex.Message, "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex, MelroliaErrorCategory.General, nameof(SaveOrUpdate),
                    sourceForm: ThisForm,
                    handlingAction: "SaveOrUpdate", severity: MelroliaErrorSeverity.Error);
                MessageBox.Show("حدث خطأ أثناء حفظ السنة المالية. حاول مرة أخرى بعد قليل.",
                    "السنوات المالية", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ══════════════════════════════════════════════════════════════════════
        //  DeleteYear
        // ══════════════════════════════════════════════════════════════════════
        private void DeleteYear()
        {
            // Delete needs CanDelete directly, with no supervisor path.
            if (!PR.CanDelete)
            {
                MessageBox.Show("لا تملك صلاحية حذف السنة المالية",
                    "السنوات المالية", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            DataRow selRow = view.GetFocusedDataRow();
            if (selRow != null && GetBool(selRow, "IsClosed"))
            {
                MessageBox.Show("لا يمكن حذف سنة مالية مقفلة", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            DataRow row = view.GetFocusedDataRow();
            if (row == null) return;

            int fyId = row.Table.Columns.Contains("FiscalYearID") && row["FiscalYearID"] != DBNull.Value
                ? Convert.ToInt32(row["FiscalYearID"]) : 0;
            // A row without a positive ID cannot be deleted, and the method returns without a
            // message.
            if (fyId <= 0) return;

            if (MessageBox.Show("هل أنت متأكد من حذف هذه السنة؟", "تأكيد الحذف",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            try
            {
                fyModel.FiscalYearID = fyId;
                try
                {
                    // A user-facing validation refusal shows its message and skips the reload.
                    // Other exceptions fall to the outer catch and are logged.
                    fyModel.Delete();
                }
                catch (InvalidOperationException ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
                {
                    MessageBox.Show(ex.Message, "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                LoadGridData();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex, MelroliaErrorCategory.General, nameof(DeleteYear),
                    sourceForm: ThisForm,
                    handlingAction: "Delete", severity: MelroliaErrorSeverity.Error);
                MessageBox.Show("حدث خطأ أثناء حذف السنة. حاول مرة أخرى بعد قليل.",
                    "السنوات المالية", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs when btnCloseYear is clicked. It opens the closing preview for the focused year's
        /// period, after the close gate and a check that the year is not already closed.
        /// </summary>
        private void BtnClosingPreview_Click(object sender, EventArgs e)
        {
            if (!EnsureCanCloseYear()) return;
            DataRow row = view.GetFocusedDataRow();
            if (row == null) return;

            // Both dates are read straight from the row, and time parts are dropped.
            DateTime fyStart = Convert.ToDateTime(row["StartDate"]).Date;
            DateTime fyEnd = Convert.ToDateTime(row["EndDate"]).Date;

            if (row.Table.Columns.Contains("IsClosed") && Convert.ToBoolean(row["IsClosed"]))
            {
                MessageBox.Show("السنة المالية مقفلة بالفعل", "تنبيه",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            OpenOrFocusClosingPreview(fyStart, fyEnd);
        }

        /// <summary>
        /// With no MDI parent, the preview is shown as a modal dialog and disposed afterwards.
        /// Inside an MDI parent, the first open preview child is brought forward and reloaded, or
        /// else a new child is created. New previews are configured non-embedded first and
        /// reconfigured embedded once Shown fires.
        /// </summary>
        private void OpenOrFocusClosingPreview(DateTime fyStart, DateTime fyEnd)
        {
            try
            {
                var parent = this.MdiParent;
                if (parent == null || parent.IsDisposed)
                {
                    using (var frm = new RptClosingPreview())
                    {
                        ConfigureClosingPreview(frm, fyStart, fyEnd, useEmbedded: false);
                        frm.Shown += (s, e) => ConfigureClosingPreview(s as RptClosingPreview, fyStart, fyEnd, useEmbedded: true);
                        frm.ShowDialog(this);
                    }
                    return;
                }

                foreach (Form child in parent.MdiChildren)
                {
                    if (child is RptClosingPreview existingPreview && !existingPreview.IsDisposed)
                    {
                        existingPreview.BringToFront();
                        existingPreview.Activate();
                        ConfigureClosingPreview(existingPreview, fyStart, fyEnd, useEmbedded: true);
                        return;
                    }
                }

                var preview = new RptClosingPreview();
                ConfigureClosingPreview(preview, fyStart, fyEnd, useEmbedded: false);
                preview.Shown += (s, e) => ConfigureClosingPreview(s as RptClosingPreview, fyStart, fyEnd, useEmbedded: true);
                preview.MdiParent = parent;
                preview.Show();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex, MelroliaErrorCategory.Ui, nameof(OpenOrFocusClosingPreview),
                    sourceForm: ThisForm,
                    handlingAction: "Open", severity: MelroliaErrorSeverity.Error);
                MessageBox.Show("حدث خطأ أثناء فتح شاشة الإقفال. حاول مرة أخرى بعد قليل.",
                    "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Sets the title to the period in year/month/day form and loads that period. A null or
        /// disposed preview is ignored, which also covers a failed cast of the Shown sender.
        /// </summary>
        private void ConfigureClosingPreview(RptClosingPreview preview, DateTime fyStart, DateTime fyEnd, bool useEmbedded)
        {
            if (preview == null || preview.IsDisposed) return;
            preview.Text = $"مسودة الإقفال — {fyStart:yyyy/MM/dd}  ←  {fyEnd:yyyy/MM/dd}";
            preview.LoadFromFiscalYearPeriod(fyStart, fyEnd, isEmbedded: useEmbedded);
        }
        /// <summary>
        /// The new year's ID is 0, so it is compared against every loaded row.
        /// </summary>
        private bool IsOtherFiscalYearRow(DataRow row)
            => row.Field<int>("FiscalYearID") != fyModel.FiscalYearID;

        /// <summary>
        /// Both ranges include their end days, so they overlap when each starts no later than the
        /// other ends. For example, an existing year ending on day D conflicts with a new year
        /// starting on D, but not with one starting on D plus one.
        /// </summary>
        private bool IntersectsExisting(DataRow row)
        {
            var existingStart = row.Field<DateTime>("StartDate").Date;
            var existingEnd = row.Field<DateTime>("EndDate").Date;

            return fyModel.StartDate <= existingEnd && fyModel.EndDate >= existingStart;
        }
        /// <summary>
        /// Disposes the designer component container when present, then the form itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout with right-to-left mirroring. The Enter key clicks Save through
        /// AcceptButton when the focused control does not consume it, and the close button's Click
        /// is wired here.
        /// </summary>
        private void InitializeComponent()
        {
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.dtStart = new DevExpress.XtraEditors.DateEdit();
            this.dtEnd = new DevExpress.XtraEditors.DateEdit();
            this.grid = new DevExpress.XtraGrid.GridControl();
            this.view = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.chkClosed = new DevExpress.XtraEditors.CheckEdit();
            this.btnSave = new DevExpress.XtraEditors.SimpleButton();
            this.btnRefresh = new DevExpress.XtraEditors.SimpleButton();
            this.btnDelete = new DevExpress.XtraEditors.SimpleButton();
            this.btnNew = new DevExpress.XtraEditors.SimpleButton();
            this.txtName = new DevExpress.XtraEditors.TextEdit();
            this.Root = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem5 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem10 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem4 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem6 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem7 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem8 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem9 = new DevExpress.XtraLayout.LayoutControlItem();
            this.txtNotes = new DevExpress.XtraEditors.TextEdit();
            this.btnCloseYear = new DevExpress.XtraEditors.SimpleButton();
            this.layoutControlItem11 = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dtStart.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtStart.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtEnd.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtEnd.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.view)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkClosed.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtName.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtNotes.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem5)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem10)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem11)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem9)).BeginInit();
            this.SuspendLayout();
            // 
            // layoutControl1
            // 
            this.layoutControl1.Controls.Add(this.dtStart);
            this.layoutControl1.Controls.Add(this.dtEnd);
            this.layoutControl1.Controls.Add(this.grid);
            this.layoutControl1.Controls.Add(this.chkClosed);
            this.layoutControl1.Controls.Add(this.btnSave);
            this.layoutControl1.Controls.Add(this.btnRefresh);
            this.layoutControl1.Controls.Add(this.btnDelete);
            this.layoutControl1.Controls.Add(this.btnNew);
            this.layoutControl1.Controls.Add(this.txtName);
            this.layoutControl1.Controls.Add(this.txtNotes);
            this.layoutControl1.Controls.Add(this.btnCloseYear);
            this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(0, 0);
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.OptionsView.RightToLeftMirroringApplied = true;
            this.layoutControl1.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.layoutControl1.Root = this.Root;
            this.layoutControl1.Size = new System.Drawing.Size(1192, 657);
            this.layoutControl1.TabIndex = 0;
            this.layoutControl1.Text = "layoutControl1";
            // 
            // dtStart
            // 
            this.dtStart.EditValue = null;
            this.dtStart.Location = new System.Drawing.Point(897, 52);
            this.dtStart.Name = "dtStart";
            this.dtStart.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.dtStart.Properties.Appearance.Options.UseFont = true;
            this.dtStart.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dtStart.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dtStart.Properties.Mask.UseMaskAsDisplayFormat = true;
            this.dtStart.Size = new System.Drawing.Size(218, 38);
            this.dtStart.StyleController = this.layoutControl1;
            this.dtStart.TabIndex = 6;
            // 
            // dtEnd
            // 
            this.dtEnd.EditValue = null;
            this.dtEnd.Location = new System.Drawing.Point(622, 52);
            this.dtEnd.Name = "dtEnd";
            this.dtEnd.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.dtEnd.Properties.Appearance.Options.UseFont = true;
            this.dtEnd.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dtEnd.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dtEnd.Properties.Mask.UseMaskAsDisplayFormat = true;
            this.dtEnd.Size = new System.Drawing.Size(204, 38);
            this.dtEnd.StyleController = this.layoutControl1;
            this.dtEnd.TabIndex = 7;
            // 
            // grid
            // 
            this.grid.Location = new System.Drawing.Point(16, 140);
            this.grid.MainView = this.view;
            this.grid.Name = "grid";
            this.grid.Size = new System.Drawing.Size(1160, 501);
            this.grid.TabIndex = 10;
            this.grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.view});
            // 
            // view
            // 
            this.view.Appearance.HeaderPanel.Font = new System.Drawing.Font("Tahoma", 9F);
            this.view.Appearance.HeaderPanel.Options.UseFont = true;
            this.view.Appearance.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.view.Appearance.Row.Font = new System.Drawing.Font("Tahoma", 9F);
            this.view.Appearance.Row.Options.UseFont = true;
            this.view.Appearance.Row.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.view.GridControl = this.grid;
            this.view.Name = "view";
            this.view.OptionsBehavior.Editable = false;
            this.view.OptionsView.ShowGroupPanel = false;
            // 
            // chkClosed
            // 
            this.chkClosed.Location = new System.Drawing.Point(16, 52);
            this.chkClosed.Name = "chkClosed";
            this.chkClosed.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.chkClosed.Properties.Appearance.Options.UseFont = true;
            this.chkClosed.Properties.Caption = "مقفلة";
            this.chkClosed.Size = new System.Drawing.Size(365, 27);
            this.chkClosed.StyleController = this.layoutControl1;
            this.chkClosed.TabIndex = 5;
            // 
            // btnSave
            // 
            this.btnSave.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.btnSave.Appearance.Options.UseFont = true;
            this.btnSave.Location = new System.Drawing.Point(622, 16);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(269, 30);
            this.btnSave.StyleController = this.layoutControl1;
            this.btnSave.TabIndex = 2;
            this.btnSave.Text = "💾 حفظ (F3)";
            // 
            // btnRefresh
            // 
            this.btnRefresh.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.btnRefresh.Appearance.Options.UseFont = true;
            this.btnRefresh.Location = new System.Drawing.Point(178, 16);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new System.Drawing.Size(203, 30);
            this.btnRefresh.StyleController = this.layoutControl1;
            this.btnRefresh.TabIndex = 3;
            this.btnRefresh.Text = "🔄 تحديث";
            // 
            // btnDelete
            // 
            this.btnDelete.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.btnDelete.Appearance.Options.UseFont = true;
            this.btnDelete.Location = new System.Drawing.Point(16, 16);
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Size = new System.Drawing.Size(156, 30);
            this.btnDelete.StyleController = this.layoutControl1;
            this.btnDelete.TabIndex = 4;
            this.btnDelete.Text = "🗑 حذف";
            // 
            // btnNew
            // 
            this.btnNew.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.btnNew.Appearance.Options.UseFont = true;
            this.btnNew.Location = new System.Drawing.Point(897, 16);
            this.btnNew.Name = "btnNew";
            this.btnNew.Size = new System.Drawing.Size(279, 30);
            this.btnNew.StyleController = this.layoutControl1;
            this.btnNew.TabIndex = 0;
            this.btnNew.Text = "➕ جديد";
            // 
            // txtName
            // 
            this.txtName.Location = new System.Drawing.Point(387, 52);
            this.txtName.Name = "txtName";
            this.txtName.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.txtName.Properties.Appearance.Options.UseFont = true;
            this.txtName.Size = new System.Drawing.Size(172, 38);
            this.txtName.StyleController = this.layoutControl1;
            this.txtName.TabIndex = 8;
            // 
            // txtNotes
            // 
            this.txtNotes.Location = new System.Drawing.Point(16, 96);
            this.txtNotes.Name = "txtNotes";
            this.txtNotes.Properties.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.txtNotes.Properties.Appearance.Options.UseFont = true;
            this.txtNotes.Size = new System.Drawing.Size(1057, 38);
            this.txtNotes.StyleController = this.layoutControl1;
            this.txtNotes.TabIndex = 9;
            // 
            // btnCloseYear
            // 
            this.btnCloseYear.Appearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.btnCloseYear.Appearance.Options.UseFont = true;
            this.btnCloseYear.Location = new System.Drawing.Point(387, 16);
            this.btnCloseYear.Name = "btnCloseYear";
            this.btnCloseYear.Size = new System.Drawing.Size(229, 30);
            this.btnCloseYear.StyleController = this.layoutControl1;
            this.btnCloseYear.TabIndex = 11;
            this.btnCloseYear.Text = "🔒 إغلاق السنة";
            this.btnCloseYear.Click += new System.EventHandler(this.BtnClosingPreview_Click);
            // 
            // Root
            // 
            this.Root.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.Root.GroupBordersVisible = false;
            this.Root.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItem1,
            this.layoutControlItem5,
            this.layoutControlItem10,
            this.layoutControlItem2,
            this.layoutControlItem4,
            this.layoutControlItem11,
            this.layoutControlItem3,
            this.layoutControlItem6,
            this.layoutControlItem7,
            this.layoutControlItem8,
            this.layoutControlItem9});
            this.Root.Name = "Root";
            this.Root.Size = new System.Drawing.Size(1192, 657);
            this.Root.TextVisible = false;
            // 
            // layoutControlItem1
            // 
            this.layoutControlItem1.Control = this.grid;
            this.layoutControlItem1.Location = new System.Drawing.Point(0, 124);
            this.layoutControlItem1.Name = "layoutControlItem1";
            this.layoutControlItem1.Size = new System.Drawing.Size(1166, 507);
            this.layoutControlItem1.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItem1.TextVisible = false;
            // 
            // layoutControlItem5
            // 
            this.layoutControlItem5.Control = this.btnDelete;
            this.layoutControlItem5.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem5.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItem5.Name = "layoutControlItem5";
            this.layoutControlItem5.Size = new System.Drawing.Size(162, 36);
            this.layoutControlItem5.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItem5.TextVisible = false;
            // 
            // layoutControlItem10
            // 
            this.layoutControlItem10.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItem10.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem10.Control = this.txtNotes;
            this.layoutControlItem10.Location = new System.Drawing.Point(0, 80);
            this.layoutControlItem10.Name = "layoutControlItem10";
            this.layoutControlItem10.Size = new System.Drawing.Size(1166, 44);
            this.layoutControlItem10.Text = "ملاحظات";
            this.layoutControlItem10.TextLocation = DevExpress.Utils.Locations.Left;
            // 
            // layoutControlItem2
            // 
            this.layoutControlItem2.Control = this.chkClosed;
            this.layoutControlItem2.Location = new System.Drawing.Point(0, 36);
            this.layoutControlItem2.Name = "layoutControlItem2";
            this.layoutControlItem2.Size = new System.Drawing.Size(371, 44);
            this.layoutControlItem2.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItem2.TextVisible = false;
            // 
            // layoutControlItem4
            // 
            this.layoutControlItem4.Control = this.btnRefresh;
            this.layoutControlItem4.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem4.Location = new System.Drawing.Point(162, 0);
            this.layoutControlItem4.Name = "layoutControlItem4";
            this.layoutControlItem4.Size = new System.Drawing.Size(209, 36);
            this.layoutControlItem4.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItem4.TextVisible = false;
            // 
            // layoutControlItem11
            // 
            this.layoutControlItem11.Control = this.btnCloseYear;
            this.layoutControlItem11.Location = new System.Drawing.Point(371, 0);
            this.layoutControlItem11.Name = "layoutControlItem11";
            this.layoutControlItem11.Size = new System.Drawing.Size(235, 36);
            this.layoutControlItem11.TextVisible = false;
            // 
            // layoutControlItem3
            // 
            this.layoutControlItem3.Control = this.btnSave;
            this.layoutControlItem3.Location = new System.Drawing.Point(606, 0);
            this.layoutControlItem3.Name = "layoutControlItem3";
            this.layoutControlItem3.Size = new System.Drawing.Size(275, 36);
            this.layoutControlItem3.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItem3.TextVisible = false;
            // 
            // layoutControlItem6
            // 
            this.layoutControlItem6.Control = this.btnNew;
            this.layoutControlItem6.ControlAlignment = System.Drawing.ContentAlignment.TopRight;
            this.layoutControlItem6.Location = new System.Drawing.Point(881, 0);
            this.layoutControlItem6.Name = "layoutControlItem6";
            this.layoutControlItem6.Size = new System.Drawing.Size(285, 36);
            this.layoutControlItem6.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItem6.TextVisible = false;
            // 
            // layoutControlItem7
            // 
            this.layoutControlItem7.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItem7.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem7.Control = this.txtName;
            this.layoutControlItem7.Location = new System.Drawing.Point(371, 36);
            this.layoutControlItem7.Name = "layoutControlItem7";
            this.layoutControlItem7.Size = new System.Drawing.Size(235, 44);
            this.layoutControlItem7.Text = "اسم السنة المالية";
            this.layoutControlItem7.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.CustomSize;
            this.layoutControlItem7.TextLocation = DevExpress.Utils.Locations.Left;
            this.layoutControlItem7.TextToControlDistance = 5;
            // 
            // layoutControlItem8
            // 
            this.layoutControlItem8.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItem8.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem8.Control = this.dtEnd;
            this.layoutControlItem8.Location = new System.Drawing.Point(606, 36);
            this.layoutControlItem8.Name = "layoutControlItem8";
            this.layoutControlItem8.Size = new System.Drawing.Size(275, 44);
            this.layoutControlItem8.Text = "تاريخ النهاية";
            this.layoutControlItem8.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.CustomSize;
            this.layoutControlItem8.TextLocation = DevExpress.Utils.Locations.Left;
            this.layoutControlItem8.TextToControlDistance = 5;
            // 
            // layoutControlItem9
            // 
            this.layoutControlItem9.AppearanceItemCaption.Font = new System.Drawing.Font("Tahoma", 9F);
            this.layoutControlItem9.AppearanceItemCaption.Options.UseFont = true;
            this.layoutControlItem9.Control = this.dtStart;
            this.layoutControlItem9.Location = new System.Drawing.Point(881, 36);
            this.layoutControlItem9.Name = "layoutControlItem9";
            this.layoutControlItem9.Size = new System.Drawing.Size(285, 44);
            this.layoutControlItem9.Text = "تاريخ البداية";
            this.layoutControlItem9.TextAlignMode = DevExpress.XtraLayout.TextAlignModeItem.CustomSize;
            this.layoutControlItem9.TextLocation = DevExpress.Utils.Locations.Left;
            this.layoutControlItem9.TextToControlDistance = 5;
            // 
            // FrmFiscalYears
            // 
            this.AcceptButton = this.btnSave;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1192, 657);
            this.Controls.Add(this.layoutControl1);
            this.DoubleBuffered = true;
            this.Name = "FrmFiscalYears";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.Text = "السنوات المالية";
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dtStart.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtStart.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtEnd.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtEnd.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.view)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkClosed.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtName.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtNotes.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Root)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem5)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem10)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem11)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem6)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem7)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem8)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem9)).EndInit();
            this.ResumeLayout(false);

        }

        // ── F3 = Save, provided the button is enabled ───────────────────
        private void FrmFiscalYears_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // Only plain F3 is handled, and only when Save is visible and enabled, so the key
            // obeys the same permission state as the button.
            if (e.KeyCode == Keys.F3 && !e.Control && !e.Alt && !e.Shift
                && btnSave != null && btnSave.Visible && btnSave.Enabled)
            {
                // PerformClick goes through the button's Click handler, so F3 runs the same
                // SaveOrUpdate path.
                btnSave.PerformClick();
                e.Handled = true;
                // Marking the key handled and suppressed keeps F3 from also reaching the focused
                // editor.
                e.SuppressKeyPress = true;
            }
        }
    }
}
