/*
 * Builds and runs a two-tab WPF screen, hosted from a Windows Forms owner, for keeping contract
 * templates and contract clauses in a ContractTemplateStore. Each tab has a filtered grid of
 * read-only row wrappers on the left and an editor card on the right. Selecting a grid row loads
 * that entity into the editor, and the Save, Toggle, Copy and Delete actions call the store,
 * reload both lists and reselect the affected row. Template editing also converts a JSON defaults
 * object and a JSON field schema to and from two editable in-memory grids (milestones and activity
 * fields), validating both before they are serialized back. The host must call InitializeSurface
 * after construction: the constructor only builds controls, while permissions and data are applied
 * there.
 */
using RalveDor.AppClasses.Contracts;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using RalveDor.Permission;
using Localization2;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SwPanel = System.Windows.Controls.Panel;
using WinFormsButton = System.Windows.Forms.Button;
using WinFormsPanel = System.Windows.Forms.Panel;

namespace RalveDor.AppForms.Contracts
{
    /// <summary>إدارة قوالب العقود وبنود العقود داخل صفحة العقود الموحدة.</summary>
    public class ContractTemplatesWpfSurface : Grid
    {
        /// <summary>
        /// Inline notification strip placed in the top layout row; every validation error, store
        /// result message and warning on this surface is reported through it.
        /// </summary>
        private readonly FormKit.Toast _toast = new FormKit.Toast();
        private readonly System.Windows.Forms.Form _owner;

        /// <summary>
        /// Created lazily on the first Reload and reused for every save, toggle, copy and delete
        /// call afterwards.
        /// </summary>
        private ContractTemplateStore _store;
        /// <summary>
        /// Numbering settings are read once, on the first number preview, and cached for every
        /// later preview.
        /// </summary>
        private ContractNumberingService.NumberingSettings _numbering;
        /// <summary>
        /// Backing field for the PR property, which fetches the permission record on first use and
        /// caches it here.
        /// </summary>
        private PermissionRecord _pr;

        private TextBox _txtSearch;
        private ComboBox _cboKind;
        private ComboBox _cboActivity;
        private ComboBox _cboState;
        private DataGrid _gridTemplates;
        private TextBlock _lblTemplateEditing;
        private TextBlock _lblTemplateHint;
        private TextBlock _lblNumberPreview;
        private TextBox _txtName;
        private TextBox _txtNumberAct;
        private TextBox _txtSort;
        private ComboBox _cboDocKind;
        private ComboBox _cboTemplateActivity;
        private ComboBox _cboDirection;
        private Button _btnTplSave;
        private Button _btnTplNew;
        private Button _btnTplBody;
        private Button _btnTplToggle;
        private Button _btnTplCopy;
        private Button _btnTplDelete;
        private StackPanel _pnlContractOnly;
        private ComboBox _cboDefRecognition;
        private ComboBox _cboDefPricing;
        private ComboBox _cboDefWarrantyStart;
        private TextBox _txtDefAdvance;
        private TextBox _txtDefAdvanceRecovery;
        private TextBox _txtDefRetention;
        private TextBox _txtDefWarrantyMonths;
        private TextBox _txtDefPenaltyPerDay;
        private TextBox _txtDefPenaltyCap;
        private DataGrid _gridMilestones;
        private TextBlock _lblMilestonesTotal;
        /// <summary>
        /// JSON text last parsed into the defaults editor, passed as the base to ToJson whenever
        /// defaults are serialized; it is null when parsing produced a warning.
        /// </summary>
        private string _defaultsBase;
        private DataGrid _gridFields;
        private Expander _advanced;
        private TextBox _txtRawDefaults;
        private TextBox _txtRawFields;
        private TextBlock _lblInternalCode;
        private TextBox _txtClauseSearch;
        private ComboBox _cboClauseCategory;
        private DataGrid _gridClauses;
        private TextBlock _lblClauseEditing;
        private TextBox _txtClauseTitle;
        private TextBox _txtClauseSort;
        private TextBox _txtClauseBody;
        private ComboBox _cboClauseCat;
        private ComboBox _cboClauseActivity;
        private Button _btnClauseSave;
        private Button _btnClauseNew;
        private Button _btnClauseToggle;
        private Button _btnClauseCopy;
        private Button _btnClauseDelete;
        /// <summary>
        /// Template currently shown in the editor, or null while a new template is being entered;
        /// its ID, code, system flag and active flag are copied into the object built on save.
        /// </summary>
        private ContractTemplate _editingTemplate;
        private ContractClause _editingClause;

        /// <summary>
        /// Live collections bound to the two editable grids. They hold display text, and only
        /// ReadDefaultsFromEditor and ReadFieldsFromEditor turn it into typed specs.
        /// </summary>
        private readonly ObservableCollection<MilestoneRow> _milestones = new ObservableCollection<MilestoneRow>();
        private readonly ObservableCollection<FieldRow> _fields = new ObservableCollection<FieldRow>();
        /// <summary>
        /// Full lists returned by the last successful Reload; the filters rebuild the visible rows
        /// from these without going back to the store.
        /// </summary>
        private List<ContractTemplate> _templates = new List<ContractTemplate>();
        private List<ContractClause> _clauses = new List<ContractClause>();
        /// <summary>
        /// The template body is edited in a separate dialog, so its text and format are held here
        /// between loading and saving rather than in a form control.
        /// </summary>
        private string _editingTemplateBody = string.Empty;
        private string _editingTemplateBodyFormat = UiStrings.PlainTextFormat();

        /// <summary>
        /// First item of each defaults combo. Index 0 means "leave unset" when reading, and any
        /// index above 0 is cast straight to the matching enum.
        /// </summary>
        private const string NoDefault = "حسب العقد (بلا افتراض)";

        private const string TemplateHint = "القالب يحمل متن العقد، وافتراضات العقد الجديد (الإيراد والتسعير والسلفة والمحتجزات والضمان والغرامة والدفعات)، وحقول النشاط التي تُملأ في كل عقد.";

        /// <summary>
        /// Index i here is document kind i+1. The editor combo uses these names directly, and the
        /// filter combo shifts them by one with an "all" entry at index 0.
        /// </summary>
        private static readonly string[] DocKindNames = new[] { UiStrings.ContractKindText(), UiStrings.DocKindTwoText(), UiStrings.DocKindThreeText(), UiStrings.DocKindFourText(), UiStrings.DocKindFiveText() };
        /// <summary>
        /// Parallel to ActivityNames. Index 0 stands for "any activity": a null or empty code at
        /// the selected index skips the activity filter, and an empty code is saved as null.
        /// </summary>
        private static readonly string[] ActivityCodes = new[] { UiStrings.EmptyValueText(), UiStrings.GeneralActivityCode(), UiStrings.ConstructionActivityCode(), UiStrings.ItActivityCode(), UiStrings.ServicesActivityCode(), UiStrings.SupplyActivityCode(), UiStrings.ConsultingActivityCode(), UiStrings.CompanyActivityCode() };
        /// <summary>
        /// Static initializers run in textual order, so this must stay below ActivityCodes, which
        /// BuildActivityNames reads; TriggerNames relies on TriggerValues in the same way.
        /// </summary>
        private static readonly string[] ActivityNames = BuildActivityNames();
        private static readonly string[] DirectionNames = new[] { UiStrings.AnyDirectionText(), UiStrings.FirstDirectionText(), UiStrings.SecondDirectionText() };
        /// <summary>
        /// Names and codes are parallel arrays. The clause filter combo has an extra "all" entry at
        /// index 0 and so reads code index-1, while the editor combo maps its index directly.
        /// </summary>
        private static readonly string[] ClauseCategoryNames = ContractClauseCategories.Names;
        private static readonly string[] ClauseCategoryCodes = ContractClauseCategories.Codes;

        /// <summary>
        /// Order matches TriggerNames item for item. Index 1 (FixedDate) is the fallback used by
        /// both TriggerName and TriggerValue, so unknown values round-trip to the same trigger.
        /// </summary>
        private static readonly ContractMilestoneTrigger[] TriggerValues =
        {
            ContractMilestoneTrigger.Signing, ContractMilestoneTrigger.FixedDate, ContractMilestoneTrigger.Event,
            ContractMilestoneTrigger.Handover, ContractMilestoneTrigger.FinalAcceptance, ContractMilestoneTrigger.Periodic
        };

        private static readonly string[] TriggerNames = BuildTriggerNames();

        /// <summary>
        /// Codes and display names are parallel; the type grid column shows the names, and
        /// FieldTypeCode/FieldTypeName convert by position.
        /// </summary>
        private static readonly string[] FieldTypeCodes = { UiStrings.TextFieldType(), UiStrings.NumberFieldType(), UiStrings.DateFieldType(), UiStrings.BoolFieldType(), UiStrings.SelectFieldType() };
        private static readonly string[] FieldTypeNames = { UiStrings.TextTypeName(), UiStrings.NumberTypeName(), UiStrings.DateTypeName(), UiStrings.BoolTypeName(), UiStrings.SelectTypeName() };

        /// <summary>
        /// Read-only wrapper that exposes display text for the templates grid columns while keeping
        /// the underlying ContractTemplate for selection and store calls.
        /// </summary>
        private sealed class TemplateRow
        {
            public TemplateRow(ContractTemplate t) { Template = t; }
            public ContractTemplate Template { get; }
            public string Name { get { return Template.Name; } }
            public string KindName { get { return ContractTemplate.DocKindName(Template.DocKind); } }
            public string DirectionName { get { return Template.Direction.HasValue ? (Template.Direction.Value == ContractDirection.Purchase ? UiStrings.TaxInvoiceKeyword() : UiStrings.SalesText()) : UiStrings.UnspecifiedText(); } }
            public string ActivityName { get { return string.IsNullOrWhiteSpace(Template.ActivityCode) ? UiStrings.AnyActivityText() : ContractActivityCodes.ToArabic(Template.ActivityCode); } }
            public string StateName { get { return Template.IsActive ? UiStrings.ActiveText() : UiStrings.InactiveText(); } }
            public string SystemName { get { return Template.IsSystem ? UiStrings.YesText() : UiStrings.NoText(); } }
        }

        private sealed class ClauseRow
        {
            public ClauseRow(ContractClause c) { Clause = c; }
            public ContractClause Clause { get; }
            public string Title { get { return Clause.Title; } }
            public string CategoryName { get { return ContractClauseCategories.ToArabic(Clause.Category); } }
            public string ActivityName { get { return string.IsNullOrWhiteSpace(Clause.ActivityCode) ? UiStrings.AnyActivityText() : ContractActivityCodes.ToArabic(Clause.ActivityCode); } }
            public string StateName { get { return Clause.IsActive ? UiStrings.ActiveText() : UiStrings.InactiveText(); } }
            public string SystemName { get { return Clause.IsSystem ? UiStrings.YesText() : UiStrings.NoText(); } }
        }

        /// <summary>
        /// Editable milestone row bound two-way to the grid cells. Day and percent values stay as
        /// raw text until ReadDefaultsFromEditor parses and checks them.
        /// </summary>
        private sealed class MilestoneRow
        {
            public string Title { get; set; }
            public string TriggerName { get; set; }
            public string DaysText { get; set; }
            public string PercentText { get; set; }
            public bool IsAdvance { get; set; }
            /// <summary>
            /// Has no grid column. It carries a fixed amount loaded from JSON for rows without a
            /// percent, so that amount survives a round trip through the editor.
            /// </summary>
            public decimal? Amount { get; set; }
        }

        /// <summary>
        /// Editable field-definition row. Key has no grid column; it is kept from the loaded schema
        /// or generated from the label by EnsureFieldKeys.
        /// </summary>
        private sealed class FieldRow
        {
            public string Key { get; set; }
            public string Label { get; set; }
            public string TypeName { get; set; }
            public string OptionsText { get; set; }
            public bool Required { get; set; }
        }

        /// <summary>
        /// Builds the complete right-to-left control tree right away, but loads no data and applies
        /// no permissions; InitializeSurface does both.
        /// </summary>
        public ContractTemplatesWpfSurface(System.Windows.Forms.Form owner)
        {
            _owner = owner;
            FlowDirection = FlowDirection.RightToLeft;
            Background = FormKit.SoftBackgroundBrush();
            System.Windows.Documents.TextElement.SetFontFamily(this, FormKit.UiFont());
            BuildLayout();
        }

        /// <summary>
        /// Permissions come first so that buttons are disabled before the data appears. When no row
        /// ended up selected (an empty store or an unavailable store), the editors are reset to
        /// blank "new" state.
        /// </summary>
        public void InitializeSurface()
        {
            ApplyPermissions();
            Reload();
            if (_gridTemplates.SelectedIndex < 0) LoadTemplateIntoEditor(null);
            if (_gridClauses.SelectedIndex < 0) LoadClauseIntoEditor(null);
        }

        /// <summary>
        /// Save and body editing need add or edit rights, New and Copy need add, Toggle needs edit,
        /// and Delete needs delete. A null permission record disables every button.
        /// </summary>
        public void ApplyPermissions()
        {
            var write = PR != null && (PR.CanAdd || PR.CanEdit);
            var del = PR != null && PR.CanDelete;
            _btnTplNew.IsEnabled = PR != null && PR.CanAdd;
            _btnTplSave.IsEnabled = write;
            _btnTplBody.IsEnabled = write;
            _btnTplToggle.IsEnabled = PR != null && PR.CanEdit;
            _btnTplCopy.IsEnabled = PR != null && PR.CanAdd;
            _btnTplDelete.IsEnabled = del;
            _btnClauseNew.IsEnabled = PR != null && PR.CanAdd;
            _btnClauseSave.IsEnabled = write;
            _btnClauseToggle.IsEnabled = PR != null && PR.CanEdit;
            _btnClauseCopy.IsEnabled = PR != null && PR.CanAdd;
            _btnClauseDelete.IsEnabled = del;
        }

        /// <summary>
        /// Permissions for the contract templates screen are fetched once and cached in _pr; later
        /// permission changes are not seen until a new surface is created.
        /// </summary>
        private PermissionRecord PR
        {
            get { return _pr ?? (_pr = PermissionService.For(UiStrings.ContractTemplatesScreen())); }
        }

        #region البناء

        private void BuildLayout()
        {
            // Row 0 sizes to the toast, and the tab control fills the remaining height in row 1.
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(_toast.Root, 0);
            Children.Add(_toast.Root);

            var tabs = new TabControl
            {
                Margin = new Thickness(10),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0)
            };
            Grid.SetRow(tabs, 1);
            Children.Add(tabs);
            tabs.Items.Add(new TabItem { Header = UiStrings.TemplatesTabTitle(), Content = BuildTemplatesTab(), FontFamily = FormKit.UiFont() });
            tabs.Items.Add(new TabItem { Header = UiStrings.ClausesTabTitle(), Content = BuildClausesTab(), FontFamily = FormKit.UiFont() });
        }

        private static Button Primary(string t, double w) { return FormKit.ActionButton(t, FormKit.PrimaryBrush(), Brushes.White, w); }
        private static Button Outline(string t, double w, bool danger = false) { return FormKit.OutlineActionButton(t, w, danger); }

        /// <summary>
        /// Builds a wrapping action bar, gives each button the same right and bottom spacing, and
        /// skips null entries.
        /// </summary>
        private static WrapPanel Row(params Button[] buttons)
        {
            var bar = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            foreach (var b in buttons)
            {
                if (b == null) continue;
                b.Margin = new Thickness(0, 0, 8, 8);
                bar.Children.Add(b);
            }
            return bar;
        }

        /// <summary>محرر معتمد: النموذج يتمرّر داخل حاوية ثابتة بأزرار مثبتة في الأسفل فلا تنزلق خارج المحرر أبدًا.</summary>
        private static Border EditorCard(StackPanel form, WrapPanel actions)
        {
            var host = FormKit.Card(new Thickness(14), 10);
            host.Margin = new Thickness(0, 6, 4, 6);
            // The action bar is docked at the bottom and added first, so LastChildFill lets the
            // scroll viewer take all remaining height and only the form scrolls.
            var dock = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(actions, Dock.Bottom);
            dock.Children.Add(actions);
            dock.Children.Add(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = form
            });
            host.Child = dock;
            return host;
        }

        /// <summary>
        /// Left column: filter bar over the templates grid. Right column: a fixed 540-wide editor
        /// card with the shared fields, the contract-only section, sort order, the hidden developer
        /// panel and the action buttons.
        /// </summary>
        private UIElement BuildTemplatesTab()
        {
            var shell = new Grid();
            shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(540) });

            var list = new Grid();
            list.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            list.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(list, 0);
            shell.Children.Add(list);

            var bar = new WrapPanel { Margin = new Thickness(4, 6, 4, 4) };
            var searchWrap = FormKit.Field(UiStrings.TemplateSearchLabel(), out _txtSearch);
            searchWrap.Width = 220;
            searchWrap.Margin = new Thickness(0, 0, 10, 6);
            // Every filter control reapplies the filter over the cached _templates list on change;
            // none of them goes back to the store.
            _txtSearch.TextChanged += delegate { ApplyTemplateFilter(); };
            bar.Children.Add(searchWrap);

            var kindWrap = FormKit.ComboField(UiStrings.DocKindLabel(), out _cboKind);
            kindWrap.Width = 175;
            kindWrap.Margin = new Thickness(0, 0, 10, 6);
            // "All" takes index 0 here, so filter index k matches DocKind k directly, whereas the
            // editor combo maps index k to DocKind k+1.
            _cboKind.Items.Add(UiStrings.AllOption());
            foreach (var n in DocKindNames) _cboKind.Items.Add(n);
            _cboKind.SelectedIndex = 0;
            _cboKind.SelectionChanged += delegate { ApplyTemplateFilter(); };
            bar.Children.Add(kindWrap);

            var actWrap = FormKit.ComboField(UiStrings.ActivityLabel(), out _cboActivity);
            actWrap.Width = 165;
            actWrap.Margin = new Thickness(0, 0, 10, 6);
            // No extra "all" entry is needed because ActivityNames index 0 already means any
            // activity.
            foreach (var n in ActivityNames) _cboActivity.Items.Add(n);
            _cboActivity.SelectedIndex = 0;
            _cboActivity.SelectionChanged += delegate { ApplyTemplateFilter(); };
            bar.Children.Add(actWrap);

            var stateWrap = FormKit.ComboField(UiStrings.StateLabel(), out _cboState);
            stateWrap.Width = 130;
            stateWrap.Margin = new Thickness(0, 0, 10, 6);
            _cboState.Items.Add(UiStrings.AllOption());
            _cboState.Items.Add(UiStrings.ActiveOption());
            _cboState.Items.Add(UiStrings.InactiveOption());
            _cboState.SelectedIndex = 0;
            _cboState.SelectionChanged += delegate { ApplyTemplateFilter(); };
            bar.Children.Add(stateWrap);

            // Refresh re-reads both templates and clauses from the store, not only the templates
            // tab.
            var refresh = Outline(UiStrings.RefreshText(), 90);
            refresh.Margin = new Thickness(0, 14, 0, 0);
            refresh.Click += delegate { Reload(); };
            bar.Children.Add(refresh);
            Grid.SetRow(bar, 0);
            list.Children.Add(bar);

            _gridTemplates = FormKit.MakeGrid();
            _gridTemplates.Margin = new Thickness(4, 0, 4, 6);
            FormKit.AddColumn(_gridTemplates, UiStrings.NamePath(), UiStrings.TemplateNameLabel(), 0, null, false, false, true);
            FormKit.AddColumn(_gridTemplates, UiStrings.KindNamePath(), UiStrings.TypeLabel(), 110);
            FormKit.AddColumn(_gridTemplates, UiStrings.DirectionNamePath(), UiStrings.DirectionLabel(), 90);
            FormKit.AddColumn(_gridTemplates, UiStrings.ActivityNamePath(), UiStrings.ActivityLabel(), 130);
            FormKit.AddColumn(_gridTemplates, UiStrings.StateNamePath(), UiStrings.StateLabel(), 80);
            FormKit.AddColumn(_gridTemplates, UiStrings.SystemNamePath(), UiStrings.SystemLabel(), 60);
            // Every selection change, including one caused by a filter or a reload, reloads the
            // editor and discards any unsaved edits.
            _gridTemplates.SelectionChanged += delegate { LoadTemplateIntoEditor(SelectedTemplate()); };
            Grid.SetRow(_gridTemplates, 1);
            list.Children.Add(_gridTemplates);

            var form = new StackPanel();

            _lblTemplateEditing = new TextBlock { Text = UiStrings.NewTemplateText(), FontSize = 17, FontWeight = FontWeights.Bold, Foreground = FormKit.TextBrush(), Margin = new Thickness(0, 0, 0, 2) };
            form.Children.Add(_lblTemplateEditing);
            _lblTemplateHint = new TextBlock { Text = TemplateHint, FontSize = 12, Foreground = FormKit.MutedBrush(), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
            form.Children.Add(_lblTemplateHint);
            var nameWrap = FormKit.Field(UiStrings.TemplateNameLabel(), out _txtName);
            _txtName.MaxLength = 200;
            form.Children.Add(FormKit.FormRow(nameWrap));
            var kl = FormKit.ComboField(UiStrings.DocKindLabel(), out _cboDocKind);
            foreach (var n in DocKindNames) _cboDocKind.Items.Add(n);
            _cboDocKind.SelectedIndex = 0;
            var al = FormKit.ComboField(UiStrings.ActivityLabel(), out _cboTemplateActivity);
            foreach (var n in ActivityNames) _cboTemplateActivity.Items.Add(n);
            _cboTemplateActivity.SelectedIndex = 0;
            form.Children.Add(FormKit.FormRow(kl, al));

            // حقول العقد المسطحة
            _pnlContractOnly = new StackPanel();
            // Holds direction, number code, defaults and fields; it is collapsed for every
            // document kind other than the contract kind.
            form.Children.Add(_pnlContractOnly);
            var dirWrap = FormKit.ComboField(UiStrings.DirectionLabel(), out _cboDirection);
            foreach (var n in DirectionNames) _cboDirection.Items.Add(n);
            _cboDirection.SelectedIndex = 0;
            var nbWrap = FormKit.Field(UiStrings.NumberActivityCodeLabel(), out _txtNumberAct);
            _txtNumberAct.MaxLength = 10;
            // Each keystroke in the number activity code rebuilds the number preview.
            _txtNumberAct.TextChanged += delegate { RefreshNumberPreview(); };
            _pnlContractOnly.Children.Add(FormKit.FormRow(dirWrap, nbWrap));
            _lblNumberPreview = FormKit.HelperText(string.Empty);
            _pnlContractOnly.Children.Add(_lblNumberPreview);
            BuildDefaultsPanel(_pnlContractOnly);
            BuildFieldsPanel(_pnlContractOnly);

            var sortWrap = FormKit.NumberField(UiStrings.SortOrderLabel(), out _txtSort);
            form.Children.Add(FormKit.FormRow(sortWrap, new Border()));

            // BuildAdvancedPanel assigns _advanced itself as well, so this assignment stores the
            // same Expander again.
            _advanced = BuildAdvancedPanel();
            form.Children.Add(_advanced);

            // Subscribed only after _pnlContractOnly exists, so changing the document kind can
            // toggle the contract-only section straight away.
            _cboDocKind.SelectionChanged += delegate { UpdateContractOnlySections(); };

            _btnTplSave = Primary(UiStrings.SaveText(), 100);
            _btnTplSave.Click += delegate { OnTemplateSave(); };
            _btnTplBody = Outline(UiStrings.EditBodyText(), 120);
            _btnTplBody.Click += delegate { OnTemplateOpenBodyEditor(); };
            _btnTplNew = Outline(UiStrings.NewTemplateText(), 105);
            _btnTplNew.Click += delegate { NewTemplate(); };
            _btnTplToggle = Outline(UiStrings.ToggleActiveText(), 125);
            _btnTplToggle.Click += delegate { OnTemplateToggle(); };
            _btnTplCopy = Outline(UiStrings.CopyText(), 80);
            _btnTplCopy.Click += delegate { OnTemplateCopy(); };
            _btnTplDelete = Outline(UiStrings.DeleteText(), 80, true);
            _btnTplDelete.Click += delegate { OnTemplateDelete(); };

            var card = EditorCard(form, Row(_btnTplSave, _btnTplBody, _btnTplNew, _btnTplToggle, _btnTplCopy, _btnTplDelete));
            Grid.SetColumn(card, 1);
            shell.Children.Add(card);
            return shell;
        }

        /// <summary>افتراضات العقد: تُقترح عند الإضافة فقط، ويبقى كل شيء قابلًا للتعديل في العقد نفسه.</summary>
        private void BuildDefaultsPanel(SwPanel host)
        {
            // Builds the contract defaults inputs: three enum combos with a no-default first
            // entry, six numeric boxes and an editable milestones grid with its buttons.
            host.Children.Add(FormKit.SectionTitle(UiStrings.DefaultsSectionTitle()));
            host.Children.Add(FormKit.HelperText(UiStrings.DefaultsHelpText()));

            var techWrap = FormKit.ComboField(UiStrings.RecognitionLabel(), out _cboDefRecognition);
            // Item order must match the enum's numeric values, because LoadDefaultsIntoEditor sets
            // SelectedIndex to (int)value and ReadDefaultsFromEditor casts SelectedIndex back to
            // the enum.
            _cboDefRecognition.Items.Add(NoDefault);
            _cboDefRecognition.Items.Add(ContractDisplay.RecognitionModeName(ContractRecognitionMode.OverTime));
            _cboDefRecognition.Items.Add(ContractDisplay.RecognitionModeName(ContractRecognitionMode.PointInTime));
            _cboDefRecognition.Items.Add(ContractDisplay.RecognitionModeName(ContractRecognitionMode.StraightLine));
            _cboDefRecognition.SelectedIndex = 0;
            var pricWrap = FormKit.ComboField(UiStrings.PricingLabel(), out _cboDefPricing);
            _cboDefPricing.Items.Add(NoDefault);
            _cboDefPricing.Items.Add(ContractDisplay.PricingModeName(ContractPricingMode.LumpSum));
            _cboDefPricing.Items.Add(ContractDisplay.PricingModeName(ContractPricingMode.UnitPrice));
            _cboDefPricing.Items.Add(ContractDisplay.PricingModeName(ContractPricingMode.CostPlus));
            _cboDefPricing.SelectedIndex = 0;
            host.Children.Add(FormKit.FormRow(techWrap, pricWrap));

            var apWrap = FormKit.NumberField(UiStrings.AdvancePercentLabel(), out _txtDefAdvance);
            var arWrap = FormKit.NumberField(UiStrings.AdvanceRecoveryLabel(), out _txtDefAdvanceRecovery);
            host.Children.Add(FormKit.FormRow(apWrap, arWrap));
            var rtWrap = FormKit.NumberField(UiStrings.RetentionLabel(), out _txtDefRetention);
            var wmWrap = FormKit.NumberField(UiStrings.WarrantyMonthsLabel(), out _txtDefWarrantyMonths);
            host.Children.Add(FormKit.FormRow(rtWrap, wmWrap));
            var wsWrap = FormKit.ComboField(UiStrings.WarrantyStartLabel(), out _cboDefWarrantyStart);
            _cboDefWarrantyStart.Items.Add(NoDefault);
            _cboDefWarrantyStart.Items.Add(ContractDisplay.WarrantyStartName(ContractWarrantyStartTrigger.Handover));
            _cboDefWarrantyStart.Items.Add(ContractDisplay.WarrantyStartName(ContractWarrantyStartTrigger.FinalAcceptance));
            _cboDefWarrantyStart.Items.Add(ContractDisplay.WarrantyStartName(ContractWarrantyStartTrigger.Date));
            _cboDefWarrantyStart.SelectedIndex = 0;
            host.Children.Add(FormKit.FormRow(wsWrap, new Border()));

            var pdWrap = FormKit.NumberField(UiStrings.PenaltyPerDayLabel(), out _txtDefPenaltyPerDay);
            var pcWrap = FormKit.NumberField(UiStrings.PenaltyCapLabel(), out _txtDefPenaltyCap);
            host.Children.Add(FormKit.FormRow(pdWrap, pcWrap));

            host.Children.Add(FormKit.SectionTitle(UiStrings.MilestonesSectionTitle()));
            host.Children.Add(FormKit.HelperText(UiStrings.MilestonesHelpText()));
            _gridMilestones = FormKit.MakeGrid();
            // MakeGrid's result is made editable here; cells bind to MilestoneRow properties in
            // the _milestones collection.
            _gridMilestones.IsReadOnly = false;
            _gridMilestones.RowHeight = 34;
            _gridMilestones.Height = 190;
            _gridMilestones.Margin = new Thickness(0, 0, 0, 4);
            _gridMilestones.BorderThickness = new Thickness(1);
            _gridMilestones.BorderBrush = FormKit.LineBrush();
            FormKit.AddColumn(_gridMilestones, UiStrings.TitlePath(), UiStrings.TitleHeader(), 0, null, false, true, true);
            // Triggers are chosen and stored by display name, which TriggerValue turns back into
            // an enum value when the template is read.
            _gridMilestones.Columns.Add(ComboColumn(UiStrings.TriggerHeader(), UiStrings.TriggerNamePath(), TriggerNames, 150));
            FormKit.AddColumn(_gridMilestones, UiStrings.DaysTextPath(), UiStrings.DaysHeader(), 62, null, true, true);
            FormKit.AddColumn(_gridMilestones, UiStrings.PercentTextPath(), UiStrings.PercentHeader(), 70, null, true, true);
            _gridMilestones.Columns.Add(CheckCellColumn(UiStrings.AdvanceHeader(), UiStrings.IsAdvancePath(), 52));
            _gridMilestones.ItemsSource = _milestones;
            // CellEditEnding fires before the edited value reaches the row, so the total is
            // recomputed later at background priority, once the commit has happened.
            _gridMilestones.CellEditEnding += delegate { Dispatcher.BeginInvoke(new Action(UpdateMilestonesTotal), System.Windows.Threading.DispatcherPriority.Background); };
            host.Children.Add(_gridMilestones);
            _lblMilestonesTotal = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 0, 2, 6) };
            host.Children.Add(_lblMilestonesTotal);
            var addM = Outline(UiStrings.AddMilestoneText(), 105);
            addM.Click += delegate { AddMilestoneRow(); };
            var delM = Outline(UiStrings.DeleteMilestoneText(), 105, true);
            // Row deletion and reordering share generic helpers with the fields grid, and those
            // helpers commit pending edits first.
            delM.Click += delegate { DeleteSelected(_gridMilestones, _milestones, UiStrings.SelectMilestoneMessage()); };
            var upM = FormKit.IconButton(UiStrings.MoveUpIcon(), UiStrings.MoveMilestoneUpTip(), 38, false);
            upM.Click += delegate { MoveSelected(_gridMilestones, _milestones, -1); };
            var dnM = FormKit.IconButton(UiStrings.MoveDownIcon(), UiStrings.MoveMilestoneDownTip(), 38, false);
            dnM.Click += delegate { MoveSelected(_gridMilestones, _milestones, 1); };
            var mrow = Row(addM, delM, upM, dnM);
            mrow.Margin = new Thickness(0, 0, 0, 4);
            host.Children.Add(mrow);
        }

        /// <summary>تعريف حقول النشاط التي تُملأ في كل عقد.</summary>
        private void BuildFieldsPanel(SwPanel host)
        {
            // Builds the activity fields grid (label, type, options, required) over _fields, with
            // add, delete and move buttons.
            host.Children.Add(FormKit.SectionTitle(UiStrings.FieldsSectionTitle()));
            host.Children.Add(FormKit.HelperText(UiStrings.FieldsHelpText()));

            _gridFields = FormKit.MakeGrid();
            _gridFields.IsReadOnly = false;
            _gridFields.RowHeight = 34;
            _gridFields.Height = 160;
            _gridFields.Margin = new Thickness(0, 0, 0, 4);
            _gridFields.BorderThickness = new Thickness(1);
            _gridFields.BorderBrush = FormKit.LineBrush();
            FormKit.AddColumn(_gridFields, UiStrings.LabelPath(), UiStrings.FieldLabelHeader(), 0, null, false, true, true);
            // Field types are picked by display name; FieldTypeCode turns the name back into a
            // code when the schema is read.
            _gridFields.Columns.Add(ComboColumn(UiStrings.TypeLabel(), UiStrings.TypeNamePath(), FieldTypeNames, 120));
            FormKit.AddColumn(_gridFields, UiStrings.OptionsTextPath(), UiStrings.OptionsHeader(), 140, null, false, true);
            // The checkbox is bound directly in the cell template, so ticking it writes Required
            // without the cell entering edit mode.
            _gridFields.Columns.Add(CheckCellColumn(UiStrings.RequiredHeader(), UiStrings.RequiredPath(), 55));
            _gridFields.ItemsSource = _fields;
            host.Children.Add(_gridFields);
            var add = Outline(UiStrings.AddFieldText(), 100);
            add.Click += delegate { AddFieldRow(); };
            var del = Outline(UiStrings.DeleteFieldText(), 100, true);
            del.Click += delegate { DeleteSelected(_gridFields, _fields, UiStrings.SelectFieldMessage()); };
            var ups = FormKit.IconButton(UiStrings.MoveUpIcon(), UiStrings.MoveFieldUpTip(), 38, false);
            ups.Click += delegate { MoveSelected(_gridFields, _fields, -1); };
            var dns = FormKit.IconButton(UiStrings.MoveDownIcon(), UiStrings.MoveFieldDownTip(), 38, false);
            dns.Click += delegate { MoveSelected(_gridFields, _fields, 1); };
            var frow = Row(add, del, ups, dns);
            frow.Margin = new Thickness(0, 0, 0, 4);
            host.Children.Add(frow);
        }

        /// <summary>قسم نصوص خام للقراءة فقط، يظهر عند فتح قفل المطوّر.</summary>
        private Expander BuildAdvancedPanel()
        {
            // Read-only view of the JSON that saving would produce plus the internal template
            // code, refreshed only while the Expander is visible and open.
            var host = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            _lblInternalCode = FormKit.HelperText(string.Empty);
            host.Children.Add(_lblInternalCode);
            host.Children.Add(FormKit.HelperText(UiStrings.AdvancedHelpText()));
            host.Children.Add(FormKit.MultiField(UiStrings.RawDefaultsLabel(), out _txtRawDefaults, 80));
            host.Children.Add(FormKit.MultiField(UiStrings.RawFieldsLabel(), out _txtRawFields, 80));
            // These boxes only display serialized output; nothing typed here is ever read back
            // into the template.
            _txtRawDefaults.IsReadOnly = true;
            _txtRawFields.IsReadOnly = true;
            _txtRawDefaults.FlowDirection = FlowDirection.LeftToRight;
            _txtRawFields.FlowDirection = FlowDirection.LeftToRight;
            _txtRawDefaults.Background = FormKit.ReadOnlyFieldBrush();
            _txtRawFields.Background = FormKit.ReadOnlyFieldBrush();
            // Starts collapsed; LoadTemplateIntoEditor makes it visible only while the developer
            // session is unlocked.
            _advanced = new Expander
            {
                Header = UiStrings.AdvancedHeader(),
                IsExpanded = false,
                Content = host,
                Margin = new Thickness(0, 8, 0, 0),
                Foreground = FormKit.TextBrush(),
                Visibility = Visibility.Collapsed
            };
            // Opening the panel regenerates the JSON from the current editor state, so the text
            // reflects unsaved edits.
            _advanced.Expanded += delegate { RefreshAdvancedPanel(); };
            return _advanced;
        }

        /// <summary>
        /// Same list/editor split as the templates tab with a 470-wide editor: a search box and
        /// category filter over the clauses grid, and a title, category, activity, sort and body
        /// editor.
        /// </summary>
        private UIElement BuildClausesTab()
        {
            var shell = new Grid();
            shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(470) });

            var list = new Grid();
            list.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            list.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(list, 0);
            shell.Children.Add(list);

            var bar = new WrapPanel { Margin = new Thickness(4, 6, 4, 4) };
            var searchWrap = FormKit.Field(UiStrings.ClauseSearchLabel(), out _txtClauseSearch);
            searchWrap.Width = 240;
            searchWrap.Margin = new Thickness(0, 0, 10, 6);
            _txtClauseSearch.TextChanged += delegate { ApplyClauseFilter(); };
            bar.Children.Add(searchWrap);
            var catWrap = FormKit.ComboField(UiStrings.CategoryLabel(), out _cboClauseCategory);
            catWrap.Width = 180;
            catWrap.Margin = new Thickness(0, 0, 10, 6);
            // "All" sits at index 0, which is why ApplyClauseFilter reads
            // ClauseCategoryCodes[catIndex - 1].
            _cboClauseCategory.Items.Add(UiStrings.AllOption());
            foreach (var n in ClauseCategoryNames) _cboClauseCategory.Items.Add(n);
            _cboClauseCategory.SelectedIndex = 0;
            _cboClauseCategory.SelectionChanged += delegate { ApplyClauseFilter(); };
            bar.Children.Add(catWrap);
            Grid.SetRow(bar, 0);
            list.Children.Add(bar);

            _gridClauses = FormKit.MakeGrid();
            _gridClauses.Margin = new Thickness(4, 0, 4, 6);
            FormKit.AddColumn(_gridClauses, UiStrings.TitlePath(), UiStrings.ClauseTitleLabel(), 0, null, false, false, true);
            FormKit.AddColumn(_gridClauses, UiStrings.CategoryNamePath(), UiStrings.CategoryLabel(), 130);
            FormKit.AddColumn(_gridClauses, UiStrings.ActivityNamePath(), UiStrings.ActivityLabel(), 130);
            FormKit.AddColumn(_gridClauses, UiStrings.StateNamePath(), UiStrings.StateLabel(), 80);
            FormKit.AddColumn(_gridClauses, UiStrings.SystemNamePath(), UiStrings.SystemLabel(), 60);
            _gridClauses.SelectionChanged += delegate { LoadClauseIntoEditor(SelectedClause()); };
            Grid.SetRow(_gridClauses, 1);
            list.Children.Add(_gridClauses);

            var form = new StackPanel();
            _lblClauseEditing = new TextBlock { Text = UiStrings.NewClauseText(), FontSize = 17, FontWeight = FontWeights.Bold, Foreground = FormKit.TextBrush(), Margin = new Thickness(0, 0, 0, 2) };
            form.Children.Add(_lblClauseEditing);
            form.Children.Add(new TextBlock
            {
                Text = UiStrings.ClauseHelpText(),
                FontSize = 12, Foreground = FormKit.MutedBrush(), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
            });

            var tWrap = FormKit.Field(UiStrings.ClauseTitleLabel(), out _txtClauseTitle);
            _txtClauseTitle.MaxLength = 200;
            form.Children.Add(FormKit.FormRow(tWrap));
            var cWrap = FormKit.ComboField(UiStrings.CategoryLabel(), out _cboClauseCat);
            // No "all" entry here: editor index i is ClauseCategoryCodes[i], and unknown
            // categories load as index 0.
            foreach (var n in ClauseCategoryNames) _cboClauseCat.Items.Add(n);
            _cboClauseCat.SelectedIndex = 0;
            var aWrap = FormKit.ComboField(UiStrings.ActivityLabel(), out _cboClauseActivity);
            foreach (var n in ActivityNames) _cboClauseActivity.Items.Add(n);
            _cboClauseActivity.SelectedIndex = 0;
            var sWrap = FormKit.NumberField(UiStrings.SortOrderLabel(), out _txtClauseSort);
            form.Children.Add(FormKit.FormRow(cWrap, aWrap));
            form.Children.Add(FormKit.FormRow(sWrap, new Border()));

            form.Children.Add(FormKit.SectionTitle(UiStrings.ClauseBodySectionTitle()));
            form.Children.Add(FormKit.HelperText(UiStrings.ClauseBodyHelpText()));
            // Clause bodies are edited as plain text in this box; RTF bodies are converted to
            // plain text on load.
            form.Children.Add(FormKit.MultiField(UiStrings.ClauseBodyLabel(), out _txtClauseBody, 260));
            _btnClauseSave = Primary(UiStrings.SaveText(), 100);
            _btnClauseSave.Click += delegate { OnClauseSave(); };
            _btnClauseNew = Outline(UiStrings.NewClauseText(), 100);
            _btnClauseNew.Click += delegate { NewClause(); };
            _btnClauseToggle = Outline(UiStrings.ToggleActiveText(), 125);
            _btnClauseToggle.Click += delegate { OnClauseToggle(); };
            _btnClauseCopy = Outline(UiStrings.CopyText(), 80);
            _btnClauseCopy.Click += delegate { OnClauseCopy(); };
            _btnClauseDelete = Outline(UiStrings.DeleteText(), 80, true);
            _btnClauseDelete.Click += delegate { OnClauseDelete(); };
            var card = EditorCard(form, Row(_btnClauseSave, _btnClauseNew, _btnClauseToggle, _btnClauseCopy, _btnClauseDelete));
            Grid.SetColumn(card, 1);
            shell.Children.Add(card);
            return shell;
        }

        /// <summary>
        /// Builds a combo column whose selected item binds two-way to a string property and updates
        /// on every change, so the row holds the chosen display name at once.
        /// </summary>
        private static DataGridComboBoxColumn ComboColumn(string header, string bindingPath, string[] items, double width)
        {
            return new DataGridComboBoxColumn
            {
                Header = header, ItemsSource = items,
                SelectedItemBinding = new System.Windows.Data.Binding(bindingPath) { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
                Width = new DataGridLength(width),
                HeaderStyle = FormKit.HeaderTextStyle()
            };
        }

        /// <summary>
        /// Builds a template column with a centered CheckBox bound two-way to a bool row property.
        /// </summary>
        private static DataGridTemplateColumn CheckCellColumn(string header, string bindingPath, double width)
        {
            var factory = new FrameworkElementFactory(typeof(System.Windows.Controls.CheckBox));
            factory.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                new System.Windows.Data.Binding(bindingPath) { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
            factory.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            factory.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            return new DataGridTemplateColumn { Header = header, Width = new DataGridLength(width), CellTemplate = new DataTemplate { VisualTree = factory }, HeaderStyle = FormKit.HeaderTextStyle() };
        }

        #endregion

        #region التحميل والتصفية

        /// <summary>
        /// Reloads both lists from the store and reapplies both filters. On an unavailable store it
        /// shows a toast and keeps the previous lists; on an exception it logs the error and shows
        /// a toast.
        /// </summary>
        public void Reload()
        {
            try
            {
                // The store is created on the first reload only; later reloads reuse it.
                if (_store == null) _store = new ContractTemplateStore();
                if (!_store.IsAvailable) { _toast.Show(UiStrings.StoreUnavailableMessage(), false); return; }
                // Both cached lists are replaced wholesale, and the filters run only after both
                // loads have succeeded.
                _templates = _store.Templates(null, null, false);
                _clauses = _store.Clauses(null, null, false);
                ApplyTemplateFilter();
                ApplyClauseFilter();
            }
            catch (Exception ex)
            {
                // Logged as a database error for this screen; the lists keep whatever they held
                // before the failure.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database, UiStrings.ReloadOperation(), UiStrings.ContractTemplatesScreen(), null, UiStrings.ReloadFailedDetail(), null, null, null, MelroliaErrorSeverity.Error);
                _toast.Show(UiStrings.ReloadFailedMessage(), false);
            }
        }

        /// <summary>
        /// Rebuilds the visible template rows from _templates using document kind, activity code,
        /// active state and a case-insensitive substring match on name or template code.
        /// </summary>
        private void ApplyTemplateFilter()
        {
            // Guard for calls that arrive before the grid has been built.
            if (_gridTemplates == null) return;
            var search = (_txtSearch.Text ?? string.Empty).Trim();
            var kindIndex = _cboKind.SelectedIndex;
            var activityIndex = _cboActivity.SelectedIndex;
            // A negative combo index is clamped to 0, which maps to the any-activity entry.
            var activity = ActivityCodes[Math.Max(0, activityIndex)];
            var state = _cboState.SelectedIndex;
            var rows = new List<TemplateRow>();
            foreach (var t in _templates)
            {
                // Example: filter index 2 keeps only templates whose DocKind is 2; index 0 ("all")
                // skips the check.
                if (kindIndex > 0 && t.DocKind != (byte)kindIndex) continue;
                // Activity codes are compared exactly (ordinal), and a template with a null code
                // matches only when the selected code is empty.
                if (!string.IsNullOrEmpty(activity) && !string.Equals(t.ActivityCode ?? string.Empty, activity, StringComparison.Ordinal)) continue;
                // State index 1 keeps active templates only, 2 keeps inactive ones only, and 0
                // keeps all of them.
                if (state == 1 && !t.IsActive) continue;
                if (state == 2 && t.IsActive) continue;
                // Searching "abc" keeps a template when either its name or its template code
                // contains "abc" in any letter case.
                if (search.Length > 0 && (t.Name ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0 && (t.TemplateCode ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                rows.Add(new TemplateRow(t));
            }
            // Each pass creates new wrapper objects. If nothing is selected after the swap, the
            // first row is selected, which raises SelectionChanged and loads it into the editor.
            _gridTemplates.ItemsSource = rows;
            if (rows.Count > 0 && _gridTemplates.SelectedIndex < 0) _gridTemplates.SelectedIndex = 0;
        }

        /// <summary>
        /// Filters _clauses by category code and by a case-insensitive substring match on title or
        /// clause code; the activity and state of a clause are not filtered here.
        /// </summary>
        private void ApplyClauseFilter()
        {
            if (_gridClauses == null) return;
            var search = (_txtClauseSearch.Text ?? string.Empty).Trim();
            var catIndex = _cboClauseCategory.SelectedIndex;
            var rows = new List<ClauseRow>();
            foreach (var c in _clauses)
            {
                // Example: category combo index 3 compares against ClauseCategoryCodes[2], because
                // the "all" entry occupies index 0.
                if (catIndex > 0 && !string.Equals(c.Category ?? string.Empty, ClauseCategoryCodes[catIndex - 1], StringComparison.Ordinal)) continue;
                if (search.Length > 0 && (c.Title ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0 && (c.ClauseCode ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                rows.Add(new ClauseRow(c));
            }
            _gridClauses.ItemsSource = rows;
            if (rows.Count > 0 && _gridClauses.SelectedIndex < 0) _gridClauses.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns null when nothing is selected or the selected item is not a TemplateRow.
        /// </summary>
        private ContractTemplate SelectedTemplate()
        {
            var row = _gridTemplates.SelectedItem as TemplateRow;
            return row == null ? null : row.Template;
        }

        private ContractClause SelectedClause()
        {
            var row = _gridClauses.SelectedItem as ClauseRow;
            return row == null ? null : row.Clause;
        }

        #endregion

        #region تحرير القوالب

        /// <summary>
        /// Clearing the selection raises SelectionChanged only when a row was selected, so
        /// LoadTemplateIntoEditor(null) is also called directly to make sure the editor resets.
        /// </summary>
        private void NewTemplate()
        {
            _gridTemplates.SelectedIndex = -1;
            LoadTemplateIntoEditor(null);
            _txtName.Focus();
        }

        /// <summary>
        /// Copies a template (or null for a new one) into every editor control and both grids,
        /// collects JSON parse warnings into one toast, then updates section visibility, the number
        /// preview and the developer panel.
        /// </summary>
        private void LoadTemplateIntoEditor(ContractTemplate t)
        {
            // Any half-finished cell edit is discarded before the grid collections are cleared and
            // refilled for the new template.
            _gridMilestones.CancelEdit(DataGridEditingUnit.Row);
            _gridFields.CancelEdit(DataGridEditingUnit.Row);
            _editingTemplate = t;
            _editingTemplateBody = t == null ? string.Empty : (t.Body ?? string.Empty);
            // A new template starts as plain text; an existing one's format is normalized first,
            // so the value handed to the body editor and back to the store is a known format.
            _editingTemplateBodyFormat = t == null ? UiStrings.PlainTextFormat() : ContractTextFormats.Normalize(t.BodyFormat);
            _lblTemplateEditing.Text = t == null ? UiStrings.NewTemplateText() : UiStrings.EditingPrefix() + (t.Name ?? string.Empty);
            _lblTemplateHint.Text = t != null && t.IsSystem ? UiStrings.SystemTemplateHint() : TemplateHint;
            _txtName.Text = t == null ? string.Empty : (t.Name ?? string.Empty);
            _txtNumberAct.Text = t == null ? string.Empty : (t.NumberActivityCode ?? string.Empty);
            _txtSort.Text = (t == null ? 0 : t.SortOrder).ToString(CultureInfo.InvariantCulture);
            // DocKind k maps to index k-1, clamped to the list. Example: DocKind 0 gives index 0,
            // and DocKind 9 gives the last index, 4.
            _cboDocKind.SelectedIndex = t == null ? 0 : Math.Max(0, Math.Min(DocKindNames.Length - 1, t.DocKind - 1));
            _cboTemplateActivity.SelectedIndex = ActivityIndex(t == null ? null : t.ActivityCode);
            // A missing direction shows index 0; otherwise the enum's numeric value is used as the
            // index, clamped to the three entries.
            _cboDirection.SelectedIndex = t == null || !t.Direction.HasValue ? 0 : Math.Max(0, Math.Min(DirectionNames.Length - 1, (int)t.Direction.Value));

            // Defaults and fields are parsed independently, so a bad defaults JSON does not stop
            // the field schema from loading; both warnings end up in a single toast.
            var warnings = new List<string>();
            LoadDefaultsIntoEditor(t == null ? null : t.DefaultsJson, warnings);
            LoadFieldsIntoEditor(t == null ? null : t.FieldsSchemaJson, warnings);
            if (warnings.Count > 0) _toast.Show(string.Join(Environment.NewLine, warnings) + Environment.NewLine + UiStrings.DefaultsResetNote(), false);

            UpdateContractOnlySections();
            RefreshNumberPreview();
            // Visibility follows the developer gate on every load, and the panel is force-closed
            // when the gate is locked.
            var devUnlocked = MelroliaDeveloperGate.IsSessionUnlocked;
            _advanced.Visibility = devUnlocked ? Visibility.Visible : Visibility.Collapsed;
            if (!devUnlocked) _advanced.IsExpanded = false;
            // The Expanded event does not fire again while the panel stays open, so the raw JSON
            // is refreshed here for the newly loaded template.
            if (_advanced.IsExpanded) RefreshAdvancedPanel();
        }

        /// <summary>
        /// Parses defaults JSON into the combos, numeric boxes and milestone rows. A warning is
        /// collected instead of thrown, and the controls still show whatever Parse returned.
        /// </summary>
        private void LoadDefaultsIntoEditor(string json, List<string> warnings)
        {
            string warning;
            var d = ContractTemplateDefaults.Parse(json, out warning);
            if (warning != null) warnings.Add(warning);
            // عند تعذّر القراءة لا يُعتمد النص الأصلي أساسًا للحفظ
            _defaultsBase = warning == null ? json : null;
            // Enum values are used directly as combo indexes, so an unset value selects the
            // no-default entry at index 0.
            _cboDefRecognition.SelectedIndex = d.RecognitionMode.HasValue ? (int)d.RecognitionMode.Value : 0;
            _cboDefPricing.SelectedIndex = d.PricingMode.HasValue ? (int)d.PricingMode.Value : 0;
            _cboDefWarrantyStart.SelectedIndex = d.WarrantyStartTrigger.HasValue ? (int)d.WarrantyStartTrigger.Value : 0;
            _txtDefAdvance.Text = FormatDecimal(d.AdvancePercent);
            _txtDefAdvanceRecovery.Text = FormatDecimal(d.AdvanceRecoveryPercent);
            _txtDefRetention.Text = FormatDecimal(d.RetentionPercent);
            _txtDefWarrantyMonths.Text = d.WarrantyMonths.HasValue ? d.WarrantyMonths.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;
            _txtDefPenaltyPerDay.Text = FormatDecimal(d.PenaltyPerDay);
            _txtDefPenaltyCap.Text = FormatDecimal(d.PenaltyCapPercent);
            _milestones.Clear();
            foreach (var m in d.Milestones)
            {
                // Due days of 0 and unset due days both show as blank, so both save back without
                // DueAfterDays. A milestone with a percent loads without its amount; one without a
                // percent keeps its amount in the hidden Amount property.
                _milestones.Add(new MilestoneRow
                {
                    Title = m.Title ?? string.Empty,
                    TriggerName = TriggerName(m.TriggerType),
                    DaysText = m.DueAfterDays.HasValue && m.DueAfterDays.Value != 0 ? m.DueAfterDays.Value.ToString(CultureInfo.InvariantCulture) : string.Empty,
                    PercentText = FormatDecimal(m.Percent),
                    Amount = m.Percent != null ? (decimal?)null : m.Amount,
                    IsAdvance = m.IsAdvance
                });
            }
            // Called once after the rows are added rather than per row.
            UpdateMilestonesTotal();
        }

        /// <summary>
        /// Turns the field schema JSON into editable rows, keeping each spec's key and joining its
        /// options into one cell string.
        /// </summary>
        private void LoadFieldsIntoEditor(string json, List<string> warnings)
        {
            string warning;
            var specs = ContractCustomFieldSpec.ParseSchema(json, out warning);
            if (warning != null) warnings.Add(warning);
            _fields.Clear();
            foreach (var spec in specs)
            {
                _fields.Add(new FieldRow
                {
                    Key = spec.Key,
                    Label = spec.Label ?? string.Empty,
                    TypeName = FieldTypeName(spec.Type),
                    OptionsText = string.Join(UiStrings.OptionsSeparator(), spec.Options),
                    Required = spec.Required
                });
            }
        }

        /// <summary>
        /// Case-insensitive lookup of an activity code in ActivityCodes starting from index 1;
        /// blank or unknown codes return 0, the any-activity entry.
        /// </summary>
        private static int ActivityIndex(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return 0;
            for (int i = 1; i < ActivityCodes.Length; i++)
            {
                if (string.Equals(ActivityCodes[i], code, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return 0;
        }

        /// <summary>
        /// True only for combo index 0 (DocKind 1); a missing selection (-1) is clamped to 0 and
        /// also counts as the contract kind.
        /// </summary>
        private bool IsContractKind { get { return Math.Max(0, _cboDocKind.SelectedIndex) + 1 == 1; } }

        /// <summary>
        /// Guard for calls made while the layout is still being built.
        /// </summary>
        private void UpdateContractOnlySections()
        {
            if (_pnlContractOnly == null) return;
            _pnlContractOnly.Visibility = IsContractKind ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the number a contract would receive today using the template's number activity
        /// code and the first sequence value from the settings; any failure is logged as a warning
        /// and replaced with an "unavailable" text.
        /// </summary>
        private void RefreshNumberPreview()
        {
            if (_lblNumberPreview == null) return;
            try
            {
                if (_numbering == null) _numbering = ContractNumberingService.LoadSettings();
                var code = (_txtNumberAct.Text ?? string.Empty).Trim();
                // The preview always uses SeqStart as the sequence value and does not reserve or
                // consume a number.
                var preview = ContractNumberingService.BuildNumber(_numbering, code, DateTime.Today, _numbering.SeqStart);
                _lblNumberPreview.Text = UiStrings.NumberPreviewPrefix() + preview + UiStrings.NumberPreviewSuffix();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, UiStrings.NumberPreviewOperation(), UiStrings.ContractTemplatesScreen(), null, UiStrings.NumberPreviewFailedDetail(), null, null, null, MelroliaErrorSeverity.Warning);
                _lblNumberPreview.Text = UiStrings.NumberPreviewUnavailable();
            }
        }

        /// <summary>
        /// Fills the developer panel with the template code (or a no-code text) and the JSON that
        /// saving would produce now; when validation fails, the error message is shown in place of
        /// the JSON.
        /// </summary>
        private void RefreshAdvancedPanel()
        {
            if (_advanced == null || _advanced.Visibility != Visibility.Visible) return;
            _lblInternalCode.Text = UiStrings.InternalCodePrefix() + (string.IsNullOrWhiteSpace(_editingTemplate == null ? null : _editingTemplate.TemplateCode) ? UiStrings.NoInternalCodeText() : _editingTemplate.TemplateCode);
            string warning;
            var defaults = ReadDefaultsFromEditor(out warning);
            // ToJson gets the same _defaultsBase that saving uses, so the preview matches what
            // would be stored.
            _txtRawDefaults.Text = defaults == null ? warning : defaults.ToJson(_defaultsBase);
            var specs = ReadFieldsFromEditor(out warning);
            _txtRawFields.Text = specs == null ? warning : ContractCustomFieldSpec.SerializeSchema(specs);
        }

        /// <summary>
        /// Pushes any cell still being edited into its row object; every read, add, delete, move
        /// and body-editor action calls this first so it does not work on stale row values.
        /// </summary>
        private void CommitPendingGridEdits()
        {
            _gridMilestones.CommitEdit(DataGridEditingUnit.Row, true);
            _gridFields.CommitEdit(DataGridEditingUnit.Row, true);
        }

        /// <summary>
        /// Builds an unsaved ContractTemplate from the editor. It returns null with an error
        /// message when defaults or fields fail validation; identity, system and active flags are
        /// carried over from the template being edited.
        /// </summary>
        private ContractTemplate ReadTemplateFromEditor(out string error)
        {
            error = null;
            // Pending grid edits must be committed before the rows are read, or the last cell
            // being typed into would be lost.
            CommitPendingGridEdits();
            var result = new ContractTemplate
            {
                TemplateID = _editingTemplate == null ? 0 : _editingTemplate.TemplateID,
                TemplateCode = _editingTemplate == null ? null : _editingTemplate.TemplateCode,
                Name = (_txtName.Text ?? string.Empty).Trim(),
                DocKind = (byte)(Math.Max(0, _cboDocKind.SelectedIndex) + 1),
                ActivityCode = ActivityCodes[Math.Max(0, _cboTemplateActivity.SelectedIndex)],
                Direction = _cboDirection.SelectedIndex > 0 ? (ContractDirection?)(ContractDirection)_cboDirection.SelectedIndex : null,
                Language = UiStrings.ArabicLanguageCode(),
                Body = _editingTemplateBody,
                BodyFormat = _editingTemplateBodyFormat,
                NumberActivityCode = (_txtNumberAct.Text ?? string.Empty).Trim(),
                IsSystem = _editingTemplate == null ? false : _editingTemplate.IsSystem,
                IsActive = _editingTemplate == null ? true : _editingTemplate.IsActive,
                SortOrder = (int)FormKit.ParseUserDecimal(_txtSort.Text, 0)
            };
            // An empty activity code is stored as null, meaning any activity.
            if (string.IsNullOrEmpty(result.ActivityCode)) result.ActivityCode = null;
            // For non-contract kinds the hidden defaults and fields controls are ignored: an
            // existing template keeps its stored JSON unchanged, and a new one gets null.
            if (result.DocKind != 1)
            {
                // خارج العقود: لا افتراضات ولا حقول نشاط ولا جدول دفعات
                result.DefaultsJson = _editingTemplate == null ? null : _editingTemplate.DefaultsJson;
                result.FieldsSchemaJson = _editingTemplate == null ? null : _editingTemplate.FieldsSchemaJson;
                return result;
            }
            // Defaults are validated before fields, so only the first failing section's error is
            // reported.
            var defaults = ReadDefaultsFromEditor(out error);
            if (defaults == null) return null;
            var specs = ReadFieldsFromEditor(out error);
            if (specs == null) return null;
            result.DefaultsJson = defaults.ToJson(_defaultsBase);
            result.FieldsSchemaJson = ContractCustomFieldSpec.SerializeSchema(specs);
            return result;
        }

        /// <summary>
        /// Reads the defaults controls into a ContractTemplateDefaults, returning null with an
        /// error at the first invalid value. Blank numeric boxes leave their value unset.
        /// </summary>
        private ContractTemplateDefaults ReadDefaultsFromEditor(out string error)
        {
            var d = new ContractTemplateDefaults();
            error = null;
            // Combo index 0 (no default) leaves the property null; index n is cast to the enum
            // value n.
            if (_cboDefRecognition.SelectedIndex > 0) d.RecognitionMode = (ContractRecognitionMode)_cboDefRecognition.SelectedIndex;
            if (_cboDefPricing.SelectedIndex > 0) d.PricingMode = (ContractPricingMode)_cboDefPricing.SelectedIndex;
            if (_cboDefWarrantyStart.SelectedIndex > 0) d.WarrantyStartTrigger = (ContractWarrantyStartTrigger)_cboDefWarrantyStart.SelectedIndex;
            decimal? v;
            // Percent defaults must lie in 0 to 100, and penalty per day only has to be
            // non-negative. TryDecimal focuses the offending box.
            if (!TryDecimal(_txtDefAdvance, UiStrings.AdvancePercentCaption(), decimal.Zero, 100, out v, out error)) return null;
            d.AdvancePercent = v;
            if (!TryDecimal(_txtDefAdvanceRecovery, UiStrings.AdvanceRecoveryCaption(), decimal.Zero, 100, out v, out error)) return null;
            d.AdvanceRecoveryPercent = v;
            if (!TryDecimal(_txtDefRetention, UiStrings.RetentionCaption(), decimal.Zero, 100, out v, out error)) return null;
            d.RetentionPercent = v;
            if (!TryDecimal(_txtDefPenaltyPerDay, UiStrings.PenaltyPerDayCaption(), decimal.Zero, null, out v, out error)) return null;
            d.PenaltyPerDay = v;
            if (!TryDecimal(_txtDefPenaltyCap, UiStrings.PenaltyCapCaption(), decimal.Zero, 100, out v, out error)) return null;
            d.PenaltyCapPercent = v;
            // Warranty months must be within 0 to 600 and whole. Example: "12.5" passes the range
            // check but is rejected on the next line.
            if (!TryDecimal(_txtDefWarrantyMonths, UiStrings.WarrantyMonthsLabel(), decimal.Zero, 600, out v, out error)) return null;
            if (v.HasValue && v.Value != decimal.Truncate(v.Value)) { error = UiStrings.WarrantyMonthsWholeMessage(); _txtDefWarrantyMonths.Focus(); return null; }
            d.WarrantyMonths = v.HasValue ? (int?)v.Value : null;

            // Each milestone must have a valid percent or a carried-over amount, and the percent
            // rows must add up to 100. Error messages use the 1-based row number.
            var total = decimal.Zero;
            bool hasPercent = false;
            for (int i = 0; i < _milestones.Count; i++)
            {
                var row = _milestones[i];
                var index = (i + 1).ToString(CultureInfo.InvariantCulture);
                var m = new ContractMilestoneSpec
                {
                    Title = (row.Title ?? string.Empty).Trim(),
                    TriggerType = TriggerValue(row.TriggerName),
                    IsAdvance = row.IsAdvance
                };
                // A percent must be above 0 and at most 100, and when percent text is present it
                // overrides any hidden Amount. Without percent text, the row's Amount is used, and
                // a row with neither is an error.
                if (!string.IsNullOrWhiteSpace(row.PercentText))
                {
                    decimal pc;
                    if (!FormKit.TryParseUserDecimal(row.PercentText, out pc) || pc <= 0 || pc > 100)
                    { error = UiStrings.MilestonePercentErrorPrefix() + index + UiStrings.MilestonePercentErrorSuffix(); return null; }
                    m.Percent = pc;
                    total += pc;
                    hasPercent = true;
                }
                else if (row.Amount.HasValue) m.Amount = row.Amount;
                else { error = UiStrings.MilestoneValueErrorPrefix() + index + UiStrings.MilestoneValueErrorSuffix(); return null; }
                // Due days are optional; when present they must be a whole number from 0 to 3650.
                if (!string.IsNullOrWhiteSpace(row.DaysText))
                {
                    decimal days;
                    if (!FormKit.TryParseUserDecimal(row.DaysText, out days) || days < 0 || days > 3650 || days != decimal.Truncate(days))
                    { error = UiStrings.MilestoneDaysErrorPrefix() + index + UiStrings.MilestoneDaysErrorSuffix(); return null; }
                    m.DueAfterDays = (int)days;
                }
                d.Milestones.Add(m);
            }
            // Checked only when at least one row has a percent. Example: 30 + 30 + 40 passes,
            // while 30 + 30 + 30 fails and reports a total of 90. Rows with amounts only are never
            // checked against a total.
            if (hasPercent && Math.Abs(total - 100) > 0.0001m)
            { error = UiStrings.MilestonesTotalErrorPrefix() + total.ToString(UiStrings.DecimalFormat(), CultureInfo.InvariantCulture) + UiStrings.MilestonesTotalErrorSuffix(); return null; }
            return d;
        }

        /// <summary>
        /// Validates and converts the field rows in order: labels are trimmed and required,
        /// duplicate labels are rejected, type names are mapped to codes, and select fields must
        /// have at least one option.
        /// </summary>
        private List<ContractCustomFieldSpec> ReadFieldsFromEditor(out string error)
        {
            error = null;
            // Keys are filled in before the rows are read, so every spec with a label has a key.
            EnsureFieldKeys();
            var specs = new List<ContractCustomFieldSpec>();
            // Duplicate check is ordinal and so case-sensitive: "Area" and "area" count as
            // different labels.
            var seenLabels = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < _fields.Count; i++)
            {
                var row = _fields[i];
                var label = (row.Label ?? string.Empty).Trim();
                var index = (i + 1).ToString(CultureInfo.InvariantCulture);
                if (label.Length == 0) { error = UiStrings.FieldLabelErrorPrefix() + index + UiStrings.FieldLabelErrorSuffix(); return null; }
                if (!seenLabels.Add(label)) { error = UiStrings.DuplicateFieldErrorPrefix() + label + UiStrings.DuplicateFieldErrorSuffix(); return null; }
                var spec = new ContractCustomFieldSpec
                {
                    Key = row.Key,
                    Label = label,
                    Type = FieldTypeCode(row.TypeName),
                    Required = row.Required
                };
                foreach (var opt in SplitOptions(row.OptionsText)) spec.Options.Add(opt);
                // A select field with an empty or all-separator options cell fails here.
                if (spec.Type == UiStrings.SelectFieldType() && spec.Options.Count == 0)
                { error = UiStrings.MissingOptionsErrorPrefix() + label + UiStrings.MissingOptionsErrorSuffix(); return null; }
                specs.Add(spec);
            }
            return specs;
        }

        /// <summary>
        /// Assigns a key to each row that has a label but no key yet. Existing keys are never
        /// changed, so renaming a label later keeps the old key.
        /// </summary>
        private void EnsureFieldKeys()
        {
            var used = new List<string>();
            // All existing keys are collected first, so every key generated below is made with the
            // full set of taken keys known.
            foreach (var row in _fields) { if (!string.IsNullOrWhiteSpace(row.Key)) used.Add(row.Key); }
            foreach (var row in _fields)
            {
                // Each new key is added to the used list before the next row, so later rows see
                // the keys generated earlier in this pass.
                if (string.IsNullOrWhiteSpace(row.Key) && !string.IsNullOrWhiteSpace(row.Label))
                {
                    row.Key = ContractCustomFieldSpec.MakeKey(row.Label, used);
                    used.Add(row.Key);
                }
            }
        }

        /// <summary>
        /// Splits an options cell on Arabic or Latin commas and semicolons and on line breaks,
        /// trims each part, and drops empty parts and exact repeats. Example: "A, B، A" yields "A"
        /// and "B".
        /// </summary>
        private static IEnumerable<string> SplitOptions(string text)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var parts = (text ?? string.Empty).Split(new[] { '،', ',', ';', '؛', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                var value = part.Trim();
                if (value.Length > 0 && seen.Add(value)) yield return value;
            }
        }

        /// <summary>
        /// Parses an optional decimal from a text box. Blank text succeeds with a null value; a
        /// value outside min..max (or below min when max is null) fails with a labeled message and
        /// focuses the box.
        /// </summary>
        private static bool TryDecimal(System.Windows.Controls.TextBox box, string label, decimal min, decimal? max, out decimal? value, out string error)
        {
            value = null;
            error = null;
            var text = (box.Text ?? string.Empty).Trim();
            // A blank box means "no value", not zero.
            if (text.Length == 0) return true;
            decimal parsed;
            // Example: "150" in a 0–100 box fails with the between-range message; with no max,
            // "-5" fails with the non-negative message.
            if (!FormKit.TryParseUserDecimal(text, out parsed) || parsed < min || (max.HasValue && parsed > max.Value))
            {
                error = max.HasValue ? UiStrings.ValueErrorPrefix() + label + UiStrings.RangeErrorBetween() + FormatDecimal(min) + UiStrings.RangeErrorAnd() + FormatDecimal(max) + UiStrings.RangeErrorSuffix() : UiStrings.ValueErrorPrefix() + label + UiStrings.NonNegativeErrorSuffix();
                box.Focus();
                return false;
            }
            value = parsed;
            return true;
        }

        #endregion

        #region أفعال القوالب والبنود

        /// <summary>
        /// Opens the modal body editor with the current body, its format and the current field
        /// keys. An accepted non-empty result replaces the in-memory body, which is stored only
        /// when Save is pressed.
        /// </summary>
        private void OnTemplateOpenBodyEditor()
        {
            CommitPendingGridEdits();
            // Keys are generated first so that fields added since the last save are also passed to
            // the editor.
            EnsureFieldKeys();
            var keys = new List<string>();
            foreach (var row in _fields) { if (!string.IsNullOrWhiteSpace(row.Key)) keys.Add(row.Key); }
            var name = (_txtName.Text ?? string.Empty).Trim();
            // The dialog is owned by the host form and disposed when this block ends.
            using (var editor = new FrmContractBodyEditor(ContractBodyEditorMode.Template, _editingTemplateBody, _editingTemplateBodyFormat, UiStrings.BodyEditorTitlePrefix() + (name.Length > 0 ? name : UiStrings.NewTemplateText()), keys))
            {
                // Cancelling, or accepting an empty body, leaves the current body and format as
                // they were.
                if (editor.ShowDialog(_owner) != System.Windows.Forms.DialogResult.OK || string.IsNullOrEmpty(editor.ResultBody)) return;
                _editingTemplateBody = editor.ResultBody;
                _editingTemplateBodyFormat = UiStrings.RtfTextFormat();
                _toast.Show(UiStrings.BodyUpdatedMessage(), true);
            }
        }

        /// <summary>
        /// Validates the editor, saves through the store and shows the result. On success it shows
        /// any warnings, reloads both lists and reselects the saved template by ID.
        /// </summary>
        private void OnTemplateSave()
        {
            string error;
            // A validation failure shows its message and stops before the store is called.
            var t = ReadTemplateFromEditor(out error);
            if (t == null) { _toast.Show(error, false); return; }
            var r = _store.SaveTemplate(t);
            _toast.Show(r.Message, r.Success);
            if (!r.Success) return;
            // Warnings are shown as separate toasts after the main success message.
            foreach (var w in r.Warnings) _toast.Show(w, true);
            Reload();
            // For a new template whose ID is still 0 at this point, FocusTemplateRow does nothing.
            FocusTemplateRow(t.TemplateID);
        }

        /// <summary>
        /// Flips the selected template's active flag in the store, then reloads and reselects it.
        /// </summary>
        private void OnTemplateToggle()
        {
            var t = SelectedTemplate();
            if (t == null) { _toast.Show(UiStrings.SelectTemplateMessage(), false); return; }
            // The new state is the negation of the flag cached from the last reload.
            var r = _store.SetTemplateActive(t.TemplateID, !t.IsActive);
            _toast.Show(r.Message, r.Success);
            if (r.Success) { Reload(); FocusTemplateRow(t.TemplateID); }
        }

        /// <summary>
        /// Asks the store to duplicate the selected template and, on success, selects the row whose
        /// ID the result returns in TextID.
        /// </summary>
        private void OnTemplateCopy()
        {
            var t = SelectedTemplate();
            if (t == null) { _toast.Show(UiStrings.SelectTemplateMessage(), false); return; }
            var r = _store.DuplicateTemplate(t.TemplateID);
            _toast.Show(r.Message, r.Success);
            // The copy is focused only if it passes the current filters.
            if (r.Success) { Reload(); FocusTemplateRow(r.TextID); }
        }

        /// <summary>
        /// Deletes the selected template after a confirmation dialog that names it; cancelling the
        /// dialog does nothing.
        /// </summary>
        private void OnTemplateDelete()
        {
            var t = SelectedTemplate();
            if (t == null) { _toast.Show(UiStrings.SelectTemplateMessage(), false); return; }
            if (!MelroliaDialogs.Confirm(_owner, UiStrings.DeleteTemplateTitle(),
                UiStrings.DeleteTemplatePrompt() + (t.Name ?? string.Empty) + UiStrings.DeletePromptSuffix(),
                UiStrings.ConfirmDeleteText(), UiStrings.CancelText(), false, false)) return;
            var r = _store.DeleteTemplate(t.TemplateID);
            _toast.Show(r.Message, r.Success);
            // The editor is cleared before the reload so it does not keep showing the deleted
            // template.
            if (r.Success) { LoadTemplateIntoEditor(null); Reload(); }
        }

        /// <summary>
        /// Selects the row with the given template ID in the currently filtered list. IDs of 0 or
        /// below and rows hidden by the filters are ignored; for example, a template just made
        /// inactive under the "active" filter is not selected.
        /// </summary>
        private void FocusTemplateRow(int id)
        {
            if (id <= 0) return;
            // ItemsSource is always the List<TemplateRow> set by ApplyTemplateFilter; the null
            // check covers the time before the first filter pass.
            var rows = _gridTemplates.ItemsSource as List<TemplateRow>;
            if (rows == null) return;
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i].Template.TemplateID == id) { _gridTemplates.SelectedIndex = i; return; }
            }
        }

        /// <summary>
        /// Clearing the selection might not raise SelectionChanged, so the editor is reset
        /// explicitly as well.
        /// </summary>
        private void NewClause()
        {
            _gridClauses.SelectedIndex = -1;
            LoadClauseIntoEditor(null);
        }

        /// <summary>
        /// Copies a clause (or null for a new one) into the editor. An unknown category or activity
        /// code falls back to index 0.
        /// </summary>
        private void LoadClauseIntoEditor(ContractClause c)
        {
            _editingClause = c;
            _lblClauseEditing.Text = c == null ? UiStrings.NewClauseText() : UiStrings.EditingPrefix() + (c.Title ?? string.Empty);
            _txtClauseTitle.Text = c == null ? string.Empty : (c.Title ?? string.Empty);
            _txtClauseSort.Text = (c == null ? 0 : c.SortOrder).ToString(CultureInfo.InvariantCulture);
            // RTF bodies are shown as plain text, so saving writes the body back in plain-text
            // format.
            _txtClauseBody.Text = c == null ? string.Empty : ContractTextFormats.IsRtf(c.BodyFormat) ? ContractTextService.RtfToPlain(c.Body) : (c.Body ?? string.Empty);
            _cboClauseCat.SelectedIndex = ClauseCategoryIndex(c == null ? null : c.Category);
            _cboClauseActivity.SelectedIndex = ActivityIndex(c == null ? null : c.ActivityCode);
        }

        /// <summary>
        /// IndexOf results below 0 (unknown or null codes) become 0, the first category.
        /// </summary>
        private static int ClauseCategoryIndex(string code)
        {
            return Math.Max(0, ContractClauseCategories.IndexOf(code));
        }

        /// <summary>
        /// Builds the clause directly from the controls, without local validation, and leaves
        /// checking to the store. On success it reloads and reselects the clause by ID.
        /// </summary>
        private void OnClauseSave()
        {
            // The body is always saved as plain text, and identity, system and active flags are
            // carried over from the clause being edited.
            var c = new ContractClause
            {
                ClauseID = _editingClause == null ? 0 : _editingClause.ClauseID,
                ClauseCode = _editingClause == null ? null : _editingClause.ClauseCode,
                Title = (_txtClauseTitle.Text ?? string.Empty).Trim(),
                Category = ClauseCategoryCodes[Math.Max(0, _cboClauseCat.SelectedIndex)],
                ActivityCode = ActivityCodes[Math.Max(0, _cboClauseActivity.SelectedIndex)],
                Body = _txtClauseBody.Text ?? string.Empty,
                BodyFormat = UiStrings.PlainTextFormat(),
                IsSystem = _editingClause == null ? false : _editingClause.IsSystem,
                IsActive = _editingClause == null ? true : _editingClause.IsActive,
                SortOrder = (int)FormKit.ParseUserDecimal(_txtClauseSort.Text, 0)
            };
            // An empty activity code is stored as null, meaning any activity.
            if (string.IsNullOrEmpty(c.ActivityCode)) c.ActivityCode = null;
            var r = _store.SaveClause(c);
            _toast.Show(r.Message, r.Success);
            if (!r.Success) return;
            Reload();
            // A new clause whose ClauseID is still 0 is not reselected, because FocusClauseRow
            // ignores IDs of 0 or below.
            FocusClauseRow(c.ClauseID);
        }

        private void OnClauseToggle()
        {
            var c = SelectedClause();
            if (c == null) { _toast.Show(UiStrings.SelectClauseMessage(), false); return; }
            // Sends the negation of the active flag cached from the last reload.
            var r = _store.SetClauseActive(c.ClauseID, !c.IsActive);
            _toast.Show(r.Message, r.Success);
            if (r.Success) { Reload(); FocusClauseRow(c.ClauseID); }
        }

        private void OnClauseCopy()
        {
            var c = SelectedClause();
            if (c == null) { _toast.Show(UiStrings.SelectClauseMessage(), false); return; }
            var r = _store.DuplicateClause(c.ClauseID);
            _toast.Show(r.Message, r.Success);
            if (r.Success) { Reload(); FocusClauseRow(r.TextID); }
        }

        /// <summary>
        /// Deletes the selected clause after a confirmation naming its title; cancelling does
        /// nothing.
        /// </summary>
        private void OnClauseDelete()
        {
            var c = SelectedClause();
            if (c == null) { _toast.Show(UiStrings.SelectClauseMessage(), false); return; }
            if (!MelroliaDialogs.Confirm(_owner, UiStrings.DeleteClauseTitle(),
                UiStrings.DeleteClausePrompt() + (c.Title ?? string.Empty) + UiStrings.DeletePromptSuffix(),
                UiStrings.ConfirmDeleteText(), UiStrings.CancelText(), false, false)) return;
            var r = _store.DeleteClause(c.ClauseID);
            _toast.Show(r.Message, r.Success);
            // The editor is cleared before the reload so it does not keep showing the deleted
            // clause.
            if (r.Success) { LoadClauseIntoEditor(null); Reload(); }
        }

        /// <summary>
        /// Same lookup as FocusTemplateRow over the filtered clause rows; hidden rows and IDs of 0
        /// or below are ignored.
        /// </summary>
        private void FocusClauseRow(int id)
        {
            if (id <= 0) return;
            var rows = _gridClauses.ItemsSource as List<ClauseRow>;
            if (rows == null) return;
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i].Clause.ClauseID == id) { _gridClauses.SelectedIndex = i; return; }
            }
        }

        #endregion

        #region شبكتا الافتراضات والحقول

        /// <summary>
        /// Appends a milestone named by its position, triggered by Event, with a suggested percent
        /// equal to what is still missing from 100, then selects it and scrolls to it.
        /// </summary>
        private void AddMilestoneRow()
        {
            // Committing first makes sure the value still being typed counts toward the remaining
            // percent.
            CommitPendingGridEdits();
            // النسبة المقترحة لسطر جديد = ما بقي من 100 (إن وُجد)
            decimal total = decimal.Zero;
            foreach (var row in _milestones)
            {
                decimal v;
                if (FormKit.TryParseUserDecimal(row.PercentText, out v)) total += v;
            }
            // Unparseable percent cells are skipped. Example: rows of 30 and 45 give a new row
            // with 25; a total of 100 or more leaves the new row's percent blank.
            var remaining = 100 - total;
            var row2 = new MilestoneRow
            {
                Title = UiStrings.MilestoneTitlePrefix() + (_milestones.Count + 1).ToString(CultureInfo.InvariantCulture),
                TriggerName = TriggerName(ContractMilestoneTrigger.Event),
                PercentText = remaining > 0 ? FormatDecimal(remaining) : string.Empty
            };
            _milestones.Add(row2);
            _gridMilestones.SelectedItem = row2;
            _gridMilestones.ScrollIntoView(row2);
            UpdateMilestonesTotal();
        }

        /// <summary>
        /// Appends a blank field row with the first type name (text); its key is generated only
        /// later, once a label exists.
        /// </summary>
        private void AddFieldRow()
        {
            CommitPendingGridEdits();
            var row = new FieldRow { Label = string.Empty, TypeName = FieldTypeNames[0] };
            _fields.Add(row);
            _gridFields.SelectedItem = row;
            _gridFields.ScrollIntoView(row);
        }

        /// <summary>
        /// Removes the selected row from either grid's collection, or shows the given message when
        /// nothing is selected.
        /// </summary>
        private void DeleteSelected<T>(System.Windows.Controls.DataGrid grid, ObservableCollection<T> source, string missing) where T : class
        {
            CommitPendingGridEdits();
            var row = grid.SelectedItem as T;
            if (row == null) { _toast.Show(missing, false); return; }
            source.Remove(row);
            // The milestone total is recomputed even after a field row is removed; doing so has no
            // effect on the fields grid.
            UpdateMilestonesTotal();
        }

        /// <summary>
        /// Moves the selected row one place up (-1) or down (+1) within its collection and keeps it
        /// selected.
        /// </summary>
        private void MoveSelected<T>(System.Windows.Controls.DataGrid grid, ObservableCollection<T> source, int direction) where T : class
        {
            CommitPendingGridEdits();
            var row = grid.SelectedItem as T;
            if (row == null) return;
            int from = source.IndexOf(row);
            int to = from + direction;
            // Moving the first row up or the last row down does nothing.
            if (from < 0 || to < 0 || to >= source.Count) return;
            source.Move(from, to);
            // Selection is set again on the same row object after the move.
            grid.SelectedItem = row;
        }

        /// <summary>
        /// Shows the sum of all parseable percent cells in green when it is 100 within 0.0001, or
        /// when no cell has a percent, and otherwise in red with a mismatch note. Empty lists get a
        /// muted "no milestones" text.
        /// </summary>
        private void UpdateMilestonesTotal()
        {
            if (_lblMilestonesTotal == null) return;
            if (_milestones.Count == 0)
            {
                _lblMilestonesTotal.Text = UiStrings.NoMilestonesText();
                _lblMilestonesTotal.Foreground = FormKit.MutedBrush();
                return;
            }
            decimal total = decimal.Zero;
            bool any = false;
            foreach (var row in _milestones)
            {
                decimal v;
                if (FormKit.TryParseUserDecimal(row.PercentText, out v)) { total += v; any = true; }
            }
            // Example: 50 and 49.99995 pass, since the difference is 0.00005; 50 and 49.9 fail.
            bool ok = !any || Math.Abs(total - 100) <= 0.0001m;
            _lblMilestonesTotal.Text = UiStrings.MilestonesTotalPrefix() + total.ToString(UiStrings.DecimalFormat(), CultureInfo.InvariantCulture) + UiStrings.PercentSuffix() + (ok ? UiStrings.EmptyValueText() : UiStrings.MilestonesTotalMismatchText());
            _lblMilestonesTotal.Foreground = ok ? FormKit.SuccessBrush() : FormKit.DangerBrush();
        }

        #endregion

        #region تحويلات

        /// <summary>
        /// Index 0 gets the "any activity" label, and every other code is translated, keeping the
        /// array parallel to ActivityCodes.
        /// </summary>
        private static string[] BuildActivityNames()
        {
            var names = new string[ActivityCodes.Length];
            names[0] = UiStrings.AnyActivityText();
            for (int i = 1; i < ActivityCodes.Length; i++) names[i] = ContractActivityCodes.ToArabic(ActivityCodes[i]);
            return names;
        }

        private static string[] BuildTriggerNames()
        {
            var names = new string[TriggerValues.Length];
            for (int i = 0; i < TriggerValues.Length; i++) names[i] = ContractDisplay.MilestoneTriggerName(TriggerValues[i]);
            return names;
        }

        /// <summary>
        /// Maps a trigger to its display name; an unknown value falls back to the name at index 1,
        /// FixedDate.
        /// </summary>
        private static string TriggerName(ContractMilestoneTrigger t)
        {
            for (int i = 0; i < TriggerValues.Length; i++) if (TriggerValues[i] == t) return TriggerNames[i];
            return TriggerNames[1];
        }

        /// <summary>
        /// Maps a display name back by exact match; an unknown or null name gives FixedDate,
        /// matching the fallback used in TriggerName.
        /// </summary>
        private static ContractMilestoneTrigger TriggerValue(string name)
        {
            for (int i = 0; i < TriggerNames.Length; i++) if (string.Equals(TriggerNames[i], name, StringComparison.Ordinal)) return TriggerValues[i];
            return ContractMilestoneTrigger.FixedDate;
        }

        /// <summary>
        /// The stored code is normalized before lookup, and an unrecognized type shows as the first
        /// name (text).
        /// </summary>
        private static string FieldTypeName(string code)
        {
            var t = ContractCustomFieldSpec.NormalizeType(code);
            for (int i = 0; i < FieldTypeCodes.Length; i++) if (FieldTypeCodes[i] == t) return FieldTypeNames[i];
            return FieldTypeNames[0];
        }

        /// <summary>
        /// An unrecognized name or a null name is saved as the text type.
        /// </summary>
        private static string FieldTypeCode(string name)
        {
            for (int i = 0; i < FieldTypeNames.Length; i++) if (string.Equals(FieldTypeNames[i], name, StringComparison.Ordinal)) return FieldTypeCodes[i];
            return UiStrings.TextFieldType();
        }

        /// <summary>
        /// Formats with the shared decimal format in the invariant culture; a null value becomes
        /// blank text, which TryDecimal reads back as "no value".
        /// </summary>
        private static string FormatDecimal(decimal? value)
        {
            return value.HasValue ? value.Value.ToString(UiStrings.DecimalFormat(), CultureInfo.InvariantCulture) : string.Empty;
        }

        #endregion
    }
}
