/*
 * Shows and edits a monthly instalment schedule that spreads an invoice's remaining amount, plus
 * an optional interest amount, across a number of months. The WinForms dialog hosts a WPF layout.
 * Changing the months, first due date, rounding, interest profile or interest base regenerates the
 * schedule through InvoiceInstallmentService. Editing an amount cell rebalances the other lines.
 * The grid's DataTable is the single working copy: summary, KPI cards, print preview and save all
 * read it back through ReadLinesFromGrid. The _rebuilding flag keeps change handlers quiet while
 * LoadData fills the controls. Result is set only when the totals check passes on save.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using System.Windows.Threading;
using DevExpress.XtraEditors;
using RalveDor.AppForms.UserAndLogin;
using RalveDor.AppReports.Common;
using RalveDor.Models;
using RalveDor.UiText;

using WinForms = System.Windows.Forms;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// حوار "تقسيط": توزيع المتبقي من الفاتورة على أقساط شهرية.
    /// - أعلى الواجهة: الحقول الرئيسية (عدد الأقساط، أول استحقاق، ملف الفائدة،
    ///   المبلغ المبني على، الفائدة، التدوير).
    /// - بطاقات الملخص (إجمالي/مدفوع/متأخر/متبقي) أعلى الجدول.
    /// - الجدول نفسه يحتوي عمودي الحالة وأيام التأخر (بمظهر بصري لكل حالة).
    /// - معاينة طباعة بملخص مالي.
    /// - عمود المبلغ قابل للتحرير مع إعادة توازن تلقائية للأقساط التالية.
    /// - الفائدة مبلغ مخزن ثابت بعد الإقرار، والتعديل اليدوي عليها يرجع للمشرف.
    /// </summary>
    public class InstallmentPlanDialog : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Remaining invoice amount before interest, rounded to 3 decimals in the constructor.
        /// Adding the current interest gives the total that every regenerated or rebalanced
        /// schedule must sum to.
        /// </summary>
        private readonly decimal _remainingBeforeInterestBC;
        /// <summary>
        /// Amount already paid against the plan. It is handed to RefreshDerivedStatuses each time
        /// lines are loaded or read back, so the paid, remaining, state and overdue values are
        /// recomputed from it rather than taken from the grid.
        /// </summary>
        private readonly decimal _totalPaidOnPlanBC;
        /// <summary>
        /// Read once at construction. When false, the manual-interest button only shows a refusal
        /// message and never unlocks the interest field.
        /// </summary>
        private readonly bool _allowManualInterest;

        private ElementHost _host;
        private TextBox _txtMonths;
        private DatePicker _dpFirstDue;
        private ComboBox _cboProfile;
        private TextBox _txtInterestBase;
        /// <summary>
        /// Wrapper of the interest-base box. Only this wrapper is shown or collapsed, by
        /// ApplyProfileVisibility, depending on the selected profile's base scope.
        /// </summary>
        private FrameworkElement _interestBaseField;
        private TextBox _txtInterest;
        private ComboBox _cboRounding;
        private DataGrid _grid;
        private TextBlock _lblSummary;
        private TextBlock _lblKpiTotal;
        private TextBlock _lblKpiPaid;
        private TextBlock _lblKpiOverdue;
        private TextBlock _lblKpiRemaining;
        /// <summary>
        /// Holds every active profile, MANUAL mode included. The combo lists only non-MANUAL ones
        /// after a leading "none" entry, so IndexOfProfile and CurrentProfile must apply the same
        /// filter and order to map between combo index and profile.
        /// </summary>
        private List<InstallmentInterestProfile> _profiles = new List<InstallmentInterestProfile>();
        /// <summary>
        /// Backing table of the grid, rebuilt from scratch by each LoadIntoGrid call. Null until
        /// the first load; ReadLinesFromGrid returns an empty list in that case.
        /// </summary>
        private DataTable _dtLines;
        /// <summary>
        /// When true, CurrentInterestAmount parses the interest text box instead of computing the
        /// interest. Selecting a profile or leaving the base box resets it to false.
        /// </summary>
        private bool _interestManuallyEdited;
        /// <summary>
        /// Interest amount restored from a saved plan. CurrentInterestAmount uses it ahead of a
        /// fresh computation until a profile or base change clears it, so a reopened plan keeps its
        /// agreed interest.
        /// </summary>
        private decimal? _storedInterestBC;
        /// <summary>
        /// Set while LoadData assigns control values. RebuildRows and OnDistributionChanged return
        /// immediately while it is true, so the selection and date events raised by those
        /// assignments do not regenerate the grid mid-load.
        /// </summary>
        private bool _rebuilding;

        /// <summary>
        /// Stays null unless BtnOk_Click passes all checks. Cancel, Escape and closing the window
        /// leave it null.
        /// </summary>
        public InstallmentPlanDraft Result { get; private set; }

        public InstallmentPlanDialog(decimal remainingBeforeInterestBC, InstallmentPlanDraft existing)
        {
            // Midpoint values round away from zero, so 1000.0005 becomes 1000.001. The save check
            // compares against this rounded figure.
            _remainingBeforeInterestBC = Math.Round(remainingBeforeInterestBC, 3, MidpointRounding.AwayFromZero);
            // No existing plan means nothing paid yet. A negative paid total is clamped to 0.
            _totalPaidOnPlanBC = existing == null ? 0m : Math.Max(0m, existing.TotalPaidOnPlanBC);
            // التعديل اليدوي على الفائدة مشروط بصلاحية مشرف (الإعداد الفرعي)؛
            // بدون هذه الصلاحية تبقى الفائدة للقراءة فقط بمرجعها المبدئي.
            _allowManualInterest = ReadManualInterestSetting();

            Text = UiText.Get(UiTextKeys.InstallmentsDlgTitle);
            FormBorderStyle = WinForms.FormBorderStyle.Sizable;
            StartPosition = WinForms.FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            KeyPreview = true;
            RightToLeft = WinForms.RightToLeft.Yes;
            RightToLeftLayout = true;
            // أوسع قليلاً لاستيعاب جدول الملخص والجدول معاً بدون تصغير غير ضروري.
            ClientSize = new System.Drawing.Size(960, 660);
            MinimumSize = new System.Drawing.Size(820, 580);

            // The WPF tree is built before LoadData runs, so every control field is assigned by
            // the time the Shown handler fills them.
            _host = new ElementHost { Dock = WinForms.DockStyle.Fill, Child = BuildContent() };
            Controls.Add(_host);

            KeyDown += (s, e) =>
            {
                // KeyPreview is on, so Escape reaches the form even while a hosted WPF control has
                // focus, and closes it as Cancel.
                if (e.KeyCode == WinForms.Keys.Escape) { DialogResult = WinForms.DialogResult.Cancel; Close(); }
            };
            FormClosed += (s, e) =>
            {
                // Detaches the WPF content and disposes the host once. The null check and the
                // reset to null keep a second close from touching a disposed host.
                if (_host != null) { _host.Child = null; _host.Dispose(); _host = null; }
            };
            // Loading waits until the window is visible, so the message boxes LoadData may raise
            // have a shown owner.
            Shown += (s, e) => LoadData(existing);
        }

        /// <summary>الإعداد الفرعي "السماح بإدخال الفائدة يدوياً" (مشرف فقط، افتراضي مفعل).</summary>
        private static bool ReadManualInterestSetting()
        {
            // The setting defaults to allowed when it is absent.
            try { return DaqiqSettingsService.GetBool(SettingKeys.InstallmentsAllowManualInterestBC, true); }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Business,
                    "Installments.DialogForms.QD50", Tables.invoices, null, "LoadManualInterestSetting");
                // A failed read denies manual interest instead of allowing it.
                return false;
            }
        }

        private System.Windows.UIElement BuildContent()
        {
            // Five rows: main fields, rounding and summary, KPI cards, the star-sized grid that
            // takes the spare height, and the buttons.
            var root = new Grid { FlowDirection = FlowDirection.RightToLeft, Background = FormKit.SoftBackgroundBrush() };
            TextElement.SetFontFamily(root, FormKit.UiFont());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // الحقول الرئيسية
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // التدوير + إعادة التوليد + الملخص
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // بطاقات الملخص
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // الجدول
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // الأزرار

            // ===== سطر 1: الحقول الرئيسية =====
            var top = new WrapPanel { Margin = new Thickness(14, 12, 14, 4), Orientation = System.Windows.Controls.Orientation.Horizontal };
            var fMonths = FormKit.NumberField(UiText.Get(UiTextKeys.InstallmentsDlgMonthsCount), out _txtMonths);
            fMonths.Width = 110; fMonths.Margin = new Thickness(0, 0, 10, 6);
            // Months take effect only when the box loses focus, not on each keystroke. RebuildRows
            // treats unparsable or non-positive input as zero months and shows an empty grid.
            _txtMonths.LostFocus += delegate { RebuildRows(); };
            top.Children.Add(fMonths);

            var fDate = FormKit.DateField(UiText.Get(UiTextKeys.InstallmentsDlgFirstDue), out _dpFirstDue);
            fDate.Width = 160; fDate.Margin = new Thickness(0, 0, 10, 6);
            // A changed first due date regenerates the whole schedule, which drops any manual
            // amount edits.
            _dpFirstDue.SelectedDateChanged += delegate { RebuildRows(); };
            top.Children.Add(fDate);

            var fProfile = FormKit.ComboField(UiText.Get(UiTextKeys.InstallmentsDlgProfile), out _cboProfile);
            fProfile.Width = 210; fProfile.Margin = new Thickness(0, 0, 10, 6);
            // A new profile discards both a manual interest override and a stored interest, so the
            // interest is computed again from the profile before the rows are rebuilt.
            _cboProfile.SelectionChanged += delegate { _interestManuallyEdited = false; _storedInterestBC = null; OnDistributionChanged(); };
            top.Children.Add(fProfile);

            _interestBaseField = FormKit.NumberField(UiText.Get(UiTextKeys.InstallmentsDlgInterestBase), out _txtInterestBase);
            _interestBaseField.Width = 170; _interestBaseField.Margin = new Thickness(0, 0, 10, 6);
            _interestBaseField.Visibility = Visibility.Collapsed;
            // Leaving the base box resets the interest the same way a profile change does, because
            // the base feeds the computed interest.
            _txtInterestBase.LostFocus += delegate { _interestManuallyEdited = false; _storedInterestBC = null; OnDistributionChanged(); };
            top.Children.Add(_interestBaseField);

            var fInterest = FormKit.NumberField(UiText.Get(UiTextKeys.InstallmentsDlgInterest), out _txtInterest);
            fInterest.Width = 150; fInterest.Margin = new Thickness(0, 0, 10, 6);
            // Read-only by default. Only BtnManualInterest_Click unlocks it, after the setting and
            // supervisor PIN checks.
            _txtInterest.IsReadOnly = true;
            _txtInterest.Background = FormKit.ReadOnlyFieldBrush();
            top.Children.Add(fInterest);

            var btnManual = FormKit.OutlineActionButton(UiText.Get(UiTextKeys.InstallmentsDlgManualInterestBtn), 150, false);
            btnManual.Margin = new Thickness(0, 18, 0, 6);
            // This handler runs the permission, supervisor and unlock sequence. It does not change
            // any amount by itself.
            btnManual.Click += (s, e) => BtnManualInterest_Click();
            top.Children.Add(btnManual);

            Grid.SetRow(top, 0);
            root.Children.Add(top);

            // ===== سطر 2: التدوير + إعادة التوليد + الملخص =====
            var second = new WrapPanel { Margin = new Thickness(14, 0, 14, 6), Orientation = System.Windows.Controls.Orientation.Horizontal };
            var fRound = FormKit.ComboField(UiText.Get(UiTextKeys.InstallmentsDlgRounding), out _cboRounding);
            fRound.Width = 150; fRound.Margin = new Thickness(0, 0, 10, 0);
            // The order of these seven captions must match SelectedRoundStep and IndexOfRound:
            // index 0 means no rounding, then steps 250, 500, 1000, 5000, 10000 and 25000.
            foreach (string s2 in new[] { UiText.Get(UiTextKeys.InstallmentsDlgRoundNone), UiText.Get(UiTextKeys.InstallmentsDlgRound250), UiText.Get(UiTextKeys.InstallmentsDlgRound500), UiText.Get(UiTextKeys.InstallmentsDlgRound1000), UiText.Get(UiTextKeys.InstallmentsDlgRound5000), UiText.Get(UiTextKeys.InstallmentsDlgRound10000), UiText.Get(UiTextKeys.InstallmentsDlgRound25000) })
                _cboRounding.Items.Add(s2);
            // Index 0 (no rounding) is selected before the handler is attached, so it does not
            // trigger a rebuild.
            _cboRounding.SelectedIndex = 0;
            _cboRounding.SelectionChanged += delegate { RebuildRows(); };
            second.Children.Add(fRound);

            // Regenerates from the current fields, which also discards any manual amount edits in
            // the grid.
            var btnRebuild = FormKit.ActionButton(UiText.Get(UiTextKeys.InstallmentsDlgBtnRebuild), FormKit.PrimaryBrush(), Brushes.White, 160);
            btnRebuild.Margin = new Thickness(0, 18, 0, 0);
            btnRebuild.Click += (s, e) => RebuildRows();
            second.Children.Add(btnRebuild);

            // UpdateSummary fills this with remaining, interest, expected total and the actual row
            // sum, so a mismatch is visible before saving.
            _lblSummary = new TextBlock
            {
                FontFamily = FormKit.UiFont(),
                FontSize = 13,
                Foreground = FormKit.MutedBrush(),
                Margin = new Thickness(14, 22, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            second.Children.Add(_lblSummary);

            Grid.SetRow(second, 1);
            root.Children.Add(second);

            // ===== سطر 3: بطاقات الملخص فوق الجدول =====
            var kpi = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Columns = 4, Margin = new Thickness(14, 2, 14, 6) };
            // Each card's value TextBlock is returned through out into a field, which
            // UpdateSummary writes as a count and amount pair.
            kpi.Children.Add(MakeKpi(UiText.Get(UiTextKeys.InstallmentsKpiTotal), out _lblKpiTotal,
                Color.FromRgb(30, 64, 175), Color.FromRgb(239, 246, 255), Color.FromRgb(191, 219, 254)));
            kpi.Children.Add(MakeKpi(UiText.Get(UiTextKeys.InstallmentsKpiPaid), out _lblKpiPaid,
                Color.FromRgb(21, 128, 61), Color.FromRgb(240, 253, 244), Color.FromRgb(187, 247, 208)));
            kpi.Children.Add(MakeKpi(UiText.Get(UiTextKeys.InstallmentsKpiOverdue), out _lblKpiOverdue,
                Color.FromRgb(185, 28, 28), Color.FromRgb(254, 242, 242), Color.FromRgb(254, 202, 202)));
            kpi.Children.Add(MakeKpi(UiText.Get(UiTextKeys.InstallmentsKpiRemaining), out _lblKpiRemaining,
                Color.FromRgb(180, 83, 9), Color.FromRgb(255, 251, 235), Color.FromRgb(253, 230, 138)));
            Grid.SetRow(kpi, 2);
            root.Children.Add(kpi);

            // ===== سطر 4: الجدول (الحالة + أيام التأخر = أعمدة حقيقية) =====
            _grid = FormKit.MakeGrid();
            _grid.Margin = new Thickness(14, 0, 14, 8);
            // The grid is editable as a whole, but every column except the amount is marked
            // read-only, so only amounts can be changed.
            _grid.IsReadOnly = false;
            _grid.Columns.Add(new DataGridTextColumn { Header = UiText.Get(UiTextKeys.InstallmentsColSeq), Binding = new System.Windows.Data.Binding("SeqNo"), Width = 65, IsReadOnly = true, ElementStyle = FormKit.NumberCellStyle() });
            _grid.Columns.Add(new DataGridTextColumn { Header = UiText.Get(UiTextKeys.InstallmentsColDue), Binding = new System.Windows.Data.Binding("DueDateText"), Width = 115, IsReadOnly = true, ElementStyle = FormKit.CellTextStyle() });
            // The only editable column. A committed edit reaches Grid_CellEditEnding, which
            // rebalances the other lines so the total is preserved.
            _grid.Columns.Add(new DataGridTextColumn { Header = UiText.Get(UiTextKeys.InstallmentsColAmountBC), Binding = new System.Windows.Data.Binding("AmountBC") { StringFormat = DaqiqConstants.AmountDisplayFormat }, Width = 140, IsReadOnly = false, ElementStyle = FormKit.NumberCellStyle() });
            _grid.Columns.Add(new DataGridTextColumn { Header = UiText.Get(UiTextKeys.InstallmentsColPaid), Binding = new System.Windows.Data.Binding("PaidBC") { StringFormat = DaqiqConstants.AmountDisplayFormat }, Width = 130, IsReadOnly = true, ElementStyle = FormKit.NumberCellStyle() });
            _grid.Columns.Add(new DataGridTextColumn { Header = UiText.Get(UiTextKeys.InstallmentsColRemaining), Binding = new System.Windows.Data.Binding("RemainingBC") { StringFormat = DaqiqConstants.AmountDisplayFormat }, Width = 130, IsReadOnly = true, ElementStyle = FormKit.NumberCellStyle() });
            _grid.Columns.Add(new DataGridTextColumn { Header = UiText.Get(UiTextKeys.InstallmentsColState), Binding = new System.Windows.Data.Binding("State"), Width = 115, IsReadOnly = true, ElementStyle = FormKit.CellTextStyle() });
            _grid.Columns.Add(new DataGridTextColumn { Header = UiText.Get(UiTextKeys.InstallmentsColOverdueDays), Binding = new System.Windows.Data.Binding("OverdueDays"), Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 90, IsReadOnly = true, ElementStyle = FormKit.NumberCellStyle() });

            // Runs as each row is realised. Every branch assigns a background, so a row never
            // keeps a colour left from other data.
            _grid.LoadingRow += (s, e) =>
            {
                // نكرر تلوين الصف حسب الحالة (سداد/متأخر/جزئي) ليقرأ المستخدم حالة كل صف فورياً.
                var row = e.Row.Item as DataRowView;
                // Skips items that are not DataRowViews or tables without a State column.
                if (row == null || !row.Row.Table.Columns.Contains("State")) return;
                string state = Convert.ToString(row.Row["State"]) ?? string.Empty;
                // Overdue states are matched by their literal prefix rather than by equality, the
                // same test UpdateSummary uses for the overdue card.
                if (state == InstallmentState.PAID)        e.Row.Background = new SolidColorBrush(Color.FromRgb(240, 253, 244));
                else if (state.StartsWith("متأخر", StringComparison.OrdinalIgnoreCase)) e.Row.Background = new SolidColorBrush(Color.FromRgb(254, 242, 242));
                else if (state == InstallmentState.PARTIAL) e.Row.Background = new SolidColorBrush(Color.FromRgb(254, 249, 231));
                else if (state == InstallmentState.NEW)    e.Row.Background = new SolidColorBrush(Color.FromRgb(239, 246, 255));
                else                                       e.Row.Background = Brushes.White;
            };
            // Only commits are acted on there. Cancelled edits leave the schedule as it was.
            _grid.CellEditEnding += Grid_CellEditEnding;
            Grid.SetRow(_grid, 3);
            root.Children.Add(_grid);

            // ===== الأزرار =====
            var btns = new DockPanel { Margin = new Thickness(14, 4, 14, 12), LastChildFill = true };
            // Saving runs the months, row-count and total checks in BtnOk_Click before Result is
            // set.
            var btnOk = FormKit.ActionButton(UiText.Get(UiTextKeys.InstallmentsDlgBtnSaveApply), FormKit.SuccessBrush(), Brushes.White, 150);
            btnOk.Click += (s, e) => BtnOk_Click();
            DockPanel.SetDock(btnOk, System.Windows.Controls.Dock.Left);
            btns.Children.Add(btnOk);
            var btnPrint = FormKit.OutlineActionButton(UiText.Get(UiTextKeys.InstallmentsPrintPreviewBtn), 120, false);
            btnPrint.Margin = new Thickness(8, 0, 0, 0);
            btnPrint.Click += (s, e) => PrintGridToPreview();
            DockPanel.SetDock(btnPrint, System.Windows.Controls.Dock.Left);
            btns.Children.Add(btnPrint);
            var btnCancel = FormKit.OutlineActionButton(UiText.Get(UiTextKeys.ButtonsCancel), 110, false);
            btnCancel.Margin = new Thickness(8, 0, 0, 0);
            btnCancel.Click += (s, e) => { DialogResult = WinForms.DialogResult.Cancel; Close(); };
            DockPanel.SetDock(btnCancel, System.Windows.Controls.Dock.Left);
            btns.Children.Add(btnCancel);
            // Added last, so LastChildFill makes this hint take the width left after the three
            // buttons docked to the left.
            btns.Children.Add(new TextBlock
            {
                FontFamily = FormKit.UiFont(),
                FontSize = 12.5,
                Foreground = FormKit.MutedBrush(),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Text = UiText.Get(UiTextKeys.InstallmentsHint),
            });
            Grid.SetRow(btns, 4);
            root.Children.Add(btns);
            return root;
        }

        /// <summary>
        /// Builds one KPI card with a caption and a bold value line in the given colours. The value
        /// TextBlock comes back through the out parameter so the caller can update it later.
        /// </summary>
        private static Border MakeKpi(string caption, out TextBlock valueBlock, Color fore, Color back, Color border)
        {
            valueBlock = new TextBlock
            {
                FontFamily = FormKit.UiFont(),
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(fore),
                Margin = new Thickness(0, 2, 0, 0),
            };
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = caption, FontFamily = FormKit.UiFont(), FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = FormKit.MutedBrush() });
            stack.Children.Add(valueBlock);
            return new Border
            {
                Background = new SolidColorBrush(back),
                BorderBrush = new SolidColorBrush(border),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 7, 12, 7),
                Margin = new Thickness(0, 0, 8, 0),
                Child = stack,
            };
        }

        /// <summary>
        /// Fills the controls either from a saved plan, which is shown as saved, or from settings
        /// defaults, which then generate a new schedule. Loading and defaults failures are logged
        /// and reported but never close the dialog.
        /// </summary>
        private void LoadData(InstallmentPlanDraft existing)
        {
            // An empty profile list still leaves the "none" entry, so a plan without interest can
            // be made.
            try { _profiles = InvoiceInstallmentService.LoadActiveProfiles(); }
            catch (Exception ex)
            {
                // فشل تحميل الملفات لا يغلق الحوار؛ نتابع بقائمة فارغة ونُبلغ المستخدم.
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Business,
                    "Installments.DialogForms.QD18", Tables.installmentInterestProfiles, null, "LoadInstallmentProfiles");
                _profiles = new List<InstallmentInterestProfile>();
                MessageBox.Show(this, UiText.Get(UiTextKeys.InstallmentsDlgProfilesLoadFailed), UiText.Get(UiTextKeys.InstallmentsDlgTitle), WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Exclamation);
            }
            // Index 0 is always the "none" entry, and CurrentProfile returns null for it.
            _cboProfile.Items.Clear();
            _cboProfile.Items.Add(UiText.Get(UiTextKeys.InstallmentsDlgProfileNone));
            // Profiles in MANUAL mode are never offered. A saved plan pointing at one therefore
            // opens on "none" through IndexOfProfile.
            foreach (var p in _profiles) if (!string.Equals(p.Mode, InstallmentInterestMode.MANUAL, StringComparison.OrdinalIgnoreCase))
                _cboProfile.Items.Add(p.ProfileName);
            // عدد الأشهر الافتراضي من الإعدادات، و12 عند تعذر القراءة.
            int defaultMonths = 12;
            // A stored value below 1 is raised to 1. A read failure keeps 12 and shows the
            // defaults-missing message.
            try { defaultMonths = Math.Max(1, DaqiqSettingsService.GetInt(SettingKeys.InstallmentsDefaultMonths, 12)); }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Business,
                    "Installments.DialogForms.QD19", Tables.invoices, null, "LoadDefaultMonths");
                MessageBox.Show(this, UiText.Get(UiTextKeys.InstallmentsDlgDefaultsMissing), UiText.Get(UiTextKeys.InstallmentsDlgTitle), WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Exclamation);
            }

            // Reset in finally, so an exception while filling controls cannot leave every later
            // rebuild disabled.
            _rebuilding = true;
            try
            {
                // A saved plan counts only if it has lines. A plan with zero lines falls through
                // to the defaults path below.
                if (existing != null && existing.Lines.Count > 0)
                {
                    _txtMonths.Text = existing.MonthsCount.ToString();
                    _dpFirstDue.SelectedDate = existing.FirstDueDate;
                    _cboProfile.SelectedIndex = IndexOfProfile(existing.InterestProfileID);
                    _txtInterestBase.Text = existing.InterestBaseBC > 0m ? existing.InterestBaseBC.ToString(DaqiqConstants.AmountInputFormat) : string.Empty;
                    _txtInterest.Text = existing.InterestAmountBC.ToString(DaqiqConstants.AmountDisplayFormat);
                    // Restoring the stored interest keeps it fixed even if the profile's rate has
                    // changed since the plan was saved.
                    _storedInterestBC = existing.InterestAmountBC;
                    _interestManuallyEdited = existing.InterestOverridden; // بياناته ثابتة بعد الإقرار
                    _cboRounding.SelectedIndex = IndexOfRound(existing.RoundingStepBC);
                    // Saved lines are displayed as they are. The early return below also skips
                    // OnDistributionChanged after finally, so no schedule is regenerated for a
                    // saved plan.
                    LoadIntoGrid(existing.Lines);
                    UpdateSummary(); // جدول محفوظ: لا نعيد ابتكاره، فقط نحدّث صف الملخص
                    ApplyProfileVisibility();
                    return;
                }

                // Defaults path: months from settings and a first due date one month from today.
                // Because _rebuilding is set, these assignments do not rebuild yet.
                _txtMonths.Text = defaultMonths.ToString();
                _dpFirstDue.SelectedDate = DateTime.Today.AddMonths(1);

                // الملف الافتراضي مخزن برقمه في الإعدادات (لا بالاسم) ويُستبدل بنفس
                // فحوص باقي الملفات: غير موجود أو مُعطل = "بدون فائدة" بدلاً من
                // قيمة افتراضية صامتة.
                int defaultProfileId = 0;
                bool defaultSettingReadable = true;
                // The default profile is stored as an ID. A zero, unknown, inactive or MANUAL ID
                // maps to index 0 through IndexOfProfile.
                try { defaultProfileId = DaqiqSettingsService.GetInt(SettingKeys.InstallmentsDefaultProfileID, 0); }
                catch (Exception ex)
                {
                    defaultSettingReadable = false;
                    DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Business,
                        "Installments.DialogForms.QD20", Tables.invoices, null, "LoadDefaultProfile");
                }
                // A failed read leaves the ID at 0, so the selection falls back to "none" and the
                // message below explains why.
                _cboProfile.SelectedIndex = IndexOfProfile(defaultProfileId);
                if (!defaultSettingReadable)
                {
                    MessageBox.Show(this,
                        UiText.Get(UiTextKeys.InstallmentsDlgDefaultsMissing) + Environment.NewLine
                        + UiText.Get(UiTextKeys.InstallmentsDlgManualHint),
                        UiText.Get(UiTextKeys.InstallmentsDlgTitle), WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Exclamation);
                }
            }
            finally { _rebuilding = false; }
            // Runs only for new plans, after _rebuilding is cleared. It computes the interest for
            // the selected profile and generates the first schedule.
            OnDistributionChanged();
        }

        /// <summary>
        /// Maps a profile ID to its combo index by counting only non-MANUAL profiles after the
        /// "none" entry. With profiles A (id 5), B (id 6, MANUAL) and C (id 7), the combo reads
        /// none, A, C, so ID 7 gives 2 and ID 6 gives 0.
        /// </summary>
        private int IndexOfProfile(int profileId)
        {
            // IDs of 0 or below mean no profile.
            if (profileId > 0)
            {
                var profile = _profiles.FirstOrDefault(p => p.ProfileID == profileId && !string.Equals(p.Mode, InstallmentInterestMode.MANUAL, StringComparison.OrdinalIgnoreCase));
                if (profile != null)
                {
                    // Starts at 1 because index 0 is the "none" entry.
                    int offset = 1;
                    foreach (var p in _profiles) if (!string.Equals(p.Mode, InstallmentInterestMode.MANUAL, StringComparison.OrdinalIgnoreCase))
                    {
                        if (p.ProfileID == profile.ProfileID) return offset;
                        offset++;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Inverse of IndexOfProfile: returns null for "none" or no selection, otherwise the
        /// profile at that position among the non-MANUAL profiles.
        /// </summary>
        private InstallmentInterestProfile CurrentProfile()
        {
            int idx = _cboProfile.SelectedIndex;
            if (idx <= 0) return null; // بدون فائدة
            // Index 2 skips one filtered profile. In the example above that returns C.
            return _profiles.Where(p => !string.Equals(p.Mode, InstallmentInterestMode.MANUAL, StringComparison.OrdinalIgnoreCase)).Skip(idx - 1).FirstOrDefault();
        }

        /// <summary>
        /// Maps a stored rounding step back to its combo index using a 0.001 tolerance. For example
        /// 1000 gives 3. A step not in the list falls back to index 0, no rounding.
        /// </summary>
        private static int IndexOfRound(decimal value)
        {
            decimal[] opts = { 0m, 250m, 500m, 1000m, 5000m, 10000m, 25000m };
            for (int i = 0; i < opts.Length; i++) if (Math.Abs(opts[i] - value) < 0.001m) return i;
            return 0;
        }

        /// <summary>
        /// Index to step, mirroring the caption order in BuildContent. Anything unmatched,
        /// including -1, means no rounding.
        /// </summary>
        private decimal SelectedRoundStep()
        {
            switch (_cboRounding.SelectedIndex)
            {
                case 1: return 250m; case 2: return 500m; case 3: return 1000m;
                case 4: return 5000m; case 5: return 10000m; case 6: return 25000m;
                default: return 0m;
            }
        }

        /// <summary>قاعدة الفائدة: المتبقي كاملاً، أو المبلغ المُدخل (ضمن حدوده) حين يحدد الملف ذلك.</summary>
        private decimal ComputeDefaultInterestBase()
        {
            // Without a profile there is no interest base, and so no interest to compute from it.
            var p = CurrentProfile();
            if (p == null) return 0m;
            // For this base scope the user types the base. Other scopes use the full remaining
            // amount.
            if (string.Equals(p.BaseScope, InstallmentInterestBaseScope.RESELLER_BALANCE, StringComparison.OrdinalIgnoreCase))
            {
                // A failed parse leaves custom at 0, so an empty or invalid base gives a zero
                // base.
                decimal.TryParse((_txtInterestBase.Text ?? string.Empty).Trim(), out var custom);
                if (custom < 0m) custom = 0m;
                // Clamps to 0 through the remaining amount. With 1200 remaining, an input of 1500
                // becomes 1200 and -50 becomes 0.
                if (custom > _remainingBeforeInterestBC) custom = _remainingBeforeInterestBC;
                return custom;
            }
            return _remainingBeforeInterestBC;
        }

        /// <summary>
        /// Picks the interest in priority order: manual text, then the stored value from a saved
        /// plan, then a fresh computation from the profile and base.
        /// </summary>
        private decimal CurrentInterestAmount()
        {
            if (_interestManuallyEdited)
            {
                // Thousands separators are removed before parsing, so "1,250.4567" becomes
                // 1250.457 after rounding. Unparsable text counts as 0, and negative values are
                // clamped to 0.
                decimal.TryParse((_txtInterest.Text ?? string.Empty).Replace(",", string.Empty).Trim(), out var manual);
                return Math.Max(0m, Math.Round(manual, 3, MidpointRounding.AwayFromZero));
            }
            // Reached only when nothing has cleared the stored value since LoadData restored a
            // saved plan.
            if (_storedInterestBC.HasValue) return _storedInterestBC.Value;
            return InvoiceInstallmentService.ComputeInterest(CurrentProfile(), ComputeDefaultInterestBase());
        }

        /// <summary>يحدّث ظهور حقل القاعدة والفائدة المحسوبة ثم يعيد بناء الجدول.</summary>
        private void OnDistributionChanged()
        {
            // Suppressed during loading. LoadData calls this once itself after _rebuilding is
            // cleared.
            if (_rebuilding) return;
            ApplyProfileVisibility();
            // A manual override keeps its typed text. Otherwise the box shows the computed
            // interest. The handlers that lead here clear _storedInterestBC first, so this matches
            // what CurrentInterestAmount will use.
            if (!_interestManuallyEdited)
                _txtInterest.Text = InvoiceInstallmentService.ComputeInterest(CurrentProfile(), ComputeDefaultInterestBase()).ToString(DaqiqConstants.AmountDisplayFormat);
            RebuildRows();
        }

        /// <summary>
        /// Shows the base box only for a profile whose base scope is the user-entered one. With no
        /// profile it stays collapsed.
        /// </summary>
        private void ApplyProfileVisibility()
        {
            var p = CurrentProfile();
            _interestBaseField.Visibility = (p != null && string.Equals(p.BaseScope, InstallmentInterestBaseScope.RESELLER_BALANCE, StringComparison.OrdinalIgnoreCase))
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnManualInterest_Click()
        {
            // Checked before the PIN prompt, so a disabled setting refuses without asking for a
            // supervisor.
            if (!_allowManualInterest)
            {
                MessageBox.Show(this, UiText.Get(UiTextKeys.InstallmentsDlgManualInterestNotAllowed), UiText.Get(UiTextKeys.InstallmentsDlgManualInterestBtn), WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Exclamation);
                return;
            }
            // If the supervisor prompt is not satisfied, the field stays locked and the interest
            // is unchanged.
            if (!FrmSupervisorPin.Require(UiText.Get(UiTextKeys.InstallmentsDlgManualInterestRequiresSupervisor), this)) return;
            _txtInterest.IsReadOnly = false;
            _txtInterest.Background = Brushes.White;
            _interestManuallyEdited = true;
            _txtInterest.Focus();
            _txtInterest.SelectAll();
            // Removing before adding keeps a single subscription however many times the button is
            // clicked.
            _txtInterest.LostFocus -= InterestField_LostFocus;
            _txtInterest.LostFocus += InterestField_LostFocus;
        }

        /// <summary>
        /// Rewrites the box with the parsed, rounded, non-negative value, then regenerates the
        /// schedule with that interest.
        /// </summary>
        private void InterestField_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            _txtInterest.Text = CurrentInterestAmount().ToString(DaqiqConstants.AmountDisplayFormat);
            RebuildRows();
        }

        /// <summary>
        /// Replaces the grid with a freshly generated schedule from the current months, first due
        /// date, interest and rounding step. Any amount edits made in the grid are discarded.
        /// </summary>
        private void RebuildRows()
        {
            if (_rebuilding) return;
            int months;
            // Text that fails to parse leaves months at 0.
            int.TryParse((_txtMonths.Text ?? string.Empty).Trim(), out months);
            // An empty date picker falls back to one month from today, the same default that
            // LoadData sets.
            DateTime firstDue = _dpFirstDue.SelectedDate ?? DateTime.Today.AddMonths(1);
            // Zero or negative months clear the grid and the KPI cards rather than generating
            // anything.
            if (months <= 0)
            {
                LoadIntoGrid(new List<InstallmentDraftLine>());
                UpdateSummary();
                return;
            }
            // The scheduled total is the remaining amount plus interest. For example, 1200
            // remaining and 60 interest give 1260 to spread across the months.
            decimal interest = CurrentInterestAmount();
            decimal totalWithInterest = _remainingBeforeInterestBC + interest;
            var lines = InvoiceInstallmentService.GenerateSchedule(totalWithInterest, months, firstDue, SelectedRoundStep());
            LoadIntoGrid(lines);
            UpdateSummary();
        }

        /// <summary>
        /// Turns draft lines into a new DataTable and binds it to the grid. Statuses are refreshed
        /// from the plan's paid total first.
        /// </summary>
        private void LoadIntoGrid(IEnumerable<InstallmentDraftLine> lines)
        {
            // Null input is treated as an empty list. Sorting by SeqNo fixes the display order and
            // the order RebalanceAfterEdit sees.
            List<InstallmentDraftLine> ordered = (lines ?? Enumerable.Empty<InstallmentDraftLine>()).OrderBy(l => l.SeqNo).ToList();
            // Called before the values are copied, so the Paid, Remaining, State and OverdueDays
            // columns show what this call leaves in the lines.
            InvoiceInstallmentService.RefreshDerivedStatuses(ordered, _totalPaidOnPlanBC);
            // A new table each time replaces the binding wholesale, so no row state from an
            // earlier schedule survives.
            _dtLines = new DataTable();
            _dtLines.Columns.Add("SeqNo", typeof(int));
            // Kept as a real date even though it is not bound to any column. ReadLinesFromGrid
            // needs it to rebuild lines, since the grid shows only the formatted text.
            _dtLines.Columns.Add("DueDate", typeof(DateTime));
            _dtLines.Columns.Add("DueDateText", typeof(string));
            _dtLines.Columns.Add("AmountBC", typeof(decimal));
            _dtLines.Columns.Add("PaidBC", typeof(decimal));
            _dtLines.Columns.Add("RemainingBC", typeof(decimal));
            _dtLines.Columns.Add("State", typeof(string));
            _dtLines.Columns.Add("OverdueDays", typeof(int));
            // Math.Round with a digit count uses the default to-even midpoint rule, unlike the
            // AwayFromZero rounding used elsewhere here. A null status is shown as NEW.
            foreach (var l in ordered)
                _dtLines.Rows.Add(l.SeqNo, l.DueDate, l.DueDate.ToString(DaqiqConstants.DateUiFormat), Math.Round(l.AmountBC, 3), Math.Round(l.PaidBC, 3), Math.Round(l.RemainingBC, 3), l.InstallmentStatus ?? InstallmentState.NEW, l.OverdueDays);
            // Bound through DefaultView, so each grid item is a DataRowView. LoadingRow and
            // Grid_CellEditEnding depend on that.
            _grid.ItemsSource = _dtLines.DefaultView;
        }

        /// <summary>
        /// After an amount edit is committed, the change is spread over the other lines so the plan
        /// total stays equal to remaining plus interest.
        /// </summary>
        private void Grid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // نؤجل إعادة التوازن قليلاً حتى يستقر الربط ثنائي الاتجاه لعمود الأرقام.
            if (e.EditAction != DataGridEditAction.Commit) return;
            // CellEditEnding fires before the edited value is written to the DataRow. Queuing at
            // Background priority lets the commit finish, so ReadLinesFromGrid sees the new
            // amount.
            _grid.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // The captured event args are read after the deferral. A missing row or table
                    // ends the work quietly.
                    var rowView = e.Row?.Item as DataRowView;
                    if (rowView == null || _dtLines == null) return;
                    // The edited line is found by SeqNo rather than by row position, because
                    // ReadLinesFromGrid re-sorts the lines.
                    int editedSeq = Convert.ToInt32(rowView.Row["SeqNo"]);
                    var lines = ReadLinesFromGrid();
                    int idx = lines.FindIndex(l => l.SeqNo == editedSeq);
                    if (idx < 0) return;
                    // The same target total used by RebuildRows, so a rebalanced plan matches the
                    // save check.
                    decimal total = _remainingBeforeInterestBC + CurrentInterestAmount();
                    // Adjusts the lines in place around the edited index. The reload and summary
                    // below then show the result.
                    InvoiceInstallmentService.RebalanceAfterEdit(lines, idx, total);
                    LoadIntoGrid(lines);
                    UpdateSummary();
                }
                catch (Exception ex)
                {
                    DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Business,
                        "Installments.DialogForms.QD21", Tables.invoices, null, "RebalanceAfterEdit");
                    MessageBox.Show(this, DaqiqErrorHandling.ToUserFriendlyMessage(ex, UiText.Get(UiTextKeys.InstallmentsDlgRebalanceFailed), DaqiqErrorCategory.Business), UiText.Get(UiTextKeys.InstallmentsDlgTitle), WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
                    // Any failure throws away the edits and regenerates a uniform schedule, so the
                    // grid is never left half-rebalanced.
                    RebuildRows(); // استعادة خطة موحدة بدل ترك جدول بحالة غير متوقعة
                }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Rebuilds draft lines from the DataTable, the working copy after edits and rebalancing.
        /// DBNull and missing columns become 0 or NEW. The lines are then re-sorted and their
        /// statuses refreshed from the paid total.
        /// </summary>
        private List<InstallmentDraftLine> ReadLinesFromGrid()
        {
            var result = new List<InstallmentDraftLine>();
            if (_dtLines == null) return result;
            foreach (DataRow r in _dtLines.Rows)
            {
                result.Add(new InstallmentDraftLine
                {
                    SeqNo = Convert.ToInt32(r["SeqNo"]),
                    DueDate = Convert.ToDateTime(r["DueDate"]),
                    AmountBC = r["AmountBC"] == DBNull.Value ? 0m : Convert.ToDecimal(r["AmountBC"]),
                    PaidBC = _dtLines.Columns.Contains("PaidBC") && r["PaidBC"] != DBNull.Value ? Convert.ToDecimal(r["PaidBC"]) : 0m,
                    RemainingBC = _dtLines.Columns.Contains("RemainingBC") && r["RemainingBC"] != DBNull.Value ? Convert.ToDecimal(r["RemainingBC"]) : 0m,
                    InstallmentStatus = _dtLines.Columns.Contains("State") ? (Convert.ToString(r["State"]) ?? InstallmentState.NEW) : InstallmentState.NEW,
                    OverdueDays = _dtLines.Columns.Contains("OverdueDays") && r["OverdueDays"] != DBNull.Value ? Convert.ToInt32(r["OverdueDays"]) : 0,
                });
            }
            // Status refresh runs again here, so an edited amount immediately changes the derived
            // paid, remaining and state values of every line.
            var ordered = result.OrderBy(l => l.SeqNo).ToList();
            InvoiceInstallmentService.RefreshDerivedStatuses(ordered, _totalPaidOnPlanBC);
            return ordered;
        }

        /// <summary>
        /// Recomputes the summary line and the four KPI cards from the current grid contents, not
        /// from the generated schedule.
        /// </summary>
        private void UpdateSummary()
        {
            decimal interest = CurrentInterestAmount();
            decimal total = _remainingBeforeInterestBC + interest;
            var snapshot = ReadLinesFromGrid();
            decimal rowsSum = snapshot.Sum(l => l.AmountBC);
            // Format arguments in order: remaining before interest, interest, expected total, and
            // actual sum of the grid amounts.
            _lblSummary.Text = string.Format(UiText.Get(UiTextKeys.InstallmentsDlgSummaryLine), _remainingBeforeInterestBC, interest, total, rowsSum);

            int totalCount = snapshot.Count;
            int paid = snapshot.Count(l => string.Equals(l.InstallmentStatus, InstallmentState.PAID, StringComparison.OrdinalIgnoreCase));
            int overdue = snapshot.Count(l => (l.InstallmentStatus ?? string.Empty).StartsWith("متأخر", StringComparison.OrdinalIgnoreCase));
            // Counts every line that is not PAID, partial and overdue lines included, so it is at
            // least the overdue count.
            int remaining = snapshot.Count(l => !string.Equals(l.InstallmentStatus, InstallmentState.PAID, StringComparison.OrdinalIgnoreCase));
            decimal totalAmount = snapshot.Sum(l => l.AmountBC);
            decimal paidAmount = snapshot.Sum(l => l.PaidBC);
            // The overdue amount is the unpaid remainder of overdue lines, not their full amounts.
            decimal overdueAmount = snapshot.Where(l => (l.InstallmentStatus ?? string.Empty).StartsWith("متأخر", StringComparison.OrdinalIgnoreCase)).Sum(l => l.RemainingBC);
            decimal remainingAmount = snapshot.Sum(l => l.RemainingBC);
            // The null checks let this run before the cards exist without failing.
            if (_lblKpiTotal != null) _lblKpiTotal.Text = string.Format(UiText.Get(UiTextKeys.InstallmentsKpiPair), totalCount, totalAmount);
            if (_lblKpiPaid != null) _lblKpiPaid.Text = string.Format(UiText.Get(UiTextKeys.InstallmentsKpiPair), paid, paidAmount);
            if (_lblKpiOverdue != null) _lblKpiOverdue.Text = string.Format(UiText.Get(UiTextKeys.InstallmentsKpiPair), overdue, overdueAmount);
            if (_lblKpiRemaining != null) _lblKpiRemaining.Text = string.Format(UiText.Get(UiTextKeys.InstallmentsKpiPair), remaining, remainingAmount);
        }

        /// <summary>معاينة طباعة جدول الأقساط الحالي مع ملخص مالي عبر خدمة الطباعة الموحدة.</summary>
        private void PrintGridToPreview()
        {
            // Exports a separate table without the hidden DueDate column. Failures are logged
            // under the printing category and reported, without closing the dialog.
            try
            {
                var lines = ReadLinesFromGrid();
                // An empty grid, such as zero months, shows a message instead of an empty report.
                if (lines.Count == 0)
                {
                    MessageBox.Show(this, UiText.Get(UiTextKeys.InstallmentsDlgNothingToPrint), UiText.Get(UiTextKeys.InstallmentsDlgPrintTitle), WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Information);
                    return;
                }
                // The field names added here must match the FieldName values in the column
                // definitions below.
                var dt = new DataTable(UiText.Get(UiTextKeys.InstallmentsDlgTitle));
                dt.Columns.Add("SeqNo", typeof(int));
                dt.Columns.Add("DueDateText", typeof(string));
                dt.Columns.Add("AmountBC", typeof(decimal));
                dt.Columns.Add("PaidBC", typeof(decimal));
                dt.Columns.Add("RemainingBC", typeof(decimal));
                dt.Columns.Add("State", typeof(string));
                dt.Columns.Add("OverdueDays", typeof(int));
                foreach (var l in lines)
                    dt.Rows.Add(l.SeqNo, l.DueDate.ToString(DaqiqConstants.DateUiFormat), l.AmountBC, l.PaidBC, l.RemainingBC, l.InstallmentStatus ?? InstallmentState.NEW, l.OverdueDays);
                var columns = new List<StandardGridPrintExportService.GridColumnDefinition>
                {
                    new StandardGridPrintExportService.GridColumnDefinition { FieldName = "SeqNo", Caption = UiText.Get(UiTextKeys.InstallmentsColSeq), DataType = StandardGridPrintExportService.ColumnDataType.Integer, WidthWeight = 0.6f },
                    new StandardGridPrintExportService.GridColumnDefinition { FieldName = "DueDateText", Caption = UiText.Get(UiTextKeys.InstallmentsColDue), DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 1.2f },
                    new StandardGridPrintExportService.GridColumnDefinition { FieldName = "AmountBC", Caption = UiText.Get(UiTextKeys.InstallmentsColAmountBC), DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1.2f },
                    new StandardGridPrintExportService.GridColumnDefinition { FieldName = "PaidBC", Caption = UiText.Get(UiTextKeys.InstallmentsColPaid), DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1.2f },
                    new StandardGridPrintExportService.GridColumnDefinition { FieldName = "RemainingBC", Caption = UiText.Get(UiTextKeys.InstallmentsColRemaining), DataType = StandardGridPrintExportService.ColumnDataType.Amount, WidthWeight = 1.2f },
                    new StandardGridPrintExportService.GridColumnDefinition { FieldName = "State", Caption = UiText.Get(UiTextKeys.InstallmentsColState), DataType = StandardGridPrintExportService.ColumnDataType.Text, WidthWeight = 1.0f },
                    new StandardGridPrintExportService.GridColumnDefinition { FieldName = "OverdueDays", Caption = UiText.Get(UiTextKeys.InstallmentsColOverdueDays), DataType = StandardGridPrintExportService.ColumnDataType.Integer, WidthWeight = 0.8f },
                };
                // Here "current" means every line that is not PAID, matching the remaining card in
                // UpdateSummary.
                int paid = lines.Count(l => string.Equals(l.InstallmentStatus, InstallmentState.PAID, StringComparison.OrdinalIgnoreCase));
                int current = lines.Count - paid;
                decimal totalAmount = lines.Sum(l => l.AmountBC);
                decimal paidAmount = lines.Sum(l => l.PaidBC);
                decimal remainingAmount = lines.Sum(l => l.RemainingBC);
                // Subtitle arguments in order: line count, total, paid count, paid amount, unpaid
                // count, remaining amount.
                var context = new StandardGridPrintExportService.ReportContext
                {
                    Code = "installments-preview",
                    Title = UiText.Get(UiTextKeys.InstallmentsDlgTitle),
                    SubTitle = string.Format(UiText.Get(UiTextKeys.InstallmentsDlgPrintSubTitle), lines.Count, totalAmount, paid, paidAmount, current, remainingAmount),
                    // جدول الأقساط ثابت الأعمدة؛ العمودي يعطي أبعاد الأعمدة طولاً كافياً للنص.
                    PreferLandscape = false,
                    ShowCompanyIdentity = true,
                    ShowCompanyLogo = true,
                };
                // Opens the preview with this dialog as owner.
                new StandardGridPrintExportService().ShowPrintPreview(this, context, dt, columns);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Printing,
                    "Installments.DialogForms.QD22", Tables.invoices, null, "PrintInstallmentGridPreview");
                MessageBox.Show(this, UiText.Get(UiTextKeys.InstallmentsDlgPrintFailed), UiText.Get(UiTextKeys.InstallmentsDlgPrintTitle), WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Validates the grid against the months field and the expected total, then packs
        /// everything into a draft, sets Result and closes with OK. Any failed check leaves the
        /// dialog open with Result unchanged.
        /// </summary>
        private void BtnOk_Click()
        {
            // Commits any cell or row still in edit, so a typed amount reaches the DataTable
            // before the lines are read.
            _grid.CommitEdit(DataGridEditingUnit.Row, true);
            int months;
            int.TryParse((_txtMonths.Text ?? string.Empty).Trim(), out months);
            // Saving needs at least one month. Unparsable text counts as 0 and is refused.
            if (months <= 0)
            {
                MessageBox.Show(this, UiText.Get(UiTextKeys.InstallmentsDlgMonthsRequired), UiText.Get(UiTextKeys.InstallmentsDlgTitle), WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
                return;
            }
            var lines = ReadLinesFromGrid();
            // A grid that does not have one line per month is refused rather than saved. This
            // happens, for example, when the months text changed but the rows were not
            // regenerated.
            if (lines.Count != months)
            {
                MessageBox.Show(this, UiText.Get(UiTextKeys.InstallmentsDlgRowCountMismatch), UiText.Get(UiTextKeys.InstallmentsDlgTitle), WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
                return;
            }
            // The same interest that built the schedule: manual, stored or computed.
            decimal interest = CurrentInterestAmount();
            decimal expectedTotal = Math.Round(_remainingBeforeInterestBC + interest, 3, MidpointRounding.AwayFromZero);
            decimal rowsTotal = Math.Round(lines.Sum(l => l.AmountBC), 3, MidpointRounding.AwayFromZero);
            // Both sides are rounded to 3 decimals, so only a real difference fails. Expected
            // 1260.000 against rows of 1260.004 passes, while 1260.010 fails and shows both
            // totals.
            if (Math.Abs(rowsTotal - expectedTotal) > 0.005m)
            {
                MessageBox.Show(this, string.Format(UiText.Get(UiTextKeys.InstallmentsDlgTotalMismatch), rowsTotal, expectedTotal), UiText.Get(UiTextKeys.InstallmentsDlgTitle), WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
                return;
            }

            var profile = CurrentProfile();
            // No profile gives ID 0 and a MANUAL mode snapshot. The interest base is recomputed
            // from the current fields. The overriding user is recorded only when the interest was
            // entered manually, and the down payment is always 0.
            var draft = new InstallmentPlanDraft
            {
                MonthsCount = months,
                FirstDueDate = (_dpFirstDue.SelectedDate ?? DateTime.Today.AddMonths(1)).Date,
                DownPaymentBC = 0m,
                InterestProfileID = profile == null ? 0 : profile.ProfileID,
                InterestModeSnapshot = (profile == null ? null : profile.Mode) ?? InstallmentInterestMode.MANUAL,
                InterestBaseBC = ComputeDefaultInterestBase(),
                InterestAmountBC = interest,
                InterestOverridden = _interestManuallyEdited,
                InterestOverriddenBy = _interestManuallyEdited ? global::App.AppSettings2.Default.CurrentUserID : 0,
                RoundingStepBC = SelectedRoundStep(),
                TotalPaidOnPlanBC = _totalPaidOnPlanBC,
                Lines = lines,
            };
            // Result is assigned before DialogResult, so a caller that sees OK always finds the
            // draft.
            Result = draft;
            DialogResult = WinForms.DialogResult.OK;
            Close();
        }
    }
}
