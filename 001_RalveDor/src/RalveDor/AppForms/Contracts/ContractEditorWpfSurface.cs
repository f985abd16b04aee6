/*
 * Builds a right-to-left WPF editing surface for one contract, hosted inside a WinForms owner
 * form, and connects it to that host through events and a leave confirmation. The constructor only
 * builds the visual tree: a notice row, a header with a status badge, a wrapping bar of action
 * buttons, and tabs. The host must call InitializeSurface afterwards to load parties and either an
 * existing contract or a template, and only then is change tracking attached. Action buttons share
 * one click path through ExecuteAction, keyed by ContractAction, and the dirty tracker rewrites
 * the Save button's caption through that same button map.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using RalveDor.AppClasses.Contracts;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Permission;
using static RalveDor.AppForms.WpfNative.FormKit;
using Form = System.Windows.Forms.Form;

namespace RalveDor.AppForms.Contracts
{
    /// <summary>نموذج العقد بواجهة WPF: منطق العقد يُعاد استخدامه من خدمات المشروع ونماذجه،
    /// والعرض يُبنى صراحةً في WPF.</summary>
    public partial class ContractEditorWpfSurface : Grid
    {
        private TextBlock _lblHeading, _lblBadge, _lblSub, _lblProjectHelp;
        private Button _btnBody, _btnPrint, _btnCloseWindow;
        private TextBox _txtTitle, _txtExternalRef, _txtSite, _txtSiteAddress, _txtNotes,
            _txtPartyRep, _txtPartyTitle, _txtPartyPhone, _txtPartyAddress, _txtPartyEmail, _txtOurRep, _txtOurTitle,
            _txtRate, _txtValue, _txtAdvance, _txtAdvanceRecovery, _txtRetention, _txtPenaltyDay, _txtPenaltyCap,
            _txtWarrantyMonths, _txtMaintProvision;
        private MelroliaAccountLookup _lkpParty;
        private ComboBox _cboActivity, _cboDirection, _cboRecognition, _cboPricing, _cboProject, _cboCurrency,
            _cboRetentionRelease, _cboWarrantyStart;
        private Button _btnNewProject, _btnLinkProject;
        private DatePicker _dtContract, _dtSigned, _dtStart, _dtEnd, _dtHandover, _dtFinalAcceptance;
        private CheckBox _chkIncludesTax;
        private TextBlock _lblCurrentValue, _lblValueHint;
        private StackPanel _pnlCustom;
        private TabControl _tabs;
        private DataGrid _gridLines, _gridMilestones, _gridAmendments;
        private TextBlock _lblLinesTotal, _lblScheduleTotal;
        private Button _btnLineAdd, _btnLineHeading, _btnLineDelete, _btnLineUp, _btnLineDown,
            _btnMsAdd, _btnMsDelete, _btnMsUp, _btnMsDown, _btnMsAllocate, _btnMsAchieved, _btnMsUnachieved, _btnMsPaid,
            _btnAmNew, _btnAmOpen, _btnAmApprove, _btnAmReject, _btnAmDelete, _btnAmPrint;
        private TextBlock _lblAmendmentsHint;
        private RichTextBox _bodyPreview;
        private TextBlock _lblBodyState;
        private Border _bodyBanner, _badgeBox;
        private Button _btnBodyEdit, _btnBodyRefresh;
        private TextBlock _lblAttachments;
        private Button _btnAttachments;
        private DataGrid _gridAudit;

        private bool _loading;
        private readonly Form _owner;
        /// <summary>
        /// A value above zero makes InitializeSurface open that contract, and _initialTemplateId is
        /// then ignored. For example, contractId 0 with templateId 5 leads to LoadFromTemplate(5).
        /// </summary>
        private readonly int _initialContractId;
        private readonly int _initialTemplateId;
        private readonly Toast _toast = new Toast();
        private readonly DatabaseAccess _db = new DatabaseAccess();

        private ContractService _service;
        private ContractAmendmentService _amendments;
        private ContractDocument _doc;          // المستند المفتوح
        /// <summary>
        /// Stays null until InitializeSurface runs, and ConfirmLeave treats null as having nothing
        /// to confirm.
        /// </summary>
        private MelroliaDirtyTracker _tracker;

        private PermissionRecord _pr;
        /// <summary>
        /// The first read calls PermissionService.For with the fixed key "ContractEditorForm" and
        /// caches the result in _pr, so later reads reuse that record without another call.
        /// </summary>
        private PermissionRecord Permissions { get { return _pr ?? (_pr = PermissionService.For("ContractEditorForm")); } }

        /// <summary>
        /// Filled only by AddActionButton, one entry per ContractAction. UpdateSaveCaption looks up
        /// the Save entry here, so the three secondary buttons (body, print, close window) are
        /// never in this map.
        /// </summary>
        private readonly Dictionary<ContractAction, Button> _actionButtons = new Dictionary<ContractAction, Button>();
        /// <summary>
        /// Keys are compared case-insensitively, so "Total" and "total" refer to the same input.
        /// </summary>
        private readonly Dictionary<string, FrameworkElement> _customInputs = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase);
        private List<ContractCustomFieldSpec> _customSpecs = new List<ContractCustomFieldSpec>();
        private readonly ObservableCollection<LineRow> _lineRows = new ObservableCollection<LineRow>();
        private readonly ObservableCollection<MilestoneRow> _milestoneRows = new ObservableCollection<MilestoneRow>();

        /// <summary>نص تلميحة المشروع بحسب وضع الربط (مشروع موجود ← مسودة).</summary>
        private const string ProjectHelpDraft = "«على مدى الزمن بمشروع»: اختر المشروع أو اضغط «مشروع جديد»، أو اترك الحقل فارغاً فيُنشأ المشروع تلقائياً عند الاعتماد (باسم العقد وزبونه وقيمته) وتُسأل حينها عن كلفته التقديرية. قيمة العقد المعتمدة تُكتب في ملف المشروع ويقودها محرك نسبة الإنجاز.";
        private const string ProjectHelpLinkLater = "العقد معتمد بلا مشروع: اختر المشروع ثم اضغط «ربط بالمشروع» - يُكتب في ملفه المبلغ المعتمد ورقم العقد وزبونه، ويُسجَّل الربط في سجل التدقيق.";

        // وحدات إرفاق الملفات بالعقد.
        private const string AttachmentsModule = "Contracts";
        private const string AttachmentsDocType = "Contract";

        // --------------------------------------------------------------------------- التفاعل مع النافذة المضيفة
        public event Action<int> Saved;
        /// <summary>
        /// Raised by the close-window button. The surface only asks its host to close and does not
        /// close anything itself.
        /// </summary>
        public event Action CloseRequested;

        /// <summary>
        /// Builds every control synchronously but loads no data. Right-to-left flow and the font
        /// are set on the root grid before BuildLayout, so the child controls created there inherit
        /// both.
        /// </summary>
        public ContractEditorWpfSurface(Form owner, int contractId, int templateId)
        {
            _owner = owner;
            _initialContractId = contractId;
            _initialTemplateId = templateId;
            FlowDirection = FlowDirection.RightToLeft;
            Background = SoftBackgroundBrush();
            TextElement.SetFontFamily(this, UiFont());
            BuildLayout();
        }

        /// <summary>عنوان نافذة المضيف - يبقى متاحاً بعد بناء العرض (يُقرأ من النافذة المضيفة).</summary>
        public string WindowTitle { get { return _doc == null || _doc.Header == null ? "عقد جديد" : "العقد " + _doc.Header.DisplayNo + " - " + ContractDisplay.StatusName(_doc.Header.Status); } }

        /// <summary>تحميل المحتوى بعد أن تصبح النافذة المضيفة معروضة.</summary>
        public void InitializeSurface()
        {
            // Parties are loaded first, before either the contract or the template fills the
            // fields.
            LoadParties();
            // Only a positive id opens a saved contract. Zero or a negative value falls through to
            // template loading, even when the template id is itself zero.
            if (_initialContractId > 0) OpenContract(_initialContractId); else LoadFromTemplate(_initialTemplateId);
            // بعد التحميل: تتبع التغييرات الجديدة فقط (تحميل/إعادة بناء القوالب لا يُحسب تغييراً).
            // لوحات الدفعات/الجداول ليست حقولاً منفصلة - تُراقَب تغييراتها أيضاً.
            _tracker = new MelroliaDirtyTracker("MelroliaHasChanges").Attach(this);
            // Only the lines and milestones grids are registered here. The amendments and audit
            // grids are not tracked.
            _tracker.TrackGrid(_gridLines);
            _tracker.TrackGrid(_gridMilestones);
            // The handler is subscribed before Reset so the Save caption follows the tracker from
            // its first state change onward.
            _tracker.DirtyChanged += UpdateSaveCaption;
            _tracker.Reset();
        }

        /// <summary>يطلب التأكيد قبل مغادرة نموذج العقد إن كانت فيه تغييرات غير محفوظة.</summary>
        public bool ConfirmLeave()
        {
            // Returns true without prompting when InitializeSurface has not run yet. Otherwise the
            // tracker decides, using the owner form as the parent of any prompt.
            return _tracker == null || _tracker.ConfirmDiscard(_owner);
        }

        /// <summary>
        /// Does nothing if no Save button has been registered. When dirty is true, the caption
        /// gains a leading asterisk, and it returns to the plain word once the tracker reports
        /// clean.
        /// </summary>
        private void UpdateSaveCaption(bool dirty)
        {
            // علامة التغيير: التنبيه البصري على زر الحفظ.
            if (_actionButtons.TryGetValue(ContractAction.Save, out Button b)) b.Content = dirty ? "* حفظ" : "حفظ";
        }

        // --------------------------------------------------------------------------- بناء العرض
        private void BuildLayout()
        {
            // Three auto-height rows size to their content, and the star row at index 3 takes all
            // remaining height, so only the tabs grow when the window is resized.
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 0: إشعار
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 1: العنوان
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 2: الأزرار العلوية
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // 3: التبويبات
            // Each Build method assigns its own row, so the notice stays in row 0 whatever order
            // the children are added in.
            Grid.SetRow(_toast.Root, 0);
            Children.Add(_toast.Root);
            BuildHeader();
            BuildActionBar();
            BuildTabs();
        }

        /// <summary>سطر العنوان: رقم/عنوان العقد وشارة الحالة.</summary>
        private void BuildHeader()
        {
            // The title column is star-sized and the badge column is auto-sized. Under
            // right-to-left flow, column 0 sits on the right, so the badge keeps its own width on
            // the left edge while a long subtitle wraps.
            var headerGrid = new Grid { Margin = new Thickness(12, 8, 12, 0) };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var titleStack = new StackPanel();
            _lblHeading = new TextBlock { Text = "عقد جديد", FontSize = 19, FontWeight = FontWeights.Bold, Foreground = TextBrush() };
            _lblSub = new TextBlock { Text = string.Empty, FontSize = 12.4, Foreground = MutedBrush(), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            titleStack.Children.Add(_lblHeading);
            titleStack.Children.Add(_lblSub);
            Grid.SetColumn(titleStack, 0);
            headerGrid.Children.Add(titleStack);
            // Starts empty with the muted background. Nothing in this method gives it a status
            // text or colour.
            _lblBadge = new TextBlock { Text = string.Empty, FontWeight = FontWeights.Bold, Foreground = Brushes.White, FontSize = 13 };
            _badgeBox = new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(14, 6, 14, 6), Background = MutedBrush(), VerticalAlignment = VerticalAlignment.Center, Child = _lblBadge };
            Grid.SetColumn(_badgeBox, 1);
            headerGrid.Children.Add(_badgeBox);
            Grid.SetRow(headerGrid, 1);
            Children.Add(headerGrid);
        }

        /// <summary>درج الأزرار العلوية.</summary>
        private void BuildActionBar()
        {
            var actionBar = new WrapPanel { Margin = new Thickness(12, 8, 12, 0) };
            MelroliaDirtyTracker.SetIgnore(actionBar, true); // أزرار حفظ/اعتماد ليست حقولاً.
            // The order of these calls is the order the buttons wrap in the bar. Thirteen action
            // buttons are added, and only Save is passed isPrimary = true.
            AddActionButton(actionBar, ContractAction.Save, ContractCatalog.SaveCaption(), true);
            AddActionButton(actionBar, ContractAction.Approve, ContractCatalog.ApproveCaption(), false);
            AddActionButton(actionBar, ContractAction.StartExecution, ContractCatalog.StartExecutionCaption(), false);
            AddActionButton(actionBar, ContractAction.Suspend, ContractCatalog.SuspendCaption(), false);
            AddActionButton(actionBar, ContractAction.Resume, ContractCatalog.ResumeCaption(), false);
            AddActionButton(actionBar, ContractAction.Deliver, ContractCatalog.DeliverCaption(), false);
            AddActionButton(actionBar, ContractAction.FinalAccept, ContractCatalog.FinalAcceptCaption(), false);
            AddActionButton(actionBar, ContractAction.Close, ContractCatalog.CloseCaption(), false);
            AddActionButton(actionBar, ContractAction.Amend, ContractCatalog.AmendCaption(), false);
            AddActionButton(actionBar, ContractAction.Renew, ContractCatalog.RenewCaption(), false);
            AddActionButton(actionBar, ContractAction.Terminate, ContractCatalog.TerminateCaption(), false);
            AddActionButton(actionBar, ContractAction.Cancel, ContractCatalog.CancelCaption(), false);
            AddActionButton(actionBar, ContractAction.DeleteDraft, ContractCatalog.DeleteDraftCaption(), false);
            _btnBody = SecondaryButton(ContractCatalog.OpenBodyCaption(), 110);
            _btnBody.Margin = new Thickness(0, 0, 8, 6);
            _btnBody.Click += (s, e) => OpenBodyEditor();
            actionBar.Children.Add(_btnBody);
            _btnPrint = SecondaryButton(ContractCatalog.PrintCaption(), 95);
            _btnPrint.Margin = new Thickness(0, 0, 8, 6);
            _btnPrint.Click += (s, e) => Print();
            actionBar.Children.Add(_btnPrint);
            _btnCloseWindow = SecondaryButton(ContractCatalog.CloseWindowCaption(), 125);
            _btnCloseWindow.Margin = new Thickness(0, 0, 8, 6);
            // The null-conditional call means a click with no subscriber has no effect.
            _btnCloseWindow.Click += (s, e) => CloseRequested?.Invoke();
            actionBar.Children.Add(_btnCloseWindow);
            Grid.SetRow(actionBar, 2);
            Children.Add(actionBar);
        }

        private void AddActionButton(Panel panel, ContractAction action, string caption, bool isPrimary)
        {
            // Only the button added with isPrimary = true gets the primary style; in BuildActionBar that
            // is Save alone.
            Button button = isPrimary ? PrimaryButton(caption, 0) : SecondaryButton(caption, 0);
            // Width 0 is passed to the button factories, and MinWidth then gives every action
            // button at least 95 units. Longer captions can still widen a button.
            button.MinWidth = 95;
            button.Margin = new Thickness(0, 0, 8, 6);
            // The lambda captures this call's action parameter, so each button routes to
            // ExecuteAction with its own ContractAction rather than a shared value.
            button.Click += (s, e) => ExecuteAction(action);
            // The indexer replaces an existing entry instead of throwing, so adding the same
            // action twice leaves only the last button reachable through the map, while both stay
            // visible in the panel.
            _actionButtons[action] = button;
            panel.Children.Add(button);
        }

        private void BuildTabs()
        {
            // Placed in the star-sized row 3 set up in BuildLayout.
            _tabs = new TabControl { Margin = new Thickness(10, 8, 10, 10), Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
            Grid.SetRow(_tabs, 3);
            Children.Add(_tabs);
            // Every tab's content is built eagerly here, within the constructor. As a result, all
            // tab controls already exist before InitializeSurface loads data into them, even for
            // tabs that are never opened.
            _tabs.Items.Add(new TabItem { Header = ContractCatalog.TabMain(), Content = BuildMainTab(), FontFamily = UiFont() });
            _tabs.Items.Add(new TabItem { Header = ContractCatalog.TabLines(), Content = BuildLinesPanel(), FontFamily = UiFont() });
            _tabs.Items.Add(new TabItem { Header = ContractCatalog.TabSchedule(), Content = BuildMilestonesView(), FontFamily = UiFont() });
            _tabs.Items.Add(new TabItem { Header = ContractCatalog.TabAmendments(), Content = BuildAmendmentsView(), FontFamily = UiFont() });
            // This tab reuses the same caption as the body button in the action bar.
            _tabs.Items.Add(new TabItem { Header = ContractCatalog.OpenBodyCaption(), Content = BuildBodyTab(), FontFamily = UiFont() });
            _tabs.Items.Add(new TabItem { Header = ContractCatalog.TabAttachments(), Content = BuildAttachmentsTab(), FontFamily = UiFont() });
            _tabs.Items.Add(new TabItem { Header = ContractCatalog.TabAudit(), Content = BuildAuditTab(), FontFamily = UiFont() });
        }
    }
}
