/*
 * Hosts a WPF form inside a WinForms dialog for one project operation. The derived class supplies
 * its inputs and a draft; the base adds project, date and notes, asks the service for a journal
 * preview, and posts the draft. Choosing a project or a date reloads the project context, calls
 * OnContextLoaded and queues a preview refresh. Inputs wired through HookText or an account picker
 * only queue the refresh. Refreshes are merged on the WPF dispatcher, so several changes in one
 * pass give one preview. The constructor builds the controls and calls BuildInputs and
 * OnRootBuilt, and OnShown then loads the project list and the first context.
 */
using System;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using DevExpress.XtraEditors;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;

namespace RalveDor.AppForms.Projects.Operations
{
    /// <summary>
    /// The shared frame of the project operation dialogs, written from its seven callers: a project
    /// picker, a date and notes, the inputs the dialog builds, the journal preview from
    /// <see cref="ProjectOperationsService.Preview"/> and a post button that hands the draft to
    /// <see cref="ProjectOperationsService.Post"/>.
    /// </summary>
    public abstract class ProjectOperationDialogBase : XtraForm
    {
        /// <summary>
        /// Bridges WinForms and WPF: it fills the form and carries the scrolling WPF tree built in
        /// the constructor.
        /// </summary>
        private readonly System.Windows.Forms.Integration.ElementHost _host;
        private readonly ComboBox _cboProject;
        private readonly TextBox _txtNotes;
        private readonly DataGrid _lines;
        /// <summary>
        /// True while a RefreshPreview call waits on the dispatcher; it is cleared just before that
        /// call runs.
        /// </summary>
        private bool _refreshQueued;

        protected ProjectOperationDialogBase(int centerId, string title, string description)
        {
            // Set before BuildInputs runs, so derived inputs can read the starting project;
            // OnShown also uses it to preselect the combo item.
            CenterId = centerId;
            OperationTitle = title;
            Text = title;
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(980, 760);

            var root = new StackPanel { Margin = new Thickness(16), FlowDirection = System.Windows.FlowDirection.RightToLeft };
            root.Children.Add(FormKit.SectionTitle(title));
            root.Children.Add(FormKit.HelperText(description));
            // Toast is a property initializer, so it already exists when the constructor body
            // reaches this line.
            root.Children.Add(Toast.Root);

            FrameworkElement projectField = FormKit.ComboField(MyStr.s("المشروع", "Project"), out _cboProject);
            _cboProject.DisplayMemberPath = "CenterName";
            _cboProject.SelectedValuePath = "CenterID";
            _cboProject.SelectionChanged += (s, e) =>
            {
                // SelectedValue is the CenterID of the chosen row. A boxed int is used directly
                // and anything else is converted. A null selection becomes 0, which makes
                // ReloadContext set Context to null.
                CenterId = _cboProject.SelectedValue is int id ? id : Convert.ToInt32(_cboProject.SelectedValue ?? 0, CultureInfo.InvariantCulture);
                ReloadContext();
            };
            FrameworkElement dateField = FormKit.DateField(MyStr.s("التاريخ", "Date"), out DatePicker date);
            DtDate = date;
            // Today is set before SelectedDateChanged is subscribed, so the initial value does not
            // trigger a reload before the project list exists.
            DtDate.SelectedDate = DateTime.Today;
            DtDate.SelectedDateChanged += (s, e) => ReloadContext();
            root.Children.Add(FormKit.FormRow(projectField, dateField));

            root.Children.Add(FormKit.HelperText(InputsHint));
            var inputs = new StackPanel();
            // BuildInputs runs before the notes box, explanation, warnings, grid and post button
            // are created, so an override must not touch them here; they are still null.
            BuildInputs(inputs);
            root.Children.Add(inputs);
            root.Children.Add(FormKit.Field(MyStr.s("ملاحظات", "Notes"), out _txtNotes));

            LblExplanation = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4) };
            LblWarnings = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = FormKit.DangerBrush(), Visibility = Visibility.Collapsed };
            root.Children.Add(LblExplanation);
            root.Children.Add(LblWarnings);
            // The three columns bind to AccountText, DebitText and CreditText on each preview
            // line.
            _lines = FormKit.MakeGrid();
            _lines.MinHeight = 120;
            FormKit.AddColumn(_lines, "AccountText", MyStr.s("الحساب", "Account"), 0);
            FormKit.AddColumn(_lines, "DebitText", MyStr.s("مدين", "Debit"), 120);
            FormKit.AddColumn(_lines, "CreditText", MyStr.s("دائن", "Credit"), 120);
            root.Children.Add(_lines);

            BtnPost = FormKit.SuccessButton(MyStr.s("ترحيل", "Post"), 140);
            BtnPost.Click += (s, e) => Post();
            Button cancel = FormKit.SecondaryButton(MyStr.s("إلغاء", "Cancel"), 100);
            cancel.Click += (s, e) => Close();
            root.Children.Add(FormKit.ButtonRow(BtnPost, cancel));

            _host = new System.Windows.Forms.Integration.ElementHost
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Child = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            };
            Controls.Add(_host);
            // Runs last, after every control and the host exist.
            OnRootBuilt();
        }

        protected ProjectOperationsService Service { get; } = new ProjectOperationsService();
        protected RalveDor.Classes.DatabaseAccess Db { get; } = new RalveDor.Classes.DatabaseAccess();
        /// <summary>
        /// Null until OnShown's first ReloadContext runs, and again whenever CenterId is 0 or less.
        /// </summary>
        protected ProjectOperationsService.Context Context { get; private set; }
        protected int CenterId { get; private set; }
        protected int? EditOf { get; set; }
        protected string OperationTitle { get; }
        protected DatePicker DtDate { get; }
        protected TextBlock LblExplanation { get; }
        protected TextBlock LblWarnings { get; }
        protected Button BtnPost { get; }
        /// <summary>The grid of draft entry lines under the explanation.</summary>
        protected DataGrid GridLines => _lines;
        protected FormKit.Toast Toast { get; } = new FormKit.Toast();

        protected virtual string InputsHint => string.Empty;
        protected abstract void BuildInputs(StackPanel panel);
        protected abstract ProjectOperationsService.Draft BuildDraft();
        protected virtual void ApplyDraft(ProjectOperationsService.Draft draft) { }
        protected virtual void OnContextLoaded() { }
        protected virtual void OnRootBuilt() { }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            DataTable projects = Service.LoadOpenProjectsLookup(CenterId);
            _cboProject.ItemsSource = projects.DefaultView;
            // Setting SelectedValue can raise SelectionChanged, which already reloads. The
            // explicit ReloadContext below covers CenterId 0, where nothing is selected, and the
            // queued refresh merges the repeat.
            if (CenterId > 0) _cboProject.SelectedValue = CenterId;
            ReloadContext();
        }

        protected int CurrentUserId() => global::App.AppSettings2.Default.CurrentUserID;

        protected void ReloadContext()
        {
            // Only the date part is used, and an empty picker falls back to today.
            Context = CenterId > 0 ? Service.LoadContext(CenterId, (DtDate.SelectedDate ?? DateTime.Today).Date) : null;
            OnContextLoaded();
            ScheduleRefresh();
        }

        protected void ScheduleRefresh()
        {
            // For example, three keystrokes in one dispatcher pass queue a single RefreshPreview;
            // a change after it runs queues a new one.
            if (_refreshQueued) return;
            _refreshQueued = true;
            // The flag is cleared before RefreshPreview runs, so a change raised during the
            // refresh queues a fresh pass instead of being lost.
            LblExplanation.Dispatcher.BeginInvoke(new Action(() => { _refreshQueued = false; RefreshPreview(); }));
        }

        public virtual void RefreshPreview()
        {
            ProjectOperationsService.Draft draft = FillDraft();
            ProjectOperationsService.OperationPreview preview = draft == null ? null : Service.Preview(draft);
            // A null draft from BuildDraft, or a null preview from the service, shows the
            // select-a-project block and disables posting.
            if (preview == null) { ShowBlock(MyStr.s("اختر مشروعًا.", "Select a project.")); return; }
            _lines.ItemsSource = preview.Lines;
            LblExplanation.Text = preview.CanPost ? preview.PlainExplanation : preview.BlockReason;
            // Warnings are joined one per line and the label is hidden when there are none.
            LblWarnings.Text = string.Join(Environment.NewLine, preview.Warnings);
            LblWarnings.Visibility = preview.Warnings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            BtnPost.IsEnabled = preview.CanPost;
        }

        protected void ShowBlock(string reason)
        {
            _lines.ItemsSource = null;
            LblExplanation.Text = reason ?? string.Empty;
            LblWarnings.Visibility = Visibility.Collapsed;
            BtnPost.IsEnabled = false;
        }

        protected virtual void Post()
        {
            // The draft is rebuilt here rather than taken from the last preview, so the post uses
            // the current inputs. On failure the toast shows the service message and the dialog
            // stays open.
            ProjectOperationsService.Draft draft = FillDraft();
            if (draft == null) { Toast.Show(MyStr.s("اختر مشروعًا.", "Select a project."), false); return; }
            ProjectOperationsService.Result result = Service.Post(draft, CurrentUserId());
            if (!result.Success) { Toast.Show(result.Message, false); return; }
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }

        private ProjectOperationsService.Draft FillDraft()
        {
            ProjectOperationsService.Draft draft = BuildDraft();
            if (draft == null) return null;
            // These three fields are overwritten on every draft, so any values BuildDraft puts in
            // them are replaced.
            draft.CenterID = CenterId;
            draft.Date = (DtDate.SelectedDate ?? DateTime.Today).Date;
            draft.Notes = _txtNotes.Text;
            return draft;
        }

        /// <summary>
        /// Wires a text box so each edit queues one merged preview refresh.
        /// </summary>
        protected void HookText(TextBox box) => box.TextChanged += (s, e) => ScheduleRefresh();

        protected static decimal Dec(TextBox box) => FormKit.ParseUserDecimal(box.Text);

        /// <summary>Radio buttons side by side on one row.</summary>
        protected static FrameworkElement RadioRow(params RadioButton[] radios)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 8) };
            foreach (RadioButton radio in radios)
            {
                radio.Margin = new Thickness(0, 0, 16, 0);
                row.Children.Add(radio);
            }
            return row;
        }

        /// <summary>
        /// Writes up to twelve decimals with no trailing zeros in invariant culture, e.g. 1.50
        /// gives "1.5" and 2 gives "2".
        /// </summary>
        protected static string ExactNumber(decimal value) => value.ToString("0.############", CultureInfo.InvariantCulture);

        /// <summary>
        /// Writes at most two decimals, e.g. 3.14159 gives "3.14" and 2.50 gives "2.5".
        /// </summary>
        protected static string EditNumber(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        protected DaqiqAccountLookup MakeAccountPicker(string label, DataTable source, out FrameworkElement field)
        {
            StackPanel panel = FormKit.FieldBase(label);
            var picker = new DaqiqAccountLookup(false);
            picker.SetSource(source);
            // A change in the picked account queues a preview refresh, just like text edits.
            picker.SelectionChanged += ScheduleRefresh;
            panel.Children.Add(picker);
            field = panel;
            return picker;
        }

        protected static void SelectFirstIfEmpty(DaqiqAccountLookup picker, DataTable source)
        {
            // Does nothing when the picker already has an account or the source is null or empty.
            // Otherwise it picks the Account_ID of the first row of DefaultView, so the view's
            // sort order decides which account.
            if (picker.SelectedAccountId > 0 || source == null || source.Rows.Count == 0) return;
            picker.SetSelectedById(FormKit.SafeInt(source.DefaultView[0], "Account_ID"));
        }
    }
}
