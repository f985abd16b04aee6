/*
 * Provides three project surfaces on PlainListSurface, each passing its row loader to the base
 * constructor and refreshing through Reload. The project file surface lists projects and saves a
 * new one from a code, name and contract value form, then reports the new id through ProjectSaved.
 * The dashboard and completion loaders are given to the base constructor and cannot read instance
 * fields, so each surface stores its project id in its own static field before calling Reload. The
 * completion surface lists the completion checks and has a button that completes the project with
 * the service's resolved final value.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;

namespace RalveDor.AppForms.Projects
{
    // The first commit lacks these surfaces; each is the plainest form its host needs, on the
    // services beside it.

    /// <summary>Project file: the project list of <see cref="ProjectFileService.LoadList"/> and a
    /// code/name/contract value form that saves a new project through <see cref="ProjectFileService.Save"/>.</summary>
    public sealed class ProjectFileWpfSurface : PlainListSurface
    {
        /// <summary>
        /// Assigned from outside; the dashboard button does nothing while it is null or no row is
        /// selected.
        /// </summary>
        public static Action<int> OpenProjectDashboard;

        /// <summary>
        /// Only the add permission is kept; SaveNew checks it.
        /// </summary>
        private readonly bool _canAdd;
        private readonly TextBox _code, _name, _value;

        public ProjectFileWpfSurface(bool canAdd, bool canEdit, bool canDelete, bool modalNew)
            : base(MyStr.s("ملف المشروع", "Project file"), () => new ProjectFileService().LoadList(string.Empty, string.Empty))
        {
            _canAdd = canAdd;
            var form = new StackPanel { Orientation = Orientation.Horizontal };
            form.Children.Add(FormKit.Field(MyStr.s("الرمز", "Code"), out _code));
            form.Children.Add(FormKit.Field(MyStr.s("اسم المشروع", "Project name"), out _name));
            form.Children.Add(FormKit.NumberField(MyStr.s("قيمة العقد", "Contract value"), out _value));
            foreach (FrameworkElement f in form.Children) f.Width = 200;
            // Placed in row 2 of the surface layout, with a 40-unit top margin.
            SetRow(form, 2);
            Children.Add(form);
            form.Margin = new Thickness(0, 40, 0, 0);
            AddButton(MyStr.s("حفظ مشروع جديد", "Save new project"), () => SaveNew());
            AddButton(MyStr.s("لوحة المشروع", "Dashboard"), () => { if (SelectedCenterId > 0) OpenProjectDashboard?.Invoke(SelectedCenterId); });
            AddButton(MyStr.s("إغلاق", "Close"), () => CloseRequested?.Invoke());
            // Edits in the form mark the tracker dirty; a successful save resets it.
            Dirty.Attach(form);
        }

        public event Action CloseRequested;
        public event Action<int> ProjectSaved;
        public System.Windows.Forms.IWin32Window Owner { get; set; }
        public MelroliaDirtyTracker Dirty { get; } = new MelroliaDirtyTracker();

        /// <summary>
        /// Gives 0 when no row is selected or the selection is not a ProjectFileListRow.
        /// </summary>
        private int SelectedCenterId => (ListGrid.SelectedItem as ProjectFileListRow)?.CenterID ?? 0;

        public void ApplyPrefill(ProjectPrefill prefill)
        {
            if (prefill == null) return;
            _name.Text = prefill.Name ?? string.Empty;
            // Written in invariant culture, e.g. 1500.5 gives "1500.5".
            _value.Text = prefill.ContractValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public void SelectProject(int centerId)
        {
            Reload();
            // Selection works only when ItemsSource is a ProjectFileListRow array; otherwise, or
            // when the id is missing, the selection becomes null.
            ListGrid.SelectedItem = (ListGrid.ItemsSource as ProjectFileListRow[])?.FirstOrDefault(r => r.CenterID == centerId);
        }

        /// <summary>
        /// The close guard saves the form as a new project and returns whether that worked.
        /// </summary>
        public bool SaveFromCloseGuard() => SaveNew();

        private bool SaveNew()
        {
            // Both checks run before any service call, and each shows a toast and returns false.
            if (!_canAdd) { Toast.Show(MyStr.s("لا تملك صلاحية الإضافة.", "No add permission."), false); return false; }
            if (string.IsNullOrWhiteSpace(_name.Text)) { Toast.Show(MyStr.s("اسم المشروع مطلوب.", "Project name is required."), false); return false; }
            try
            {
                var data = new ProjectFileData { CenterCode = _code.Text.Trim(), CenterName = _name.Text.Trim() };
                data.Profile.ContractValue = FormKit.ParseUserDecimal(_value.Text);
                // The returned id is the saved project's, used below to select it and raise
                // ProjectSaved.
                int id = new ProjectFileService().Save(data, null, global::App.AppSettings2.Default.CurrentUserID);
                // The tracker is reset before the reload so the refreshed list does not count as
                // unsaved, and listeners hear ProjectSaved only after the new row is selected.
                Dirty.Reset();
                SelectProject(id);
                ProjectSaved?.Invoke(id);
                return true;
            }
            catch (Exception ex)
            {
                Toast.Show(ex.Message, false);
                return false;
            }
        }
    }

    /// <summary>Project dashboard: the project's recent operations and its cost by kind.</summary>
    public sealed class ProjectDashboardWpfSurface : PlainListSurface
    {
        /// <summary>
        /// Shared by every dashboard instance; the loader reads it when Reload runs.
        /// </summary>
        private static int _loading;

        public ProjectDashboardWpfSurface(System.Windows.Forms.IWin32Window owner, int centerId, bool canVoid)
            : base(MyStr.s("لوحة المشروع", "Project dashboard"), () => ProjectDashboardDataService.LoadRecentOperations(_loading, 100))
        {
            CenterId = centerId;
        }

        public int CenterId { get; private set; }

        public override void InitializeSurface() => ShowProject(CenterId);

        public void ShowProject(int centerId)
        {
            CenterId = centerId;
            // Must be set before Reload, since the loader reads this static field rather than
            // CenterId.
            _loading = centerId;
            Reload();
        }
    }

    /// <summary>Completion wizard: the checks of <see cref="ProjectCompletionService.Check(int, DateTime)"/>
    /// and, when they pass, <see cref="ProjectCompletionService.Complete(int, DateTime, decimal, int, string, bool)"/>.</summary>
    public sealed class ProjectCompletionWizardSurface : PlainListSurface
    {
        /// <summary>
        /// A separate static from the dashboard's, read by the completion loader when Reload runs.
        /// </summary>
        private static int _loading;
        private readonly int _centerId;

        public ProjectCompletionWizardSurface(int centerId, int userId, bool canSave, bool canReject, Func<System.Windows.Forms.IWin32Window> owner)
            : base(MyStr.s("معالج إنجاز المشروع", "Project completion"), () => new ProjectCompletionService().Check(_loading, DateTime.Today).Items)
        {
            _centerId = centerId;
            Button complete = AddButton(MyStr.s("إنجاز المشروع", "Complete project"), () =>
            {
                var service = new ProjectCompletionService();
                // Completes as of today with the final value from ResolveFinalValue. Changed
                // becomes true after the call whatever the result, the toast reports the result's
                // message and success, and the list reloads to show the checks again.
                ProjectCompletionResult result = service.Complete(_centerId, DateTime.Today, service.ResolveFinalValue(_centerId), userId, string.Empty);
                Changed = true;
                Toast.Show(result.Message, result.Success);
                Reload();
            });
            // Without save permission the button stays disabled.
            complete.IsEnabled = canSave;
        }

        public bool Changed { get; private set; }

        public override void InitializeSurface()
        {
            // Set before Reload so the completion check runs for this surface's project.
            _loading = _centerId;
            Reload();
        }
    }
}
