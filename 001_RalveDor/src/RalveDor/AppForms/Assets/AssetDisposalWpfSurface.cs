/*
 * Lets a user pick a fixed asset, choose how it leaves the books (sale, exchange, merger, loss and
 * the other listed reasons), preview the resulting journal entry through AssetDisposalService, and
 * then post it or reverse an earlier disposal. The constructor only stores settings and styling,
 * so InitializeSurface must run next: it builds the layout, loads the account pickers, applies
 * reason defaults and loads the asset grid. Every input change calls InvalidatePreview, which
 * drops the cached preview and disables posting. Posting therefore needs a fresh preview, and
 * PreviewMatchesRequest checks it again against the current form. A checkbox switches the grid
 * between active and disposed assets, and the disposed view enables the undo path. A static weak
 * reference to the last initialized instance, plus a static pending asset id, lets other screens
 * preselect an asset whether or not the surface is already open.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Assets
{
    /// <summary>WPF surface for depreciable asset disposal.</summary>
    public class AssetDisposalWpfSurface : UserControl
    {
        /// <summary>
        /// Service used for the account lists, the preview calculation, posting, undo and the list
        /// of disposed cards.
        /// </summary>
        private readonly AssetDisposalService _service = new AssetDisposalService();
        /// <summary>
        /// Reads the active asset cards for the grid and checks whether a card already has a
        /// disposal entry.
        /// </summary>
        private readonly FixedAssetService _assets = new FixedAssetService(null);
        /// <summary>
        /// User id passed to PostDisposal and ReverseDisposal.
        /// </summary>
        private readonly int _userId;
        /// <summary>
        /// Edit right: it gates the Post button, the Undo button and both ExecutePosting and
        /// ExecuteUndo.
        /// </summary>
        private readonly bool _canEdit;
        /// <summary>
        /// Yes/no callback invoked as (title, message); a false result cancels posting or undo.
        /// </summary>
        private readonly Func<string, string, bool> _confirm;

        /// <summary>
        /// Table bound to the asset grid. It holds active cards or disposed cards depending on
        /// _showingDisposed, and both the search filter and the preselect search work through its
        /// DefaultView.
        /// </summary>
        private DataTable _dtAssets;
        /// <summary>
        /// Source of the proceeds picker, also used by SuggestProceedsAccount.
        /// </summary>
        private DataTable _dtProceedsAccounts;
        /// <summary>
        /// Source of the receiving-company picker, also used by SuggestChargeAccount.
        /// </summary>
        private DataTable _dtChargeAccounts;
        /// <summary>
        /// Source of the received-asset account picker used for exchanges.
        /// </summary>
        private DataTable _dtExchangeAccounts;
        /// <summary>
        /// Last preview computed by PreviewDecision. It is null whenever any input changed since
        /// then, which blocks ExecutePosting.
        /// </summary>
        private AssetDisposalPreview _preview;
        private TextBlock _statCost;
        private TextBlock _statAccum;
        private TextBlock _statNbv;
        private TextBlock _statResult;
        /// <summary>
        /// Main message line under the stats; most actions overwrite it with guidance or a result.
        /// </summary>
        private TextBlock _previewText;
        /// <summary>
        /// Warnings and infos from the preview. Its Tag holds the surrounding card so the whole
        /// card can be shown or hidden.
        /// </summary>
        private TextBlock _notesText;
        /// <summary>
        /// Asset grid; its selected row is the only source of the asset id in BuildRequest and
        /// ExecuteUndo.
        /// </summary>
        private DataGrid _grid;
        /// <summary>
        /// Right-hand grid showing the proposed entry lines and a totals row.
        /// </summary>
        private DataGrid _gridEntry;
        private DatePicker _dtpDisposal;
        private ComboBox _cboReason;
        private ComboBox _cboMethod;
        private DaqiqAccountLookup _pickProceeds;
        private TextBox _txtProceeds;
        private TextBox _txtNotes;
        private TextBox _txtSearch;
        private Button _btnPost;
        private Button _btnOpenEntry;
        /// <summary>
        /// Weak reference to the last successfully initialized surface, so a closed surface can
        /// still be garbage-collected while TryPreselectOnOpenSurface can reach an open one.
        /// </summary>
        private static readonly WeakReference<AssetDisposalWpfSurface> CurrentRef =
            new WeakReference<AssetDisposalWpfSurface>(null);

        /// <summary>
        /// Extra inputs for selling costs, partial portion, mergers and exchanges. Each sits inside
        /// a _field* wrapper whose visibility ApplyReasonDefaults controls.
        /// </summary>
        private TextBox _txtSellingCosts;
        private TextBox _txtPortion;
        private TextBox _txtExchangeValue;
        private TextBox _txtExchangeCashPaid;
        private TextBox _txtNewCardCode;
        private TextBox _txtNewCardName;
        private DaqiqAccountLookup _pickCharge;
        private DaqiqAccountLookup _pickExchangeAsset;
        private CheckBox _chkCreateCard;
        private CheckBox _chkShowDisposed;
        /// <summary>
        /// Wrapper elements toggled by ShowField; hiding a wrapper hides the label and the input
        /// together.
        /// </summary>
        private FrameworkElement _fieldSellingCosts;
        private FrameworkElement _fieldPortion;
        private FrameworkElement _fieldCharge;
        private FrameworkElement _fieldExchangeValue;
        private FrameworkElement _fieldExchangeCashPaid;
        private FrameworkElement _fieldExchangeAccount;
        private FrameworkElement _fieldCreateCard;
        private FrameworkElement _fieldNewCardCode;
        private FrameworkElement _fieldNewCardName;
        /// <summary>
        /// Undo button, visible only while the disposed list is shown.
        /// </summary>
        private Button _btnUndo;
        /// <summary>
        /// Column whose header switches between last depreciation period and disposal date, because
        /// LoadDisposedList reuses the same column for the disposal date.
        /// </summary>
        private DataGridTextColumn _colLastPeriod;

        /// <summary>الرقم التعريفي للأصل المطلوب تحديده عند فتح هذه النافذة من بطاقة الأصل أو سجل الأصول.</summary>
        public static int PendingPreselectAssetId { get; set; }

        /// <summary>
        /// يحدّد الأصل المعطى في النافذة المفتوحة إن وُجدت.
        /// يُعاد <c>true</c> عند نجاح التحديد (نافذة موجودة)؛ <c>false</c> إن لم تكن النافذة مفتوحة حتى يُدار التحديد عبر PendingPreselectAssetId عند الإنشاء.
        /// </summary>
        public static bool TryPreselectOnOpenSurface(int assetId)
        {
            // Non-positive ids are rejected so the caller falls back to setting
            // PendingPreselectAssetId.
            if (assetId <= 0)
            {
                return false;
            }

            // The target is missing if no surface finished InitializeSurface or the last one was
            // collected.
            if (!CurrentRef.TryGetTarget(out AssetDisposalWpfSurface current) || current == null)
            {
                return false;
            }

            // Stores the id on the open surface and selects it at once if the grid is already
            // loaded.
            current.PreselectAsset(assetId);
            return true;
        }
        /// <summary>
        /// Id of the last posted or reversal entry from this surface; while it is zero,
        /// OpenLastPostedEntry does nothing.
        /// </summary>
        private int _lastPostedRegHeadId;
        /// <summary>
        /// Display code of that entry, used in the Open Entry button caption and in the messages.
        /// </summary>
        private string _lastPostedRegHeadCode = string.Empty;
        /// <summary>
        /// Asset waiting to be selected once the grid has data. ApplyPendingPreselect clears it
        /// whether or not the asset is found.
        /// </summary>
        private int _pendingAssetId;
        /// <summary>
        /// Set only while ApplyReasonDefaults forces the cash method, so OnMethodChanged skips
        /// re-suggesting the proceeds account for that programmatic change.
        /// </summary>
        private bool _suppressMethodEvents;
        /// <summary>
        /// Mirrors the Show Disposed checkbox. It chooses which list LoadAssets loads, and it makes
        /// BuildRequest refuse to build a request.
        /// </summary>
        private bool _showingDisposed;

        /// <summary>
        /// Stores settings and applies right-to-left layout, font and background only; no controls
        /// exist until InitializeSurface runs.
        /// </summary>
        public AssetDisposalWpfSurface(int userId, bool canEdit, Func<string, string, bool> confirm)
        {
            _userId = userId;
            _canEdit = canEdit;
            // A null callback becomes one that always answers false, so posting and undo end at
            // the confirmation step.
            _confirm = confirm ?? ((m, t) => false);

            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
        }

        /// <summary>
        /// The order matters. BuildLayout must create the pickers before LoadAccounts reads their
        /// selections. LoadAccounts fills _dtProceedsAccounts before ApplyReasonDefaults may
        /// suggest a proceeds account. The pending id is moved in before LoadAssets, whose last
        /// step applies it. Any exception is logged and shown, and CurrentRef is then left unset.
        /// </summary>
        public void InitializeSurface()
        {
            try
            {
                BuildLayout();
                LoadAccounts();
                ApplyReasonDefaults();
                // The static id is copied to the instance and reset, so a later opening of the
                // screen does not select the same asset again.
                if (PendingPreselectAssetId > 0)
                {
                    _pendingAssetId = PendingPreselectAssetId;
                    PendingPreselectAssetId = 0;
                }
                LoadAssets();
                // Registered last, so only a fully loaded surface can be targeted by
                // TryPreselectOnOpenSurface.
                CurrentRef.SetTarget(this);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, "WpfAssetDispose.Init", nameof(AssetDisposalWpfSurface), null, "AssetDisposalInit");
                DaqiqDialogs.ErrorFromException(this, "بيع الأصل", "تعذّر تحميل صفحة البيع.", "تعذر تحميل الصفحة", ex);
            }
        }

        /// <summary>
        /// يحدّد الأصل المعطى في شبكة الأصول.
        /// يُستدعى عند الفتح من بطاقة الأصل أو شاشة السجل.
        /// </summary>
        public void PreselectAsset(int assetId)
        {
            // Stores the id first. If the grid is not loaded yet, the next LoadAssets applies it
            // through ApplyPendingPreselect.
            _pendingAssetId = assetId;
            if (_dtAssets == null || _grid == null)
            {
                return;
            }

            ApplyPendingPreselect();
        }

        /// <summary>
        /// Selects the pending asset in the bound grid, or explains in the message line that it is
        /// not in the current list.
        /// </summary>
        private void ApplyPendingPreselect()
        {
            if (_pendingAssetId <= 0 || _dtAssets == null)
            {
                return;
            }

            // The pending id is cleared before the search, so a miss is not retried on every later
            // reload.
            int target = _pendingAssetId;
            _pendingAssetId = 0;
            // Searches DefaultView, so the current search filter applies; an asset hidden by the
            // filter counts as not found.
            foreach (DataRowView dr in _dtAssets.DefaultView)
            {
                if (FormKit.SafeInt(dr, FixedAssetService.ColAssetID, 0) == target)
                {
                    _grid.SelectedItem = dr;
                    // A failed scroll is ignored and the selection made on the previous line stays
                    // in place.
                    try { _grid.ScrollIntoView(dr); } catch (Exception) { }
                    return;
                }
            }

            // Reached when the asset is filtered out, removed from the active list, or only
            // present in the disposed view.
            _previewText.Text = "الأصل المحدّد غير ظاهر في القائمة الحالية. افتح «عرض المستبعدة» إن كان الأصل مستبعداً أو انتظر حتى اكتمال القيود المعلقة على هذا الأصل.";
        }

        /// <summary>
        /// Builds four stacked rows (stat cards, preview and notes messages, the input form, and
        /// the asset and entry grids) and wires every control to its handler.
        /// </summary>
        private void BuildLayout()
        {
            var root = new Grid { Margin = new Thickness(12) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Only the grid row takes the remaining height; the rows above size to their content.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var stats = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            _statCost = new TextBlock();
            _statAccum = new TextBlock();
            _statNbv = new TextBlock();
            _statResult = new TextBlock();
            // Four stat cards for cost, accumulated depreciation, net book value and gain or loss,
            // filled by OnAssetSelected and PreviewDecision.
            stats.Children.Add(FormKit.StatCard("تكلفة الأصل", _statCost, "المختار", FormKit.SoftInfoBrush()));
            stats.Children.Add(FormKit.StatCard("الإهلاك المتراكم", _statAccum, "تلقائي", FormKit.SoftInfoBrush()));
            stats.Children.Add(FormKit.StatCard("القيمة الدفترية", _statNbv, "التكلفة - الإهلاك", FormKit.SoftInfoBrush()));
            stats.Children.Add(FormKit.StatCard("ربح / خسارة البيع", _statResult, "بعد الترحيل", FormKit.SoftInfoBrush()));
            Grid.SetRow(stats, 0);
            root.Children.Add(stats);

            var previewPanel = new StackPanel();
            _previewText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = FormKit.MutedBrush(), FontFamily = FormKit.UiFont() };
            var previewCard = FormKit.InfoBar(_previewText);
            previewCard.Margin = new Thickness(0, 0, 0, 6);
            _previewText.Text = "اختر الأصل والسبب، راجع المعاينة ثم رحّل العملية.";
            previewPanel.Children.Add(previewCard);

            // The notes card starts collapsed and appears only when a preview returns infos or
            // warnings.
            _notesText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontFamily = FormKit.UiFont(), Visibility = Visibility.Collapsed };
            var notesCard = FormKit.InfoBar(_notesText);
            notesCard.Margin = new Thickness(0, 0, 0, 8);
            previewPanel.Children.Add(notesCard);
            // The card is kept in Tag so ShowPreview and ClearPreviewNotes can toggle the card
            // itself, not only its text.
            _notesText.Tag = notesCard;
            Grid.SetRow(previewPanel, 1);
            root.Children.Add(previewPanel);

            var controls = new StackPanel();
            var form = new Grid();
            // Form grid of five equal columns and four rows: row 0 holds the main fields, rows 1
            // and 2 the reason-specific fields and notes, and row 3 the action bar.
            for (int c = 0; c < 5; c++)
            {
                form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            for (int r = 0; r < 4; r++)
            {
                form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            // Row 0
            AddCell(form, 0, 0, FormKit.DateField("تاريخ البيع", out _dtpDisposal));
            // The default disposal date comes from the fiscal year context. It is set before the
            // handler is attached, so it does not trigger an invalidation.
            _dtpDisposal.SelectedDate = DaqiqFiscalYearContext.GetDefaultDocumentDate().Date;
            _dtpDisposal.SelectedDateChanged += (s, e) => InvalidatePreview();

            AddCell(form, 0, 1, FormKit.ComboField("سبب الإخراج", out _cboReason));
            _cboReason.DisplayMemberPath = null;
            // Reasons come from AssetDisposalService.AllReasons. Index 0 is selected before the
            // handler is attached, so the first ApplyReasonDefaults call comes from
            // InitializeSurface.
            _cboReason.ItemsSource = AssetDisposalService.AllReasons;
            _cboReason.SelectedIndex = 0;
            _cboReason.SelectionChanged += (s, e) => SafeAction(ApplyReasonDefaults, "WpfAssetDispose.Reason");

            AddCell(form, 0, 2, FormKit.NumberField("مبلغ البيع", out _txtProceeds));
            _txtProceeds.Text = "0";
            _txtProceeds.TextChanged += (s, e) => InvalidatePreview();

            AddCell(form, 0, 3, FormKit.ComboField("طريقة الاستلام", out _cboMethod));
            _cboMethod.DisplayMemberPath = null;
            // Only two receipt methods, cash and credit; IsCreditMethod compares the selected item
            // against the credit constant.
            _cboMethod.ItemsSource = new[] { AssetDisposalService.ProceedsMethodCash, AssetDisposalService.ProceedsMethodCredit };
            _cboMethod.SelectedIndex = 0;
            // A user-driven method change re-suggests the proceeds account and invalidates the
            // preview.
            _cboMethod.SelectionChanged += (s, e) => SafeAction(OnMethodChanged, "WpfAssetDispose.Method");

            var pickerBase = FormKit.FieldBase("حساب المقابل");
            // Proceeds account picker; any selection change invalidates the preview, because the
            // account is part of PreviewMatchesRequest.
            _pickProceeds = new DaqiqAccountLookup(false, null);
            _pickProceeds.SelectionChanged += () => InvalidatePreview();
            pickerBase.Children.Add(_pickProceeds);
            AddCell(form, 0, 4, pickerBase);

            // Fills rows 1 and 2 with the reason-specific fields; only the cell at row 2, column 4
            // is left for notes.
            BuildExchangeFields(form);

            // Notes invalidate the preview even though PreviewMatchesRequest does not compare
            // them, so a notes edit still requires a new preview.
            AddCell(form, 2, 4, FormKit.Field("ملاحظات", out _txtNotes));
            _txtNotes.TextChanged += (s, e) => InvalidatePreview();

            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
            var btnPreview = FormKit.ActionButton("معاينة", FormKit.PrimaryBrush(), Brushes.White, 155);
            btnPreview.Margin = new Thickness(4, 0, 4, 8);
            // Preview computes the entry and is the only path that enables the Post button.
            btnPreview.Click += (s, e) => SafeAction(PreviewDecision, "WpfAssetDispose.Preview");
            actions.Children.Add(btnPreview);
            _btnPost = FormKit.ActionButton("ترحيل البيع", FormKit.DangerBrush(), Brushes.White, 145);
            _btnPost.Margin = new Thickness(4, 0, 4, 8);
            // Post starts disabled and is enabled only by a successful PreviewDecision.
            _btnPost.IsEnabled = false;
            _btnPost.Click += (s, e) => SafeAction(ExecutePosting, "WpfAssetDispose.Post");
            actions.Children.Add(_btnPost);
            // Undo stays hidden until UpdateDisposedColumns switches to disposed mode.
            _btnUndo = FormKit.OutlineActionButton("تراجع عن الإخراج", 165, true);
            _btnUndo.Margin = new Thickness(4, 0, 4, 8);
            _btnUndo.Visibility = Visibility.Collapsed;
            _btnUndo.ToolTip = "التراجع عن آخر إخراج مرحّل للأصل المحدّد — يُرحَّل قيد عكسي فقط (إشعار تراجع: عكس محاسبي، وليس تعديل قيد مغلق).";
            _btnUndo.Click += (s, e) => SafeAction(ExecuteUndo, "WpfAssetDispose.Undo");
            actions.Children.Add(_btnUndo);
            // Open Entry appears only after a post or undo that returned an entry id greater than
            // zero.
            _btnOpenEntry = FormKit.OutlineActionButton("فتح القيد", 110, false);
            _btnOpenEntry.Margin = new Thickness(4, 0, 4, 8);
            _btnOpenEntry.Visibility = Visibility.Collapsed;
            _btnOpenEntry.ToolTip = "فتح قيد الإخراج المرحّل في مراجعة/تعديل القيود لفحصه أو عكسه.";
            _btnOpenEntry.Click += (s, e) => SafeAction(OpenLastPostedEntry, "WpfAssetDispose.OpenEntry");
            actions.Children.Add(_btnOpenEntry);
            var btnRefresh = FormKit.ActionButton("تحديث", FormKit.PrimaryBrush(), Brushes.White, 95);
            btnRefresh.Margin = new Thickness(4, 0, 4, 8);
            // Refresh reloads whichever list is active, active or disposed, and clears the
            // preview.
            btnRefresh.Click += (s, e) => SafeAction(LoadAssets, "WpfAssetDispose.Refresh");
            actions.Children.Add(btnRefresh);
            _chkShowDisposed = FormKit.Check("عرض الأصول المستبعدة");
            _chkShowDisposed.Margin = new Thickness(12, 0, 4, 12);
            _chkShowDisposed.VerticalAlignment = VerticalAlignment.Bottom;
            _chkShowDisposed.ToolTip = "عند تفعيله تُعرض الأصول التي تم إخراجها في السنة النشطة (للمراجعة من الموظف والمحاسب).";
            // Both Checked and Unchecked run the same toggle, which reads the checkbox state
            // itself.
            _chkShowDisposed.Checked += (s, e) => SafeAction(ToggleShowDisposed, "WpfAssetDispose.ShowDisposed");
            _chkShowDisposed.Unchecked += (s, e) => SafeAction(ToggleShowDisposed, "WpfAssetDispose.ShowDisposed");
            actions.Children.Add(_chkShowDisposed);
            _txtSearch = new TextBox { Width = 180, Height = 34, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(12, 0, 4, 10), VerticalAlignment = VerticalAlignment.Bottom, ToolTip = "بحث في رقم أو اسم الأصل (يتجاهل التشكيل)" };
            // Every keystroke re-filters the grid through ApplyAssetFilter.
            _txtSearch.TextChanged += (s, e) => SafeAction(ApplyAssetFilter, "WpfAssetDispose.Search");
            actions.Children.Add(_txtSearch);
            AddCell(form, 3, 0, actions);
            // The action bar spans all five form columns.
            Grid.SetColumnSpan(actions, 5);
            controls.Children.Add(FormKit.Card(new Thickness(12), 12, form));
            ((FrameworkElement)controls.Children[0]).Margin = new Thickness(0, 0, 0, 8);
            Grid.SetRow(controls, 2);
            root.Children.Add(controls);

            var center = new Grid();
            center.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The entry preview column has a fixed width of 440; the asset grid takes the rest.
            center.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(440) });

            _grid = FormKit.MakeGrid();
            // Any row change clears the preview and refills the stats from the selected row.
            _grid.SelectionChanged += (s, e) => SafeAction(OnAssetSelected, "WpfAssetDispose.SelectionChanged");
            FormKit.AddColumn(_grid, FixedAssetService.ColAssetCode, "كود الأصل", 90);
            FormKit.AddRoleColumn(_grid, FixedAssetService.ColAssetName, "اسم الأصل", DaqiqColumnRole.PrimaryText, 200);
            FormKit.AddColumn(_grid, FixedAssetService.ColAssetStatus, "الحالة", 120);
            FormKit.AddColumn(_grid, FixedAssetService.ColAcquisitionDate, "تاريخ الاقتناء", 95, "dd/MM/yyyy");
            FormKit.AddColumn(_grid, FixedAssetService.ColAcquisitionCost, "تكلفة الأصل", 105, "N3", true);
            FormKit.AddColumn(_grid, FixedAssetService.ColAccumulatedDepreciation, "مجمع الإهلاك", 110, "N3", true);
            FormKit.AddColumn(_grid, FixedAssetService.ColNetBookValue, "صافي القيمة الدفترية", 110, "N3", true);
            // Column reference kept so UpdateDisposedColumns can rename its header.
            _colLastPeriod = FormKit.AddColumn(_grid, FixedAssetService.ColLastDepreciationPeriod, "آخر إهلاك", 95);
            FormKit.AddRoleColumn(_grid, FixedAssetService.ColCategoryName, "فئة الأصل", DaqiqColumnRole.PrimaryText, 140);
            var leftCard = FormKit.Card(new Thickness(6), 12, _grid);
            leftCard.Margin = new Thickness(0, 0, 6, 0);
            Grid.SetColumn(leftCard, 0);
            center.Children.Add(leftCard);

            var rightPanel = new DockPanel();
            var previewLabel = new TextBlock { Text = "القيد المقترح", FontWeight = FontWeights.Bold, Foreground = FormKit.TextBrush(), Margin = new Thickness(4, 0, 4, 6), TextAlignment = TextAlignment.Left };
            DockPanel.SetDock(previewLabel, Dock.Top);
            rightPanel.Children.Add(previewLabel);
            _gridEntry = FormKit.MakeGrid();
            // Entry preview grid with account, debit and credit columns, filled by
            // PreviewDecision.
            FormKit.AddRoleColumn(_gridEntry, AssetDisposalService.ColGLRowTitle, "الحساب", DaqiqColumnRole.PrimaryText, 160);
            FormKit.AddColumn(_gridEntry, AssetDisposalService.ColGLRowDebit, "مدين", 95, "N3", true);
            FormKit.AddColumn(_gridEntry, AssetDisposalService.ColGLRowCredit, "دائن", 95, "N3", true);
            rightPanel.Children.Add(_gridEntry);
            var rightCard = FormKit.Card(new Thickness(8), 12, rightPanel);
            Grid.SetColumn(rightCard, 1);
            center.Children.Add(rightCard);
            Grid.SetRow(center, 3);
            root.Children.Add(center);

            Content = root;
            // Stats start as dashes until an asset is selected.
            ClearPreview();
        }

        /// <summary>
        /// Creates the reason-specific fields with neutral defaults. Which of them are visible is
        /// decided later by ApplyReasonDefaults and ApplyNewCardState.
        /// </summary>
        private void BuildExchangeFields(Grid form)
        {
            // تكاليف البيع (يظهر عند وجود مقابل)
            _fieldSellingCosts = FormKit.NumberField("تكاليف البيع", out _txtSellingCosts);
            // Selling costs default to zero and are disabled for merger and loss reasons.
            _txtSellingCosts.Text = "0";
            _txtSellingCosts.ToolTip = "تكاليف مرتبطة بالبيع (عمولة، نقل، تسجيل) تُخصم من ربح/خسارة البيع ولا تدخل في سجل البيع.";
            _txtSellingCosts.TextChanged += (s, e) => InvalidatePreview();
            AddCell(form, 1, 0, _fieldSellingCosts);

            // نسبة الحصة
            _fieldPortion = FormKit.NumberField("نسبة الحصة %", out _txtPortion);
            // 100 means the whole asset; ReadPortionPercent accepts values above 0 up to 100.
            _txtPortion.Text = "100";
            _txtPortion.ToolTip = "نسبة الحصة من كل قيمة الأصل (100 = بيع كامل).";
            _txtPortion.TextChanged += (s, e) => InvalidatePreview();
            AddCell(form, 1, 1, _fieldPortion);

            // حساب الشركة المستلمة — يظهر في الاندماج
            _fieldCharge = FormKit.FieldBase("حساب الشركة المستلمة");
            _pickCharge = new DaqiqAccountLookup(false, null);
            _pickCharge.SelectionChanged += () => InvalidatePreview();
            ((StackPanel)_fieldCharge).Children.Add(_pickCharge);
            AddCell(form, 1, 2, _fieldCharge);

            // قيمة الأصل المستلم المقدّرة
            _fieldExchangeValue = FormKit.NumberField("قيمة الأصل المستلم", out _txtExchangeValue);
            // Received-asset value defaults to zero and is reset to zero whenever the reason is
            // not an exchange.
            _txtExchangeValue.Text = "0";
            _txtExchangeValue.ToolTip = "القيمة التقديرية للأصل المستلم — تُستخدم إما لتسجيل الأصل الجديد أو لمطابقة قيمة الأصل المستبعد في الإندماج.";
            _txtExchangeValue.TextChanged += (s, e) => InvalidatePreview();
            AddCell(form, 1, 3, _fieldExchangeValue);

            // المبلغ المدفوع نقداً مع الصفقة (مبادلة فقط)
            _fieldExchangeCashPaid = FormKit.NumberField("مبلغ نقدي مدفوع", out _txtExchangeCashPaid);
            // Cash paid in an exchange. When it is above zero, a proceeds account is required
            // before posting.
            _txtExchangeCashPaid.Text = "0";
            _txtExchangeCashPaid.ToolTip = "مبلغ نقدي مدفوع مع الصفقة — يضاف إلى تكلفة الأصل الجديد ويُقيّد من حساب الأصل المستلم أو يؤخر الدفع.";
            _txtExchangeCashPaid.TextChanged += (s, e) => InvalidatePreview();
            AddCell(form, 1, 4, _fieldExchangeCashPaid);

            // حساب فئة الأصل المستلم
            _fieldExchangeAccount = FormKit.FieldBase("فئة الأصل المستلم");
            _pickExchangeAsset = new DaqiqAccountLookup(false, null);
            _pickExchangeAsset.SelectionChanged += () => InvalidatePreview();
            ((StackPanel)_fieldExchangeAccount).Children.Add(_pickExchangeAsset);
            AddCell(form, 2, 0, _fieldExchangeAccount);

            // مربع الاختيار + كود/اسم البطاقة الجديدة
            _fieldCreateCard = FormKit.FieldBase("بطاقة جديدة");
            _chkCreateCard = FormKit.Check("إنشاء بطاقة للأصل المستلم");
            // Toggling the checkbox shows or hides the new card code and name fields.
            _chkCreateCard.Checked += (s, e) => SafeAction(ApplyNewCardState, "WpfAssetDispose.CreateCard");
            _chkCreateCard.Unchecked += (s, e) => SafeAction(ApplyNewCardState, "WpfAssetDispose.CreateCard");
            ((StackPanel)_fieldCreateCard).Children.Add(_chkCreateCard);
            AddCell(form, 2, 1, _fieldCreateCard);

            _fieldNewCardCode = FormKit.Field("كود البطاقة", out _txtNewCardCode);
            _txtNewCardCode.TextChanged += (s, e) => InvalidatePreview();
            AddCell(form, 2, 2, _fieldNewCardCode);

            _fieldNewCardName = FormKit.Field("اسم البطاقة", out _txtNewCardName);
            _txtNewCardName.TextChanged += (s, e) => InvalidatePreview();
            AddCell(form, 2, 3, _fieldNewCardName);
        }

        /// <summary>
        /// Places an element in a form cell and overwrites its margin with a fixed 4-unit
        /// horizontal gap.
        /// </summary>
        private static void AddCell(Grid grid, int row, int col, FrameworkElement element)
        {
            element.Margin = new Thickness(4, 0, 4, 0);
            Grid.SetRow(element, row);
            Grid.SetColumn(element, col);
            grid.Children.Add(element);
        }

        /// <summary>
        /// Wraps every handler. An InvalidOperationException that DaqiqErrorHandling classifies as
        /// user-facing validation appears as a warning with its own message; any other exception is
        /// logged under actionName and shown as an error dialog.
        /// </summary>
        private void SafeAction(Action action, string actionName)
        {
            try
            {
                action();
            }
            catch (InvalidOperationException ex) when (DaqiqErrorHandling.IsUserFacingValidation(ex))
            {
                DaqiqDialogs.Warn(this, "بيع الأصل", ex.Message);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, actionName, nameof(AssetDisposalWpfSurface), null, "AssetDisposalAction");
                DaqiqDialogs.ErrorFromException(this, "بيع الأصل", DaqiqErrorHandling.ToUserFriendlyMessage(ex, "تعذّر تنفيذ العملية", DaqiqErrorCategory.Accounting), "تعذر تنفيذ العملية", ex);
            }
        }

        /// <summary>
        /// For each of the three pickers, the current selection is read, passed to the service when
        /// loading its source, rebound and reselected, so a reload keeps the user's choice. Only
        /// the proceeds picker gets a method-based suggestion when nothing is selected.
        /// </summary>
        private void LoadAccounts()
        {
            int selectedProceedsId = _pickProceeds.SelectedAccountId;
            _dtProceedsAccounts = _service.GetProceedsAccounts(selectedProceedsId);
            // The preferred prefix for proceeds starts as cash; ApplyProceedsPrefixByMethod
            // switches it to customers for credit.
            _pickProceeds.PreferPrefix = DaqiqAccountPrefixes.Cash;
            _pickProceeds.SetSource(_dtProceedsAccounts);
            if (selectedProceedsId > 0)
            {
                _pickProceeds.SetSelectedById(selectedProceedsId);
            }
            else
            {
                // With no prior selection, the proceeds account is suggested from the current
                // receipt method.
                ApplyProceedsPrefixByMethod();
            }

            // حسابات الشركة المستلمة (إندماج)
            int selectedChargeId = _pickCharge.SelectedAccountId;
            _dtChargeAccounts = _service.GetChargeAccounts(selectedChargeId);
            // Receiving-company accounts prefer the inventory assets prefix; no suggestion is made
            // here, only in ApplyChargePrefixByCategory.
            _pickCharge.PreferPrefix = DaqiqAccountPrefixes.InventoryAssets;
            _pickCharge.SetSource(_dtChargeAccounts);
            if (selectedChargeId > 0)
            {
                _pickCharge.SetSelectedById(selectedChargeId);
            }

            // حسابات فئة الأصل المستلم (مبادلة)
            int selectedExchangeId = _pickExchangeAsset.SelectedAccountId;
            _dtExchangeAccounts = _service.GetExchangeAssetAccounts(selectedExchangeId);
            // Received-asset accounts prefer the fixed asset prefix.
            _pickExchangeAsset.PreferPrefix = DaqiqAccountPrefixes.FixedAsset;
            _pickExchangeAsset.SetSource(_dtExchangeAccounts);
            if (selectedExchangeId > 0)
            {
                _pickExchangeAsset.SetSelectedById(selectedExchangeId);
            }
        }

        /// <summary>يقترح حساب الشركة المستلمة حسب سبب الإخراج.</summary>
        private void ApplyChargePrefixByCategory(string categoryName)
        {
            // An account the user already chose is kept and not overwritten.
            if (_pickCharge.SelectedAccountId > 0)
            {
                return;
            }

            // The reason text is passed as the category name. A result of zero or less leaves the
            // picker empty.
            int suggested = AssetDisposalService.SuggestChargeAccount(_dtChargeAccounts, categoryName);
            if (suggested > 0)
            {
                _pickCharge.SetSelectedById(suggested);
            }
        }

        /// <summary>
        /// Ordinal comparison of the selected text to the credit constant; no selection, or any
        /// other text, counts as cash.
        /// </summary>
        private bool IsCreditMethod => string.Equals(Convert.ToString(_cboMethod.SelectedItem), AssetDisposalService.ProceedsMethodCredit, StringComparison.Ordinal);

        /// <summary>يختار حساب المقابل تلقائياً حسب طريقة الاستلام.</summary>
        private void ApplyProceedsPrefixByMethod()
        {
            // Unlike the charge helper, this overwrites the current proceeds selection with the
            // suggestion for cash or credit.
            bool credit = IsCreditMethod;
            _pickProceeds.PreferPrefix = credit ? DaqiqAccountPrefixes.Customers : DaqiqAccountPrefixes.Cash;
            int suggested = AssetDisposalService.SuggestProceedsAccount(_dtProceedsAccounts, credit);
            _pickProceeds.SetSelectedById(suggested);
        }

        private void OnMethodChanged()
        {
            // Skips forced changes from ApplyReasonDefaults so they do not replace the proceeds
            // account.
            if (_suppressMethodEvents)
            {
                return;
            }

            ApplyProceedsPrefixByMethod();
            InvalidatePreview();
        }

        /// <summary>
        /// Loads the active asset list. In disposed mode it delegates to LoadDisposedList;
        /// otherwise it loads cards, adds display columns, sets each row's status and last period
        /// text, drops rows that already have a disposal entry, rebinds the grid, resets the
        /// preview, reapplies the search filter and applies any pending preselection.
        /// </summary>
        private void LoadAssets()
        {
            if (_showingDisposed)
            {
                LoadDisposedList();
                return;
            }

            DataTable source = _assets.GetCards(false, false);
            // The status and last period columns are display-only and are added when the service
            // result lacks them, so the grid columns always bind.
            if (!source.Columns.Contains(FixedAssetService.ColAssetStatus))
            {
                source.Columns.Add(FixedAssetService.ColAssetStatus, typeof(string));
            }
            if (!source.Columns.Contains(FixedAssetService.ColLastDepreciationPeriod))
            {
                source.Columns.Add(FixedAssetService.ColLastDepreciationPeriod, typeof(string));
            }

            var removeRows = new List<DataRow>();
            foreach (DataRow row in source.Rows)
            {
                // A card counts as pending only when the column holds 1; null and other values
                // mean it is not pending.
                bool cardPending = row[FixedAssetService.ColCardPending] != DBNull.Value && Convert.ToInt32(row[FixedAssetService.ColCardPending]) == 1;
                bool appearsDisposed = row[FixedAssetService.ColDisposalDate] != DBNull.Value;
                // Builds "order|year" with the year padded to six digits. For example, order 7 and
                // year value 12 give "7|000012". A null order shows a dash.
                row[FixedAssetService.ColLastDepreciationPeriod] = row[FixedAssetService.ColLastDepreciationPeriodOrder] == DBNull.Value
                    ? "—"
                    : string.Format(
                        "{0}|{1:000000}",
                        row[FixedAssetService.ColLastDepreciationPeriodOrder],
                        Convert.ToInt32(row[FixedAssetService.ColLastDepreciationYear]));
                // A row with a disposal date is removed if FindDisposalEntry finds an entry for
                // it; otherwise it stays visible with a disposed status.
                if (appearsDisposed)
                {
                    // أصل له قيد إخراج يُحذف من القائمة؛ وإلا يبقى ظاهراً بحالة «مستبعد».
                    var probe = new FixedAssetCard
                    {
                        AssetID = Convert.ToInt32(row[FixedAssetService.ColAssetID]),
                        Notes = Convert.ToString(row[FixedAssetService.ColNotes])
                    };
                    if (_assets.FindDisposalEntry(probe).HasValue)
                    {
                        removeRows.Add(row);
                    }
                    else
                    {
                        row[FixedAssetService.ColAssetStatus] = "مستبعد";
                    }
                }
                else
                {
                    // Rows without a disposal date show either the pending-card status or
                    // "Active".
                    row[FixedAssetService.ColAssetStatus] = cardPending ? "بطاقة قيد التسوية" : "Active";
                }
            }
            // Rows are removed after the loop, because removing from Rows while enumerating it
            // would throw.
            foreach (DataRow row in removeRows)
            {
                source.Rows.Remove(row);
            }
            _dtAssets = source;
            // Binds the DefaultView so ApplyAssetFilter's row filter and the preselect search
            // share the same view.
            _grid.ItemsSource = _dtAssets.DefaultView;
            // Hides Undo and restores the column header, then clears the preview, stats and filter
            // before selecting the pending asset.
            UpdateDisposedColumns(false);
            InvalidatePreview();
            ClearPreview();
            ApplyAssetFilter();
            ApplyPendingPreselect();
        }

        /// <summary>عرض الأصول المستبعدة في السنة النشطة مع معلومات الإخراج (للمراجعة).</summary>
        private void LoadDisposedList()
        {
            DataTable source = _service.GetDisposedCards();
            if (!source.Columns.Contains(FixedAssetService.ColAssetStatus))
            {
                source.Columns.Add(FixedAssetService.ColAssetStatus, typeof(string));
            }
            if (!source.Columns.Contains(FixedAssetService.ColLastDepreciationPeriod))
            {
                source.Columns.Add(FixedAssetService.ColLastDepreciationPeriod, typeof(string));
            }
            if (!source.Columns.Contains(FixedAssetService.ColAccumulatedDepreciation))
            {
                source.Columns.Add(FixedAssetService.ColAccumulatedDepreciation, typeof(decimal));
            }
            if (!source.Columns.Contains(FixedAssetService.ColNetBookValue))
            {
                source.Columns.Add(FixedAssetService.ColNetBookValue, typeof(decimal));
            }
            if (!source.Columns.Contains(FixedAssetService.ColAcquisitionDate))
            {
                source.Columns.Add(FixedAssetService.ColAcquisitionDate, typeof(DateTime));
            }
            foreach (DataRow row in source.Rows)
            {
                string reason = Convert.ToString(row[AssetDisposalService.ColDisposalReason]) ?? string.Empty;
                // Rows without a disposal method fall back to the legacy account-change constant.
                string method = FormKit.SafeStr(row, AssetDisposalService.ColDisposalMethod, AssetDisposalService.MethodLegacyAccountChange);
                // Status reads "method — reason". A row without a reason just shows disposed, and
                // ExecuteUndo refuses such rows.
                row[FixedAssetService.ColAssetStatus] = reason.Length == 0 ? "مستبعد" : method + " — " + reason;
                // The last-period column is reused to show the disposal date, matching the header
                // change in UpdateDisposedColumns.
                row[FixedAssetService.ColLastDepreciationPeriod] = row[FixedAssetService.ColDisposalDate] == DBNull.Value
                    ? "—"
                    : Convert.ToDateTime(row[FixedAssetService.ColDisposalDate]).ToString("dd/MM/yyyy");
            }
            _dtAssets = source;
            _grid.ItemsSource = _dtAssets.DefaultView;
            UpdateDisposedColumns(true);
            InvalidatePreview();
            ClearPreview();
            ApplyAssetFilter();
        }

        /// <summary>
        /// Switches the controls for the chosen mode. Undo is visible only in disposed mode and
        /// enabled only with edit rights. Entering disposed mode also disables Post and clears the
        /// entry preview.
        /// </summary>
        private void UpdateDisposedColumns(bool disposedMode)
        {
            // Returns early when BuildLayout has not created the buttons yet.
            if (_btnUndo == null)
            {
                return;
            }

            _btnUndo.Visibility = disposedMode ? Visibility.Visible : Visibility.Collapsed;
            _btnUndo.IsEnabled = disposedMode && _canEdit;
            if (_colLastPeriod != null)
            {
                _colLastPeriod.Header = disposedMode ? "تاريخ الإخراج" : "آخر إهلاك";
            }
            if (disposedMode)
            {
                _btnPost.IsEnabled = false;
                _gridEntry.ItemsSource = null;
            }
        }

        /// <summary>
        /// Filters the bound view by asset name or code. The trimmed keyword is escaped with
        /// EscapeLike and matched as a substring on both columns converted to strings; an empty
        /// keyword clears the filter.
        /// </summary>
        private void ApplyAssetFilter()
        {
            if (_dtAssets == null)
            {
                return;
            }

            string keyword = FormKit.EscapeLike((_txtSearch.Text ?? string.Empty).Trim());
            FormKit.SafeRowFilter(_dtAssets, keyword.Length == 0
                ? string.Empty
                : "CONVERT(" + FixedAssetService.ColAssetName + ",'System.String') LIKE '%" + keyword + "%'" +
                  " OR CONVERT(" + FixedAssetService.ColAssetCode + ",'System.String') LIKE '%" + keyword + "%'");
        }

        /// <summary>
        /// Resets only the four stat cards and the result colour; the cached preview and the
        /// message lines are left as they are.
        /// </summary>
        private void ClearPreview()
        {
            _statCost.Text = "—"; _statAccum.Text = "—"; _statNbv.Text = "—"; _statResult.Text = "—";
            _statResult.Foreground = FormKit.TextBrush();
        }

        /// <summary>
        /// Drops the cached preview and disables Post. Every input handler calls this, so posting
        /// always needs a new preview after any edit.
        /// </summary>
        private void InvalidatePreview()
        {
            _preview = null;
            // Guard for calls made before BuildLayout has created the Post button.
            if (_btnPost != null)
            {
                _btnPost.IsEnabled = false;
            }
        }

        /// <summary>
        /// Clears the previous preview and notes, then shows the selected row's cost. Disposed rows
        /// show their reason and disposal date with dashes for depreciation. Active rows show
        /// accumulated depreciation and net book value as of the last depreciation run, because the
        /// figures at the disposal date come only from the preview.
        /// </summary>
        private void OnAssetSelected()
        {
            InvalidatePreview();
            _gridEntry.ItemsSource = null;
            ClearPreviewNotes();
            DataRowView row = _grid.SelectedItem as DataRowView;
            if (row == null)
            {
                return;
            }

            _statCost.Text = FormKit.SafeDec(row, FixedAssetService.ColAcquisitionCost, 0M).ToString("N3");
            _statResult.Text = "—";
            _statResult.Foreground = FormKit.TextBrush();
            if (_showingDisposed)
            {
                string reason = FormKit.SafeStr(row, AssetDisposalService.ColDisposalReason, string.Empty);
                DateTime? disposedOn = FormKit.SafeDate(row, FixedAssetService.ColDisposalDate);
                _statAccum.Text = "—";
                _statNbv.Text = "—";
                _previewText.Text = reason.Length == 0
                    ? "أصل مستبعد دون سبب مسجّل."
                    : "أصل مستبعد (السبب: " + reason + ")"
                      + (disposedOn.HasValue ? " بتاريخ " + disposedOn.Value.ToString("dd/MM/yyyy") : string.Empty)
                      + ". للتراجع اضغط «تراجع عن الإخراج».";
                return;
            }

            _statAccum.Text = FormKit.SafeDec(row, FixedAssetService.ColAccumulatedDepreciation, 0M).ToString("N3") + " (حتى آخر إهلاك)";
            _statNbv.Text = FormKit.SafeDec(row, FixedAssetService.ColNetBookValue, 0M).ToString("N3") + " (قبل المعاينة)";
            _previewText.Text = "اضغط «معاينة» لحساب القيد المقترح والقيمة الدفترية في تاريخ البيع.";
        }

        /// <summary>يعرض الحقول المناسبة لسبب الإخراج ويضبط قيمها الافتراضية (يمكن تعديلها يدوياً).</summary>
        private void ApplyReasonDefaults()
        {
            // Returns until BuildExchangeFields has created the reason-specific fields.
            if (_txtSellingCosts == null)
            {
                return;
            }

            string reason = Convert.ToString(_cboReason.SelectedItem ?? string.Empty);
            // Classifies the reason: exchange alone; merger covers two reason constants; merger or
            // loss means no consideration at all.
            bool isExchange = reason == AssetDisposalService.ReasonExchange;
            bool isMerger   = reason == AssetDisposalService.ReasonMunhaDefined || reason == AssetDisposalService.ReasonMerger;
            bool isSettleDamageLoss = isMerger || reason == AssetDisposalService.ReasonLoss;

            // 1. الاندماج والفقد: لا مقابل ولا تكاليف بيع ولا حساب مقابل
            if (isSettleDamageLoss)
            {
                // Merger and loss carry no proceeds, selling costs, method or proceeds account, so
                // these are zeroed, cleared and locked.
                _txtProceeds.Text = "0";
                _txtProceeds.IsEnabled = false;
                _txtSellingCosts.Text = "0";
                _txtSellingCosts.IsEnabled = false;
                _cboMethod.IsEnabled = false;
                _pickProceeds.Clear();
                _pickProceeds.IsEnabled = false;
            }
            else
            {
                _txtProceeds.IsEnabled = true;
                _txtSellingCosts.IsEnabled = true;
                // The method combo stays locked for exchanges, which are forced to cash below.
                _cboMethod.IsEnabled = !isExchange;
                _pickProceeds.IsEnabled = true;
                // A proceeds account is suggested only when none is chosen, so a manual choice
                // survives a reason change.
                if (_pickProceeds.SelectedAccountId <= 0)
                {
                    ApplyProceedsPrefixByMethod();
                }
            }

            // 2. المبادلة لا تُجرى بالأجل: تُعاد طريقة الاستلام إلى النقد
            if (isExchange)
            {
                // Forces the cash method for exchanges. The suppress flag stops OnMethodChanged
                // from replacing the proceeds account, and finally resets the flag even if the
                // setter throws.
                if (IsCreditMethod)
                {
                    _suppressMethodEvents = true;
                    try
                    {
                        _cboMethod.SelectedItem = AssetDisposalService.ProceedsMethodCash;
                    }
                    finally
                    {
                        _suppressMethodEvents = false;
                    }
                }
            }
            else
            {
                // For any reason other than exchange, the exchange inputs are reset so hidden
                // values do not reach BuildRequest.
                _txtExchangeValue.Text = "0";
                _txtExchangeCashPaid.Text = "0";
                _chkCreateCard.IsChecked = false;
                _pickExchangeAsset.Clear();
            }

            // 3. حساب الشركة المستلمة للاندماج فقط
            if (isMerger)
            {
                // Only mergers use the receiving-company account; a suggestion is applied only if
                // none is chosen, and every other reason clears it.
                ApplyChargePrefixByCategory(reason);
            }
            else
            {
                _pickCharge.Clear();
            }

            // 4. إظهار الحقول المناسبة وإخفاء البقية
            ShowField(_fieldSellingCosts, !isSettleDamageLoss);
            ShowField(_fieldCharge, isMerger);
            ShowField(_fieldExchangeValue, isExchange);
            ShowField(_fieldExchangeCashPaid, isExchange);
            ShowField(_fieldExchangeAccount, isExchange);
            ShowField(_fieldCreateCard, isExchange);
            // Hides the new card code and name again if the reason is no longer an exchange.
            ApplyNewCardState();

            InvalidatePreview();
        }

        /// <summary>إظهار حقلي كود واسم البطاقة الجديدة فقط عند مبادلة مع تفعيل الخيار.</summary>
        private void ApplyNewCardState()
        {
            // The card code and name fields show only when the checkbox is checked and the reason
            // is an exchange.
            bool show = (_chkCreateCard.IsChecked.GetValueOrDefault())
                && Convert.ToString(_cboReason.SelectedItem ?? string.Empty) == AssetDisposalService.ReasonExchange;
            ShowField(_fieldNewCardCode, show);
            ShowField(_fieldNewCardName, show);
            InvalidatePreview();
        }

        /// <summary>
        /// Tolerates null so it can be called before every field exists.
        /// </summary>
        private static void ShowField(FrameworkElement field, bool visible)
        {
            if (field != null)
            {
                field.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Builds a request from the selected row and all form fields, including hidden ones, which
        /// ApplyReasonDefaults keeps at reset values. It throws InvalidOperationException when no
        /// row is selected, when in disposed mode, or when a numeric field is invalid; SafeAction
        /// turns validation messages into warnings.
        /// </summary>
        private AssetDisposalRequest BuildRequest()
        {
            DataRowView row = _grid.SelectedItem as DataRowView;
            if (row == null)
            {
                throw new InvalidOperationException("اختر صفاً في شبكة الأصول الثابتة أولاً قبل المعاينة أو الترحيل (لا يُشتق الأصل من نص قائمة المقابل).");
            }

            if (_showingDisposed)
            {
                throw new InvalidOperationException("إلغاء القيود على أصل مستبعد غير مدعوم من هذه الشاشة حالياً.");
            }

            var req = new AssetDisposalRequest
            {
                AssetID = FormKit.SafeInt(row, FixedAssetService.ColAssetID, 0),
                DisposalDate = _dtpDisposal.SelectedDate ?? DaqiqFiscalYearContext.GetDefaultDocumentDate().Date,
                Reason = Convert.ToString(_cboReason.SelectedItem ?? AssetDisposalService.ReasonDestruction)
            };

            // Amounts are validated in field order; the first invalid one throws and stops the
            // request.
            req.Proceeds = ReadNonNegative(_txtProceeds, "سعر البيع");
            req.ProceedsAccountID = _pickProceeds.SelectedAccountId;
            req.SellingCosts = ReadNonNegative(_txtSellingCosts, "تكاليف البيع");
            req.PortionPercent = ReadPortionPercent();

            req.ExchangeAssetValue = ReadNonNegative(_txtExchangeValue, "قيمة الأصل المستلم");
            req.ExchangeAssetAccountID = _pickExchangeAsset.SelectedAccountId;
            req.ExchangeCashPaid = ReadNonNegative(_txtExchangeCashPaid, "مبلغ نقدي مدفوع");
            req.CreateExchangeCard = _chkCreateCard.IsChecked.GetValueOrDefault();
            req.ExchangeCardCode = (_txtNewCardCode.Text ?? string.Empty).Trim();
            req.ExchangeCardName = (_txtNewCardName.Text ?? string.Empty).Trim();
            req.ChargeAccountID = _pickCharge.SelectedAccountId;

            req.Notes = (_txtNotes.Text ?? string.Empty).Trim();
            return req;
        }

        /// <summary>قراءة مبلغ غير سالب من حقل النص مع رسالة تنبيه واضحة عند الخطأ.</summary>
        private static decimal ReadNonNegative(TextBox box, string label)
        {
            // A blank field means zero. Text that does not parse, or is negative, throws with the
            // field label: "-5" throws, while "" gives 0.
            string raw = (box.Text ?? "0").Trim();
            if (raw.Length == 0)
            {
                return 0M;
            }

            if (!FormKit.TryParseUserDecimal(raw, out var value) || value < 0M)
            {
                throw new InvalidOperationException(label + " يجب أن يكون مبلغاً غير سالب. أدخل رقماً صحيحاً أو اتركه فارغاً للقيمة صفر.");
            }

            return value;
        }

        /// <summary>نسبة الحصة: 0 &lt; نسبة ≤ 100 (الحقل الفارغ يعني 100 للبيع الكامل).</summary>
        private decimal ReadPortionPercent()
        {
            // A blank field means 100, the full asset. Accepted values are above 0 up to 100: "0"
            // and "120" throw, and "25" gives a 25 percent partial disposal.
            string raw = (_txtPortion.Text ?? "50").Trim();
            if (raw.Length == 0)
            {
                return 100M;
            }

            if (!FormKit.TryParseUserDecimal(raw, out var value) || value <= 0M || value > 100M)
            {
                throw new InvalidOperationException("نسبة الحصة يجب أن تكون أكبر من صفر ولا تزيد عن 100.");
            }

            return value;
        }

        private void PreviewDecision()
        {
            // Builds the request, gets a preview from the service and shows its notes before
            // checking whether it can be posted, so warnings are visible even when posting is
            // blocked.
            AssetDisposalRequest request = BuildRequest();
            _preview = _service.BuildPreview(request);
            ShowPreview(_preview);
            // A blocked preview keeps Post disabled, clears the entry grid and shows the service's
            // block reason. _preview stays set, but ExecutePosting rejects it because CanPost is
            // false.
            if (!_preview.CanPost)
            {
                _btnPost.IsEnabled = false;
                _gridEntry.ItemsSource = null;
                _previewText.Text = "تعذّر الترحيل: " + _preview.BlockReason;
                _statResult.Text = "غير متاح";
                _statResult.Foreground = FormKit.DangerBrush();
                return;
            }

            _statCost.Text = _preview.Cost.ToString("N3");
            // Any catch-up depreciation included by the preview is appended to the accumulated
            // figure.
            _statAccum.Text = _preview.TotalAccumDep.ToString("N3") + (_preview.CatchUpDepreciation > 0M ? " (ترحيل +" + _preview.CatchUpDepreciation.ToString("N3") + ")" : string.Empty);
            _statNbv.Text = _preview.NetBookValue.ToString("N3");
            // The sign picks the gain or loss label and the absolute value is shown; a GainLoss of
            // -150 displays as a loss of 150.000.
            _statResult.Text = (_preview.GainLoss >= 0M ? "ربح: " : "خسارة: ") + Math.Abs(_preview.GainLoss).ToString("N3");
            _statResult.Foreground = _preview.GainLoss >= 0M ? FormKit.SuccessBrush() : FormKit.DangerBrush();

            // Each entry line shows as "account — note" with its debit and credit, followed by a
            // totals row from the preview's debit and credit totals.
            var dtEntry = new DataTable();
            dtEntry.Columns.Add("الحساب");
            dtEntry.Columns.Add("مدين", typeof(decimal));
            dtEntry.Columns.Add("دائن", typeof(decimal));
            foreach (AssetDisposalEntryLine line in _preview.EntryLines)
            {
                dtEntry.Rows.Add(line.Account + " — " + line.Note, line.Debit, line.Credit);
            }
            dtEntry.Rows.Add("الإجمالي", _preview.EntryDebitTotal, _preview.EntryCreditTotal);
            _gridEntry.ItemsSource = dtEntry.DefaultView;

            // An account is missing when cash is involved (net proceeds or cash paid above zero)
            // but no proceeds account is set. For example, net proceeds 0, cash paid 200 and
            // account 0 keep Post disabled.
            bool missingAccount = (_preview.NetProceeds > 0M || _preview.ExchangeCashPaid > 0M) && _preview.ProceedsAccountID <= 0;
            _previewText.Text = "السبب: " + _preview.Reason
                + (_preview.IsPartial ? "\nحصة " + _preview.PortionPercent.ToString("0.##") + "٪ من الأصل" : string.Empty)
                + "\nالأصل: " + _preview.AssetName + " — كود " + _preview.AssetCode
                + "\nتاريخ المعاينة: " + request.DisposalDate.ToString("dd/MM/yyyy") + " — السنة المالية: " + _preview.FiscalYearName
                + "\nفئة الأصل: " + _preview.CategoryCaption
                + "\nالقيمة الدفترية المحسوبة: " + _preview.NetBookValue.ToString("N3")
                + (_preview.UsesChargeAccount
                    ? "\nالشركة المستلمة: " + _preview.ChargeAccountCaption + " — دمج اقتصادي بدون بيع (لا دخل تجارياً)"
                    : "\nالمقابل: " + _preview.Consideration.ToString("N3")
                      + (_preview.SellingCosts > 0M ? " (تكاليف البيع: " + _preview.SellingCosts.ToString("N3") + ")" : string.Empty)
                      + (_preview.ProceedsAccountID > 0 ? " | الحساب: " + _preview.ProceedsAccountCaption : string.Empty)
                      + "\n" + (_preview.GainLoss >= 0M ? "ربح: " : "خسارة: ") + Math.Abs(_preview.GainLoss).ToString("N3"))
                + "\n"
                + (missingAccount
                    ? "\nالقيد المقترح: حدّد الحساب المحاسبي لأخذ المبلغ النقدي حتى يعرض القيد."
                    : "\nالقيد المقترح: مدين " + _preview.EntryDebitTotal.ToString("N3") + " = دائن " + _preview.EntryCreditTotal.ToString("N3") + "\n");
            // Post is enabled only with edit rights and a proceeds account whenever cash is
            // involved.
            _btnPost.IsEnabled = _canEdit && !missingAccount;
            if (!_canEdit)
            {
                _previewText.Text += "\n(لا يملك المستخدم صلاحية الترحيل.)";
            }
        }

        private void ShowPreview(AssetDisposalPreview preview)
        {
            var notesCard = _notesText.Tag as Border;
            // A null preview, or one with no infos and no warnings, hides the notes card.
            if (preview == null || (preview.Infos.Count == 0 && preview.Warnings.Count == 0))
            {
                ClearPreviewNotes();
                return;
            }
            // Warnings are listed first, each marked with a warning sign, then infos marked with
            // bullets; any warning turns the text red.
            var messages = preview.Warnings.Select(m => "⚠ " + m).Concat(preview.Infos.Select(m => "• " + m));
            _notesText.Text = string.Join(Environment.NewLine, messages);
            _notesText.Foreground = preview.Warnings.Count > 0 ? FormKit.DangerBrush() : FormKit.TextBrush();
            _notesText.Visibility = Visibility.Visible;
            if (notesCard != null)
            {
                notesCard.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Empties and collapses both the notes text and its card.
        /// </summary>
        private void ClearPreviewNotes()
        {
            _notesText.Text = string.Empty;
            _notesText.Visibility = Visibility.Collapsed;
            var notesCard = _notesText.Tag as Border;
            if (notesCard != null)
            {
                notesCard.Visibility = Visibility.Collapsed;
            }
        }

        private void ExecutePosting()
        {
            // Posting stops here without edit rights, even if the button was somehow enabled.
            if (!_canEdit)
            {
                DaqiqDialogs.Warn(this, "صلاحية التعديل", "لا يملك المستخدم الحالي صلاحية تعديل القيود.");
                return;
            }

            // The request is rebuilt from the current form, so values changed since the preview
            // are caught below.
            AssetDisposalRequest request = BuildRequest();
            // أمان إضافي: لا يُرحَّل إخراج إن لم تكن آخر معاينة مطابقة للطلب (مثلاً تم تغيير الإعدادات بين المعاينة والترحيل)
            if (_preview == null || !_preview.CanPost || !PreviewMatchesRequest(request))
            {
                DaqiqDialogs.Warn(this, "بيع الأصل", "اضغط معاينة والتحقق من الرسائل التحذيرية أو تغيّرت إعدادات العملية بعد المعاينة.");
                return;
            }

            // Repeats the preview's missing-account rule against the request's own proceeds
            // account.
            bool hasCash = _preview.NetProceeds > 0M || _preview.ExchangeCashPaid > 0M;
            if (hasCash && request.ProceedsAccountID <= 0)
            {
                DaqiqDialogs.Warn(this, "بيع الأصل", "حدّد حساب المقابل النقدي حتى يقيّد المبلغ المستحق في موضعه المحاسبي قبل الترحيل.");
                return;
            }

            // Warnings from the preview are added to the confirmation text so the user sees them
            // before posting.
            string warningSuffix = _preview.Warnings.Count == 0
                ? string.Empty
                : "\nتنبيهات: " + string.Join("\n", _preview.Warnings) + "\n";
            // The confirmation lists the portion, cost and depreciation shares, book value,
            // consideration or receiving company, any catch-up depreciation and any new card code.
            // A false answer ends without posting.
            if (!_confirm.Invoke(
                    "ترحيل بيع الأصل",
                    (_preview.IsPartial
                        ? "حصة " + _preview.PortionPercent.ToString("0.##") + "٪ من الأصل: "
                        : "أصل: ") + _preview.AssetName + " — كود " + _preview.AssetCode + "\nتاريخ المعاينة: " + request.DisposalDate.ToString("dd/MM/yyyy")
                    + "\n\nحصة الأصل المباعة: " + _preview.CostPortion.ToString("N3")
                    + "\nحصة مجمع الإهلاك: " + _preview.AccumPortion.ToString("N3")
                    + "\nالقيمة الدفترية للحصة: " + _preview.NetBookValue.ToString("N3") + "\n"
                    + (_preview.UsesChargeAccount
                        ? "\nالشركة المستلمة: " + _preview.ChargeAccountCaption + " (دمج شركات بدون بيع)"
                        : "\nالمقابل: " + _preview.Consideration.ToString("N3")
                          + "\n" + (_preview.GainLoss >= 0M ? "ربح: " : "خسارة: ") + Math.Abs(_preview.GainLoss).ToString("N3") + "\n")
                    + (_preview.CatchUpDepreciation > 0M ? "\nإضافة ترحيل مالي غير ظاهر سابقاً: " + _preview.CatchUpDepreciation.ToString("N3") + " لـ " + _preview.CatchUpMonths.Count + " شهر\nسيتم عرض هذه القيمة في تقرير الإهلاك لتفسير الفرق بين القيمة الدفترية التشغيلية والقيمة المالية المستبعدة." : string.Empty)
                    + (request.CreateExchangeCard ? "\nبطاقة الأصل المستلم: " + request.ExchangeCardCode + "\n" : string.Empty)
                    + warningSuffix
                    + (_preview.IsPartial
                        ? "\nسيُخفض الأصل بهذه النسبة وتستمر الإهلاكات الدورية على الجزء المتبقي."
                        : "\nسيُستبعد الأصل من الحساب (الإخراج النهائي).")))
            {
                return;
            }

            // The service performs the posting. Its message is shown as info on success and as a
            // warning otherwise.
            AssetDisposalPostResult result = _service.PostDisposal(request, _userId);
            if (result.Success)
            {
                DaqiqDialogs.Info(this, "بيع الأصل", result.Message);
            }
            else
            {
                DaqiqDialogs.Warn(this, "بيع الأصل", result.Message);
            }

            // The returned entry id and code are stored even when posting failed; Open Entry
            // appears only for an id above zero.
            _lastPostedRegHeadId = result.RegHeadID;
            _lastPostedRegHeadCode = result.RegHeadCode ?? string.Empty;
            _btnOpenEntry.Visibility = result.RegHeadID > 0 ? Visibility.Visible : Visibility.Collapsed;
            _btnOpenEntry.Content = "فتح القيد " + _lastPostedRegHeadCode;

            // LoadAssets clears the cached preview and stats, and the message line is then
            // replaced with the posting result.
            LoadAssets();
            _gridEntry.ItemsSource = null;
            ClearPreviewNotes();
            _previewText.Text = "تم الترحيل. رقم القيد: " + _lastPostedRegHeadCode + ". القائمة حُدّثت — الأصل المستبعد لا يظهر ضمن الأصول النشطة وقد يتأثر رقم تدوير الأرصدة للعنصر وفق منطق النظام.";
        }

        /// <summary>هل طلب الترحيل يطابق المعاينة المحسوبة (الأصل والتاريخ والمقابل وحسابه)؟</summary>
        private bool PreviewMatchesRequest(AssetDisposalRequest request)
        {
            // Compares the preview with the current request. Amounts from the request are clamped
            // at zero and rounded to three places first, the date is compared by its date part,
            // the reason is trimmed and compared ordinally, and the proceeds account counts only
            // when the preview involves cash.
            return _preview.AssetID == request.AssetID
                   && _preview.DisposalDate == request.DisposalDate.Date
                   && string.Equals(_preview.Reason, (request.Reason ?? string.Empty).Trim(), StringComparison.Ordinal)
                   && _preview.Proceeds == NormalizeMoney(request.Proceeds)
                   && _preview.SellingCosts == NormalizeMoney(request.SellingCosts)
                   && _preview.PortionPercent == request.PortionPercent
                   && _preview.ExchangeAssetValue == NormalizeMoney(request.ExchangeAssetValue)
                   && _preview.ExchangeCashPaid == NormalizeMoney(request.ExchangeCashPaid)
                   && _preview.ExchangeAssetAccountID == request.ExchangeAssetAccountID
                   && _preview.ChargeAccountID == request.ChargeAccountID
                   && ((_preview.NetProceeds <= 0M && _preview.ExchangeCashPaid <= 0M) || _preview.ProceedsAccountID == request.ProceedsAccountID);
        }

        private static decimal NormalizeMoney(decimal m)
        {
            // Clamps to zero and rounds to three decimals away from zero: -4 gives 0, and 2.3455
            // gives 2.346.
            return Math.Round(Math.Max(0M, m), 3, MidpointRounding.AwayFromZero);
        }

        private void ToggleShowDisposed()
        {
            // Reads the checkbox, reloads the matching list and then sets the guidance text for
            // that mode.
            _showingDisposed = _chkShowDisposed.IsChecked.GetValueOrDefault();
            LoadAssets();
            _previewText.Text = _showingDisposed
                ? "عرض الأصول المستبعدة: يُحتسب القيد وحساب الأصل قائماً عبر جدول الإخراج. للتراجع اضغط «تراجع عن الإخراج»."
                : "اختر الأصل والسبب، راجع المعاينة ثم رحّل العملية.";
        }

        private void ExecuteUndo()
        {
            // Undo requires edit rights, disposed mode, a selected row and a recorded disposal
            // reason. It asks for a reversal reason (blank cancels) and a confirmation, then calls
            // ReverseDisposal.
            if (!_canEdit)
            {
                DaqiqDialogs.Warn(this, "صلاحية التعديل", "لا يملك المستخدم الحالي صلاحية تعديل القيود.");
                return;
            }

            DataRowView row = _grid.SelectedItem as DataRowView;
            if (row == null || !_showingDisposed)
            {
                DaqiqDialogs.Warn(this, "بيع الأصل", "اختر صفاً من الأصول المستبعدة قبل التراجع.");
                return;
            }

            int assetId = FormKit.SafeInt(row, FixedAssetService.ColAssetID, 0);
            string assetCode = FormKit.SafeStr(row, FixedAssetService.ColAssetCode, string.Empty);
            string assetName = FormKit.SafeStr(row, FixedAssetService.ColAssetName, string.Empty);
            string reason = FormKit.SafeStr(row, AssetDisposalService.ColDisposalReason, string.Empty);
            // A row without a disposal reason is treated as not disposed and refused.
            if (string.IsNullOrWhiteSpace(reason))
            {
                DaqiqDialogs.Warn(this, "بيع الأصل", "الأصل " + assetCode + " غير مستبعد حالياً." + Environment.NewLine + "ألغِ أي تسوية سابقة من شاشة التسويات إن لزم.");
                return;
            }

            string reversalReason = FormKit.PromptText("تراجع عن الإخراج", "اكتب سبباً مختصراً للتراجع (للتدقيق الداخلي):");
            if (string.IsNullOrWhiteSpace(reversalReason))
            {
                return;
            }

            string method = FormKit.SafeStr(row, AssetDisposalService.ColDisposalMethod, AssetDisposalService.MethodLegacyAccountChange);
            // One of two warning texts is chosen depending on whether the method text contains a
            // fixed marker substring.
            string warning = method.Contains("يدوي")
                ? "سيُرحَّل قيد عكسي بمبالغ الإخراج الأصلية."
                : "سيُحتسب القيد العكسي من بيانات الإخراج في قاعدة البيانات حسب نظام الاستبعاد.";
            if (!_confirm.Invoke(
                    "تراجع عن الإخراج",
                    "سيتم التراجع عن الإخراج — سبب الإخراج السابق: " + reason +
                    " | الطريقة المستخدمة: " + method +
                    "\nالأصل: " + assetName + " — كود " + assetCode +
                    "\n" + warning +
                    "\n\nالبطاقة ستعود إلى «قائمة الأصول النشطة» ولن يُعكس قيد التسوية تلقائياً."))
            {
                return;
            }

            // The trimmed reversal reason is sent with the asset and user ids; the service message
            // is shown either way.
            AssetDisposalUndoResult result = _service.ReverseDisposal(assetId, _userId, reversalReason.Trim());
            if (result.Success)
            {
                DaqiqDialogs.Info(this, "بيع الأصل", result.Message);
            }
            else
            {
                DaqiqDialogs.Warn(this, "بيع الأصل", result.Message);
            }

            // On failure the stored entry, Open Entry button and list are left unchanged.
            if (!result.Success)
            {
                return;
            }

            // On success, the reversal entry replaces the last posted entry, so Open Entry now
            // opens the reversal.
            _lastPostedRegHeadId = result.ReversalRegHeadID;
            _lastPostedRegHeadCode = result.ReversalRegHeadCode ?? string.Empty;
            _btnOpenEntry.Visibility = result.ReversalRegHeadID > 0 ? Visibility.Visible : Visibility.Collapsed;
            _btnOpenEntry.Content = "فتح القيد " + _lastPostedRegHeadCode;

            // The disposed list is reloaded and the message line reports the reversal entry code.
            LoadAssets();
            _gridEntry.ItemsSource = null;
            ClearPreviewNotes();
            _previewText.Text = "تم التراجع. قيد العكس: " + _lastPostedRegHeadCode + ". الأصل عاد ضمن الأصول النشطة ويمكن إعادة إخراجه لاحقاً بعملية جديدة.";
        }

        private void OpenLastPostedEntry()
        {
            // Does nothing until a post or undo has stored an entry id.
            if (_lastPostedRegHeadId <= 0)
            {
                return;
            }

            // Requires a permission record for the registration review screen with view rights,
            // plus navigation allowed either directly or through a supervisor; otherwise the entry
            // code is shown in a warning instead.
            PermissionRecord regPermission = PermissionService.For(DaqiqWpfClosedForms.RegistrationReviewFormName);
            if (regPermission == null || !regPermission.CanView ||
                !PermissionUI.HasDirectOrSupervisor(regPermission, p => p.CanNavigate, p => p.RequireSupervisorNavigate))
            {
                DaqiqDialogs.Warn(this, "بيع الأصل", "لا تملك صلاحية فتح شاشة القيود. رقم القيد: " + _lastPostedRegHeadCode);
                return;
            }

            // The navigation service receives a WinForms owner form, which may be null if none is
            // found.
            var navService = new RegReviewNavigationService(GetOwnerAssuranceForm());
            navService.OpenReg(_lastPostedRegHeadId);
        }

        private static System.Windows.Forms.Form GetOwnerAssuranceForm()
        {
            // Scans open WinForms forms and skips null or disposed ones. It prefers the first form
            // named after this class and falls back to the first MDI container; with neither, it
            // returns null.
            System.Windows.Forms.Form prefer = null;
            System.Windows.Forms.Form mdi = null;
            foreach (System.Windows.Forms.Form frm in System.Windows.Forms.Application.OpenForms)
            {
                if (frm == null || frm.IsDisposed)
                {
                    continue;
                }
                if (prefer == null && string.Equals(frm.Name, nameof(AssetDisposalWpfSurface), StringComparison.Ordinal))
                {
                    prefer = frm;
                }
                if (mdi == null && frm.IsMdiContainer)
                {
                    mdi = frm;
                }
            }
            return prefer ?? mdi;
        }
    }
}
