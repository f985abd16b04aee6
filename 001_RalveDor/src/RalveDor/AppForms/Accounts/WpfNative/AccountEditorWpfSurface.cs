/*
 * Builds a WPF editor control, entirely in code, for creating or editing one chart-of-accounts
 * entry, and keeps its controls in step with an AccountsNativeEditorModel. A host constructs it
 * with a permission record and then calls InitializeNewAsync or InitializeEditAsync. Those methods
 * load lookups and the model on a worker thread and bind the model into the controls. Changing the
 * parent or the main-account flag asks the repository for parent defaults and a fresh child code
 * for new accounts, or for a move-plan preview for existing ones; counter fields discard results
 * that arrive after a newer request. Saving validates the fields, confirms any move, writes
 * through the repository, and then closes, rebinds a fresh model, or asks to activate a hidden
 * chart family and retries once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App;
using ItemEditor;
using RalveDor.AppClasses.Accounts;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Accounts.WpfNative
{
    /// <summary>
    /// نموذج الحساب الحديث المشترك بين الأنواع. كل القراءة والكتابة
    /// تمر عبر <see cref="AccountsNativeRepository"/>. يضم الأساس والأسماء والأرقام والحدود،
    /// ويعرض حقول الطرف والسعر فقط لحسابات الذمم.
    /// </summary>
    public sealed class AccountEditorWpfSurface : UserControl
    {
        /// <summary>
        /// Checked only in SaveAndCloseAsync. A null record blocks every save, just as a missing
        /// add or edit right does.
        /// </summary>
        private readonly PermissionRecord _pr;
        /// <summary>
        /// One repository instance serves lookups, defaults, code building, move planning and
        /// saving. Its blocking calls are wrapped in Task.Run, and the arguments are captured
        /// first, so the UI thread only awaits them.
        /// </summary>
        private readonly AccountsNativeRepository _service = new AccountsNativeRepository();
        /// <summary>
        /// Attached to the whole control in the constructor. It is reset after every bind and every
        /// successful save, so values filled in by code form the clean baseline that CanClose
        /// compares against.
        /// </summary>
        private readonly MelroliaDirtyTracker _tracker = new MelroliaDirtyTracker(Localization2.UiStrings.UG());
        /// <summary>
        /// True while BindEditor or RevertParentSelection pushes model values into controls. The
        /// parent, main-flag and nature handlers return early when it is set, so those writes do
        /// not start lookups, code reassignment or opening-side hints.
        /// </summary>
        private bool _bindingEditor;
        /// <summary>
        /// The model being edited. BindEditor replaces it, and handlers change it piece by piece.
        /// ReadEditorFromForm copies every control into it just before a save.
        /// </summary>
        private AccountsNativeEditorModel _editor = new AccountsNativeEditorModel();
        /// <summary>
        /// Result of the last ReloadParentListAsync. When editing, its Accounts list decides
        /// whether the parent list must be reloaded to include the current parent.
        /// UpdateSummaryStrip looks up category names in its Categories list.
        /// </summary>
        private AccountsNativeLookups _lookups = new AccountsNativeLookups();

        /// <summary>
        /// The control fields are assigned through out parameters while BuildContent runs in the
        /// constructor. The helpers that touch them still null-check each one before use.
        /// </summary>
        private TextBox _txtCode;
        private TextBox _txtName;
        private TextBox _txtPhone;
        private TextBox _txtEmail;
        private TextBox _txtAddress;
        private TextBox _txtContact;
        private TextBox _txtNotes;
        private TextBox _txtOpening;
        private TextBox _txtCredit;

        private ComboBox _cmbRelatedParty;
        private TextBox _txtRelatedNote;
        private Border _relatedSection;

        private ComboBox _cmbParent;
        private ComboBox _cmbPriceTier;
        private ComboBox _cmbCurrencyPolicy;
        private ComboBox _cmbDefaultCurrency;
        private ComboBox _cmbDefaultCostCenter;
        private ComboBox _cmbAccountType;
        private ComboBox _cmbAccountCategory;
        private ComboBox _cmbNature;
        private ComboBox _cmbOpeningSide;
        private CheckBox _chkMain;
        private CheckBox _chkIsMonetary;
        private CheckBox _chkAllowRevaluation;
        private TextBlock _txtMode;
        private TextBlock _txtStatus;
        private TextBlock _txtOpeningHint;
        private TextBlock _txtCodeHint;
        private TextBlock _txtTypeSummary;
        private TextBlock _txtNatureSummary;
        private TextBlock _txtCatSummary;
        private TextBlock _txtLevelSummary;
        private TextBlock _txtFamilySummary;
        private Border _partySection;
        private Border _priceTierSection;
        private Border _advancedSection;
        private Border _notesSection;
        private Button _btnSave;
        private Button _btnSaveNew;

        /// <summary>
        /// Snapshot taken in BindEditor and refreshed after a saved move.
        /// RestoreOriginalCodeDisplay writes these values back when a move preview is abandoned or
        /// fails, so the model and the summary strip return to the stored position.
        /// </summary>
        private string _originalCode = string.Empty;
        private string _originalAccountType = string.Empty;
        private int _originalDMType;
        private int _originalAccountCatID;
        private string _originalUasFamily = string.Empty;
        /// <summary>يبطل نتيجة الأب عند طلبات متتالية قبل اكتمالها.</summary>
        private int _parentDefaultsToken;
        /// <summary>أب العقدة المحمّلة/المحفوظة من قاعدة البيانات — مقارنة النقل عند الحفظ.</summary>
        private int _originalParentId;
        /// <summary>أب تم تأكيد نقله في الجلسة الحالية (يمنع الحوار المكرر عند تكرار الحفظ).</summary>
        private int _moveConfirmedForParent;
        /// <summary>يبطل معاينة رمز النقل عند تبديل الأب بسرعة قبل عودة الاستعلام.</summary>
        private int _previewSequence;
        /// <summary>إعادة الحفظ بعد تفعيل عائلة الفئة تتم مرة واحدة.</summary>
        private bool _familyActivationRetried;

        /// <summary>هل حُفظ حساب فعلًا خلال جلسة النموذج.</summary>
        public bool SavedAnything { get; private set; }
        /// <summary>
        /// Exposes the same tracker instance that this control attaches to and resets.
        /// </summary>
        public MelroliaDirtyTracker Tracker => _tracker;
        /// <summary>
        /// Saved is raised after each successful repository save, before the status text is built
        /// and before closing or rebinding. CloseRequested is raised by Escape, by Cancel, and by a
        /// finished save that does not stay for another entry.
        /// </summary>
        public event Action Saved;
        public event Action CloseRequested;

        /// <summary>
        /// Preferences load before anything else because BuildContent and the visibility rules read
        /// AccountSettings. The whole control tree is built next. Only then is the tracker attached
        /// and reset, so the empty controls count as unchanged.
        /// </summary>
        public AccountEditorWpfSurface(PermissionRecord pr)
        {
            _pr = pr;
            AccountSettings.LoadPreferences();
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            FontFamily = new System.Windows.Media.FontFamily(Localization2.UiStrings.Gjh());
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(246, 248, 252));
            Content = BuildContent();
            // The tracker is attached after Content is set, so it can see the built controls. It
            // is reset right away to mark that starting state as clean.
            _tracker.Attach(this);
            _tracker.Reset();
            // Enter moves focus to the next field. The PreviewKeyDown handler adds the F3, F2 and
            // Escape shortcuts on top of that.
            FormKit.EnableEnterMovesNext(this);
            PreviewKeyDown += OnPreviewKeyDown;
        }

        /// <summary>حساب جديد تحت حساب أب.</summary>
        public async Task InitializeNewAsync(int parentId)
        {
            await RunDbAsync(async () =>
            {
                // The requested parent is passed to LoadLookups as the id to keep, so it can
                // appear in the parent combo before BindEditor selects it.
                await ReloadParentListAsync(parentId);
                // The model comes from the repository on a worker thread. BindEditor then pushes
                // it into the controls with the change handlers muted.
                _editor = await Task.Run(() => _service.CreateAccountModel(parentId));
                BindEditor(_editor);
                // A child code is generated only when a parent was given. With parentId 0 the code
                // box keeps the bound value, and a different status message is shown.
                if (parentId > 0)
                {
                    await ReassignCodeForCurrentParent();
                }
                // The tracker is reset after the code is generated, so the generated code is part
                // of the clean baseline.
                _tracker.Reset();
                SetStatus(parentId > 0 ? Messages.MessageTexts.Bjt() : Messages.MessageTexts.BjT());
            }, Messages.MessageTexts.afH(), Messages.MessageTexts.afh());
        }

        /// <summary>تحرير حساب موجود.</summary>
        public async Task InitializeEditAsync(int accountId)
        {
            await RunDbAsync(async () =>
            {
                // The first load keeps no parent because the model is not read yet. A second load
                // that keeps the model's parent happens only when that parent is missing from the
                // first list, so BindEditor can select it.
                await ReloadParentListAsync(0);
                AccountsNativeEditorModel model = await Task.Run(() => _service.LoadAccountModel(accountId));
                if (model != null && model.ParentAccountID > 0 && _lookups != null
                    && !_lookups.Accounts.Any(o => o.Id == model.ParentAccountID))
                {
                    await ReloadParentListAsync(model.ParentAccountID);
                }
                BindEditor(model);
                _tracker.Reset();
                SetStatus(Messages.MessageTexts.BjU());
            }, Messages.MessageTexts.afg(), Localization2.UiStrings.IDO());
        }

        /// <summary>
        /// Returns true without prompting when nothing changed. Otherwise it returns the answer
        /// from the confirmation dialog.
        /// </summary>
        public bool CanClose()
        {
            if (!_tracker.IsDirty)
            {
                return true;
            }
            return MelroliaDialogs.Confirm(this, Localization2.UiStrings.ENL(), Localization2.UiStrings.IMe(),
                Localization2.UiStrings.Bgc(), Localization2.UiStrings.IMF(), false, true);
        }

        /// <summary>
        /// Async void because it is an event handler. Each shortcut fires only with no modifier
        /// keys. Handled is set before any await so the key goes no further. The IsEnabled checks
        /// stop F3 or F2 from starting a second save while UpdatePreviewButtons has the buttons
        /// disabled.
        /// </summary>
        private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F3 && Keyboard.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                if (_btnSave != null && _btnSave.IsEnabled)
                {
                    await SaveAndCloseAsync(false);
                }
            }
            else if (e.Key == Key.F2 && Keyboard.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                if (_btnSaveNew != null && _btnSaveNew.IsEnabled)
                {
                    await SaveAndCloseAsync(true);
                }
            }
            else if (e.Key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                RequestClose();
            }
        }

        /// <summary>
        /// The header docks at the top and the footer at the bottom before the content panel is
        /// added. A DockPanel gives its last child the remaining space, so the scrolling form fills
        /// whatever is left between them.
        /// </summary>
        private UIElement BuildContent()
        {
            DockPanel root = new DockPanel
            {
                Margin = new Thickness(14)
            };

            Grid header = new Grid
            {
                Margin = new Thickness(2, 0, 2, 10)
            };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _txtMode = new TextBlock
            {
                Text = Localization2.UiStrings.anF(),
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes(),
                VerticalAlignment = VerticalAlignment.Center
            };
            header.Children.Add(_txtMode);

            // The settings button opens the preferences dialog. OnSettingsClick then reapplies
            // visibility and may regenerate the code.
            Button btnSettings = CreateButton(Localization2.UiStrings.IMf(), System.Windows.Media.Brushes.White, AccentBrush(), 130);
            btnSettings.ToolTip = Localization2.UiStrings.IMG();
            btnSettings.Click += OnSettingsClick;
            Grid.SetColumn(btnSettings, 1);
            header.Children.Add(btnSettings);
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            Grid footer = new Grid
            {
                Margin = new Thickness(2, 10, 2, 0)
            };
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _txtStatus = new TextBlock
            {
                Foreground = StatusBrush(),
                FontSize = 12.3,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            footer.Children.Add(_txtStatus);

            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };

            Button btnCancel = CreateButton(Localization2.UiStrings.GFD(), System.Windows.Media.Brushes.White, Brushes(), 110);
            btnCancel.Click += delegate { RequestClose(); };

            TextBlock hint = new TextBlock
            {
                Text = Localization2.UiStrings.IMg(),
                Foreground = StatusBrush(),
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0)
            };

            _btnSaveNew = CreateButton(Localization2.UiStrings.IMH(), System.Windows.Media.Brushes.White, AccentBrush(), 165);
            _btnSaveNew.ToolTip = Localization2.UiStrings.IMh();
            _btnSaveNew.Click += async delegate { await SaveAndCloseAsync(true); };

            _btnSave = CreateButton(Localization2.UiStrings.FIE(), GreenBrush(), System.Windows.Media.Brushes.White, 110);
            _btnSave.ToolTip = Localization2.UiStrings.IMI();
            _btnSave.Click += async delegate { await SaveAndCloseAsync(false); };

            // The control flows right to left, so the first child of this horizontal panel is
            // drawn at the right edge. Save therefore ends up at the far left.
            buttons.Children.Add(hint);
            buttons.Children.Add(btnCancel);
            buttons.Children.Add(_btnSaveNew);
            buttons.Children.Add(_btnSave);
            Grid.SetColumn(buttons, 1);
            footer.Children.Add(buttons);
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);

            DockPanel content = new DockPanel();
            UIElement summaryStrip = BuildSummaryStrip();
            DockPanel.SetDock(summaryStrip, Dock.Top);
            content.Children.Add(summaryStrip);

            ScrollViewer scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0, 0, 4, 0)
            };

            // Two equal columns with a 12-pixel gap. The left column stacks the basic and notes
            // sections, column index 2 holds the balance section, and the party section sits below
            // at full width.
            StackPanel stack = new StackPanel();
            Grid mainGrid = new Grid();
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel left = new StackPanel();
            Border leftSection = CreateSection(Localization2.UiStrings.IMi(), BuildBasicSection());
            left.Children.Add(leftSection);

            _notesSection = CreateSection(Localization2.UiStrings.IMJ(), BuildNotesSection());
            _notesSection.Margin = new Thickness(0, 10, 0, 0);
            left.Children.Add(_notesSection);
            mainGrid.Children.Add(left);

            Border rightSection = CreateSection(Localization2.UiStrings.IMj(), BuildBalanceSection());
            Grid.SetColumn(rightSection, 2);
            mainGrid.Children.Add(rightSection);
            stack.Children.Add(mainGrid);

            // Built visible. ApplyPartyVisibility collapses it unless the account falls under
            // receivables or payables.
            _partySection = CreateSection(Localization2.UiStrings.IMK(), BuildPartySection());
            stack.Children.Add(_partySection);

            scroll.Content = stack;
            content.Children.Add(scroll);
            root.Children.Add(content);
            return root;
        }

        private UIElement BuildBasicSection()
        {
            StackPanel panel = new StackPanel();
            // The parent combo's selection drives both code generation and move previews through
            // OnParentChanged.
            panel.Children.Add(FormKit.MarkRequired(CreateComboField(Localization2.UiStrings.IMk(), out _cmbParent)));
            _cmbParent.ToolTip = Localization2.UiStrings.IML() + Environment.NewLine + Localization2.UiStrings.IMl();
            _cmbParent.SelectionChanged += OnParentChanged;

            Grid codeNameGrid = new Grid();
            codeNameGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            codeNameGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            codeNameGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
            FrameworkElement codeField = CreateTextField(Localization2.UiStrings.IMM(), out _txtCode);
            codeField.Margin = new Thickness(0);
            // The code box starts read-only and skipped by Tab. ApplyAdvancedVisibility unlocks it
            // when developer mode is on.
            _txtCode.IsReadOnly = true;
            _txtCode.IsTabStop = false;
            _txtCode.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 250, 252));
            // Every text change refreshes the catalog hint, including text set by BindEditor,
            // ReassignCodeForCurrentParent and the move preview.
            _txtCode.TextChanged += delegate { UpdateCodeHint(_txtCode.Text); };
            codeNameGrid.Children.Add(codeField);
            FrameworkElement nameField = FormKit.MarkRequired(CreateTextField(Localization2.UiStrings.aB(), out _txtName));
            nameField.Margin = new Thickness(0);
            Grid.SetColumn(nameField, 2);
            codeNameGrid.Children.Add(nameField);
            panel.Children.Add(codeNameGrid);

            _txtCodeHint = new TextBlock
            {
                FontSize = 11,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(71, 85, 105)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(4, 2, 4, 6),
                Visibility = Visibility.Collapsed
            };
            panel.Children.Add(_txtCodeHint);

            _chkMain = CreateCheck(Localization2.UiStrings.IMm());
            _chkMain.ToolTip = Localization2.UiStrings.IMN();
            // Checked and Unchecked share one handler, so both directions regenerate the code for
            // new accounts.
            _chkMain.Checked += MainFlagChanged;
            _chkMain.Unchecked += MainFlagChanged;
            panel.Children.Add(_chkMain);

            _advancedSection = CreateSection(Localization2.UiStrings.IMn(), BuildAdvancedSection());
            _advancedSection.Margin = new Thickness(0, 8, 0, 0);
            // Collapsed at build time. ApplyAdvancedVisibility shows it only when developer mode
            // and advanced fields are both enabled.
            _advancedSection.Visibility = Visibility.Collapsed;
            panel.Children.Add(_advancedSection);
            return panel;
        }

        /// <summary>
        /// Top to bottom: the opening-balance group, credit limit beside price tier, currency
        /// policy beside default currency, the monetary and revaluation flags, and the
        /// related-party section.
        /// </summary>
        private UIElement BuildBalanceSection()
        {
            StackPanel panel = new StackPanel();
            Border editGroup = new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 250, 252)),
                BorderBrush = BorderBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 8)
            };
            StackPanel editContent = new StackPanel();
            editContent.Children.Add(new TextBlock
            {
                Text = Localization2.UiStrings.DFE(),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = AccentBrush(),
                Margin = new Thickness(0, 0, 0, 6)
            });
            editContent.Children.Add(BuildEditSection());
            editGroup.Child = editContent;
            panel.Children.Add(editGroup);

            Grid currencySetup = new Grid
            {
                Margin = new Thickness(0, 2, 0, 4)
            };
            currencySetup.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            currencySetup.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            currencySetup.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            FrameworkElement creditField = CreateTextField(Localization2.UiStrings.IMO(), out _txtCredit);
            creditField.Margin = new Thickness(0);
            currencySetup.Children.Add(creditField);

            // The price tier sits in an untitled section with its border and padding removed. It
            // lines up with the credit field but stays a Border whose Visibility
            // ApplyPartyVisibility can switch.
            _priceTierSection = CreateSection(null, CreateComboField(Localization2.UiStrings.IMo(), out _cmbPriceTier));
            _priceTierSection.Margin = new Thickness(0);
            _priceTierSection.BorderThickness = new Thickness(0);
            _priceTierSection.Padding = new Thickness(0);
            Grid.SetColumn(_priceTierSection, 2);
            currencySetup.Children.Add(_priceTierSection);
            panel.Children.Add(currencySetup);

            Grid foreignGrid = new Grid
            {
                Margin = new Thickness(0, 4, 0, 4)
            };
            foreignGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            foreignGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            foreignGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            FrameworkElement policyField = CreateComboField(Localization2.UiStrings.IMP(), out _cmbCurrencyPolicy);
            policyField.Margin = new Thickness(0);
            foreignGrid.Children.Add(policyField);
            FrameworkElement currencyField = CreateComboField(Localization2.UiStrings.IMp(), out _cmbDefaultCurrency);
            currencyField.Margin = new Thickness(0);
            Grid.SetColumn(currencyField, 2);
            foreignGrid.Children.Add(currencyField);
            panel.Children.Add(foreignGrid);

            StackPanel flagsGrid = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 4, 0, 6)
            };
            _chkIsMonetary = CreateCheck(Localization2.UiStrings.IMQ());
            _chkIsMonetary.Margin = new Thickness(0, 0, 16, 0);
            _chkAllowRevaluation = CreateCheck(Localization2.UiStrings.IMq());
            _chkAllowRevaluation.Margin = new Thickness(0);
            flagsGrid.Children.Add(_chkIsMonetary);
            flagsGrid.Children.Add(_chkAllowRevaluation);
            panel.Children.Add(flagsGrid);

            _relatedSection = CreateSection(Localization2.UiStrings.IMR(), BuildRelatedPartySection());
            _relatedSection.Margin = new Thickness(0, 6, 0, 0);
            panel.Children.Add(_relatedSection);
            return panel;
        }

        private UIElement BuildRelatedPartySection()
        {
            StackPanel panel = new StackPanel
            {
                Children = { CreateComboField(Localization2.UiStrings.IMr(), out _cmbRelatedParty) }
            };
            _cmbRelatedParty.ToolTip = Localization2.UiStrings.IMS() + Environment.NewLine + Localization2.UiStrings.IMs();
            // Labels come from RelatedPartyService, and index 0 is preselected. BindEditor later
            // selects the index that matches the model's related-party type.
            _cmbRelatedParty.ItemsSource = RelatedPartyService.ComboLabels();
            _cmbRelatedParty.SelectedIndex = 0;
            panel.Children.Add(CreateTextField(Localization2.UiStrings.IMT(), out _txtRelatedNote));
            // Caps the related-party note at 300 characters typed into the box.
            _txtRelatedNote.MaxLength = 300;
            return panel;
        }

        /// <summary>
        /// Shows the section only when the repository supports related parties and the main-account
        /// box is not checked. ReadEditorFromForm uses this visibility to choose between reading
        /// these fields and clearing them.
        /// </summary>
        private void ApplyRelatedVisibility()
        {
            if (_relatedSection == null)
            {
                return;
            }
            bool enabled = _service.SupportsRelatedParty();
            bool isMain = _chkMain != null && _chkMain.IsChecked.GetValueOrDefault();
            _relatedSection.Visibility = enabled && !isMain
                                             ? Visibility.Visible
                                             : Visibility.Collapsed;
        }

        private UIElement BuildPartySection()
        {
            // A 3-by-3 grid: contact and phone in row 0, email and address in row 1, and the
            // default cost center in row 2 spanning all three columns.
            Grid grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(12) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                }
            };

            FrameworkElement contactField = CreateTextField(Localization2.UiStrings.IMt(), out _txtContact);
            FrameworkElement phoneField = CreateTextField(Localization2.UiStrings.IMU(), out _txtPhone);
            FrameworkElement emailField = CreateTextField(Localization2.UiStrings.iB(), out _txtEmail);
            FrameworkElement addressField = CreateTextField(Localization2.UiStrings.ib(), out _txtAddress);
            FrameworkElement defaultCostCenterField = CreateComboField(Localization2.UiStrings.hlk(), out _cmbDefaultCostCenter);
            _cmbDefaultCostCenter.ToolTip = Localization2.UiStrings.IMu();
            grid.Children.Add(contactField);
            Grid.SetColumn(phoneField, 2);
            grid.Children.Add(phoneField);
            Grid.SetRow(emailField, 1);
            grid.Children.Add(emailField);
            Grid.SetRow(addressField, 1);
            Grid.SetColumn(addressField, 2);
            grid.Children.Add(addressField);
            Grid.SetRow(defaultCostCenterField, 2);
            Grid.SetColumnSpan(defaultCostCenterField, 3);
            grid.Children.Add(defaultCostCenterField);
            return grid;
        }

        private UIElement BuildAdvancedSection()
        {
            StackPanel panel = new StackPanel();
            panel.Children.Add(CreateComboField(Localization2.UiStrings.DCk(), out _cmbAccountType));
            panel.Children.Add(CreateComboField(Localization2.UiStrings.aXP(), out _cmbAccountCategory));
            panel.Children.Add(CreateComboField(Localization2.UiStrings.aC(), out _cmbNature));
            // Changing the nature moves the opening side to match through ApplyNatureHint, unless
            // binding is in progress or the opening balance is locked.
            _cmbNature.SelectionChanged += OnNatureChanged;
            return panel;
        }

        private UIElement BuildEditSection()
        {
            StackPanel panel = new StackPanel();
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            // The side combo gets a fixed 140-pixel column, and the amount box takes the rest.
            // Both are filled with the same ids as the nature combo.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            FrameworkElement openingField = CreateTextField(Localization2.UiStrings.aXD(), out _txtOpening);
            openingField.Margin = new Thickness(0);
            grid.Children.Add(openingField);
            FrameworkElement sideField = CreateComboField(Localization2.UiStrings.IfC(), out _cmbOpeningSide);
            sideField.Margin = new Thickness(0);
            Grid.SetColumn(sideField, 2);
            grid.Children.Add(sideField);
            panel.Children.Add(grid);

            // This hint shows one of two fixed texts from ApplyOpeningPolicy. FocusWithStatus
            // overwrites it in red when the amount fails validation.
            _txtOpeningHint = new TextBlock
            {
                Text = Localization2.UiStrings.IMV(),
                Foreground = StatusBrush(),
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 5, 0, 0)
            };
            panel.Children.Add(_txtOpeningHint);
            return panel;
        }

        private UIElement BuildNotesSection()
        {
            StackPanel panel = new StackPanel();
            TextBox notes = new TextBox
            {
                Height = 56,
                Padding = new Thickness(8),
                BorderBrush = BorderBrush(),
                BorderThickness = new Thickness(1),
                Background = System.Windows.Media.Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            _txtNotes = notes;
            panel.Children.Add(notes);
            return panel;
        }

        private UIElement BuildSummaryStrip()
        {
            Border border = new Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = BorderBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 0, 10)
            };
            Grid grid = new Grid();
            // Five equal columns: type, nature, category, level and family. AddSummary returns
            // each value block so UpdateSummaryStrip can fill it.
            for (int i = 0; i < 5; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            _txtTypeSummary = AddSummary(grid, Localization2.UiStrings.bLN(), 0);
            _txtNatureSummary = AddSummary(grid, Localization2.UiStrings.aC(), 1);
            _txtCatSummary = AddSummary(grid, Localization2.UiStrings.aXP(), 2);
            _txtLevelSummary = AddSummary(grid, Localization2.UiStrings.GRg(), 3);
            _txtFamilySummary = AddSummary(grid, Localization2.UiStrings.Gvl(), 4);
            border.Child = grid;
            return border;
        }

        /// <summary>
        /// No exception escapes, so awaiting callers always continue. A user-facing
        /// InvalidOperationException shows its own message. Other InvalidOperationExceptions are
        /// logged with a reference under the Ui category. Any other exception is logged, and the
        /// supplied user message is shown.
        /// </summary>
        private async Task RunDbAsync(Func<Task> action, string operation, string userMessage)
        {
            try
            {
                await action();
            }
            catch (InvalidOperationException exception)
            {
                if (IsUserFacingValidation(exception))
                {
                    SetStatus(exception.Message);
                }
                else
                {
                    HandleAccountError(exception, operation, userMessage, MelroliaErrorCategory.Ui);
                }
            }
            catch (Exception exception)
            {
                MelroliaErrorHandling.TryLogException(exception, MelroliaErrorCategory.Ui, operation,
                    Localization2.UiStrings.IMZ(), null, userMessage, null, null, null, MelroliaErrorSeverity.Error);
                SetStatus(userMessage);
            }
        }

        /// <summary>يقرأ افتراضات الأب المختار (النوع والطبيعة والفئة) إلى النموذج.</summary>
        private async Task ReadParentDefaultsAsync()
        {
            // Each call takes a new token and writes results only if the token is still current
            // after the await. Example: choosing parent A, then B, gives tokens 1 and 2; when A's
            // defaults return, 1 does not equal 2 and they are dropped.
            int token = ++_parentDefaultsToken;
            int parentId = ComboValue(_cmbParent);
            // The parent id is stored before the query. Even a stale or failed call leaves the
            // model pointing at the parent shown in the combo.
            _editor.ParentAccountID = parentId;
            // With no parent nothing is queried. The summary strip is refreshed and shows empty
            // markers for a new account.
            if (parentId <= 0)
            {
                UpdateSummaryStrip();
                return;
            }
            AccountsNativeParentDefaults defaults;
            try
            {
                defaults = await Task.Run(() => _service.LoadParentDefaults(parentId));
            }
            catch (InvalidOperationException exception)
            {
                // Failures from a superseded request are dropped too, so an old error cannot
                // overwrite the status of a newer selection.
                if (token != _parentDefaultsToken)
                {
                    return;
                }
                if (IsUserFacingValidation(exception))
                {
                    SetStatus(exception.Message);
                }
                else
                {
                    HandleAccountError(exception, Messages.MessageTexts.aFz(), Messages.MessageTexts.afA(), MelroliaErrorCategory.Database);
                }
                return;
            }
            catch (Exception exception)
            {
                if (token != _parentDefaultsToken)
                {
                    return;
                }
                MelroliaErrorHandling.TryLogException(exception, MelroliaErrorCategory.Database, Messages.MessageTexts.aFz(),
                    Localization2.UiStrings.IMZ(), null, Messages.MessageTexts.afa(), null, null, null, MelroliaErrorSeverity.Error);
                SetStatus(Messages.MessageTexts.afB());
                return;
            }
            if (token != _parentDefaultsToken)
            {
                return;
            }
            if (defaults != null && defaults.Exists)
            {
                // Type, nature, category, parent code and parent level are always taken from the
                // parent when it exists. They drive the summary strip and the party-section rules.
                _editor.AccountType = defaults.AccountType;
                _editor.DMType = defaults.DMType;
                _editor.AccountCatID = defaults.AccountCatID;
                _editor.InheritedParentCode = defaults.AccountCode;
                _editor.InheritedParentLevel = defaults.AccLevel;
                // Only a new account takes the parent's family. An existing account keeps its own
                // family unless a move preview sets one.
                if (_editor.AccountID <= 0)
                {
                    _editor.UasFamily = defaults.UasFamily;
                }
                // Unless the opening balance is locked, the side follows the parent's nature.
                // DMType 1 selects index 1, the credit side; any other value selects index 0, the
                // debit side.
                if (!_editor.OpeningLocked)
                {
                    _editor.OpeningIsDebit = defaults.DMType != 1;
                    SetCombo(_cmbOpeningSide, _editor.OpeningIsDebit ? 0 : 1);
                }
                // A status message is shown when the chosen parent is not flagged as a main
                // account.
                if (!defaults.IsMainAccount)
                {
                    SetStatus(Messages.MessageTexts.afb());
                }
            }
            try
            {
                // The summary and both visibility rules are recomputed from the updated model.
                UpdateSummaryStrip();
                ApplyPartyVisibility();
                ApplyAdvancedVisibility();
            }
            catch (Exception)
            {
            }
        }

        private void BindEditor(AccountsNativeEditorModel model)
        {
            // The flag is set for the whole bind and cleared in finally, so an exception while
            // filling controls cannot leave the handlers muted.
            _bindingEditor = true;
            try
            {
                // A null model becomes an empty model, so the rest of the control never works with
                // a null editor.
                _editor = model ?? new AccountsNativeEditorModel();
                _originalParentId = _editor.ParentAccountID;
                _originalCode = _editor.AccountCode ?? string.Empty;
                _originalAccountType = _editor.AccountType ?? string.Empty;
                _originalDMType = _editor.DMType;
                _originalAccountCatID = _editor.AccountCatID;
                _originalUasFamily = _editor.UasFamily ?? string.Empty;
                // A new model starts with no confirmed move. Bumping the preview counter makes any
                // preview still in flight for the previous model drop its result.
                _moveConfirmedForParent = 0;
                _previewSequence++;
                SetText(_txtMode, _editor.ModeText);
                SetText(_txtCode, _editor.AccountCode);
                SetText(_txtName, _editor.AccountName);
                SetText(_txtPhone, _editor.Phone);
                SetText(_txtEmail, _editor.Email);
                SetText(_txtAddress, _editor.Address);
                SetText(_txtContact, _editor.ContactPerson);
                SetText(_txtNotes, _editor.Notes);
                if (_cmbRelatedParty != null)
                {
                    _cmbRelatedParty.SelectedIndex =
                        RelatedPartyService.ComboIndexOf(_editor.RelatedPartyType);
                }
                SetText(_txtRelatedNote, _editor.RelatedPartyNote);
                // Amounts are formatted with the invariant culture and a format string from the
                // string table, so they display the same on every machine.
                SetText(_txtOpening, _editor.OpeningBalance.ToString(Localization2.UiStrings.adw(), CultureInfo.InvariantCulture));
                SetText(_txtCredit, _editor.CreditLimit.ToString(Localization2.UiStrings.adw(), CultureInfo.InvariantCulture));
                SetCombo(_cmbParent, _editor.ParentAccountID);
                // A tier of zero or less is shown as tier 1, the first entry in PriceTierOptions.
                SetCombo(_cmbPriceTier, _editor.DefaultPriceTier <= 0 ? 1 : _editor.DefaultPriceTier);
                // Two policy strings are compared case-insensitively and map to ids 2 and 3. Any
                // other value, including null, maps to id 1. ReadEditorFromForm turns 3, 2 and
                // anything else back into three stored strings.
                SetCombo(_cmbCurrencyPolicy, string.Equals(_editor.CurrencyPolicy, Localization2.UiStrings.IMv(), StringComparison.OrdinalIgnoreCase) ? 2 : (string.Equals(_editor.CurrencyPolicy, Localization2.UiStrings.IMW(), StringComparison.OrdinalIgnoreCase) ? 3 : 1));
                // A null currency selects value 0. The currency list has no row with id 0, so
                // nothing is selected, and ComboValue later reads 0, which is stored again as
                // null.
                SetCombo(_cmbDefaultCurrency, _editor.DefaultCurrencyID.HasValue ? _editor.DefaultCurrencyID.Value : 0);
                SetCombo(_cmbDefaultCostCenter, _editor.DefaultCostCenterID.HasValue ? _editor.DefaultCostCenterID.Value : 0);
                // The cost-center scope helper runs again after the selection is set, the same way
                // ReloadParentListAsync runs it after filling the combo.
                MelroliaCostCenterScope.ApplyToWpfCombo<AccountsNativeLookupOption>(_cmbDefaultCostCenter, o => o.Id, Localization2.UiStrings.ael());
                SetCombo(_cmbAccountCategory, _editor.AccountCatID);
                // Nature combo: DMType 1 selects id 1, and every other DMType selects id 0.
                SetCombo(_cmbNature, _editor.DMType == 1 ? 1 : 0);
                SetCombo(_cmbOpeningSide, _editor.OpeningIsDebit ? 0 : 1);
                SetCombo(_cmbAccountType, AccountTypeCodes(_editor.AccountType));
                if (_chkMain != null)
                {
                    _chkMain.IsChecked = _editor.IsMainAccount;
                }
                if (_chkIsMonetary != null)
                {
                    _chkIsMonetary.IsChecked = _editor.IsMonetary;
                }
                if (_chkAllowRevaluation != null)
                {
                    _chkAllowRevaluation.IsChecked = _editor.AllowRevaluation;
                }
                // The opening policy and the visibility rules run after every value is set.
                // Related-party visibility comes last because it reads the main-account box that
                // was just set.
                ApplyOpeningPolicy();
                UpdateSummaryStrip();
                ApplyPartyVisibility();
                ApplyAdvancedVisibility();
                ApplyRelatedVisibility();
            }
            finally
            {
                _bindingEditor = false;
            }
        }

        private void ReadEditorFromForm()
        {
            // Copies every control back into the model before a save. Text values are trimmed, and
            // a missing control gives an empty string or false.
            _editor.ParentAccountID = ComboValue(_cmbParent);
            _editor.IsMainAccount = _chkMain != null && _chkMain.IsChecked.GetValueOrDefault();
            _editor.AccountCode = _txtCode == null ? string.Empty : _txtCode.Text.Trim();
            _editor.AccountName = _txtName == null ? string.Empty : _txtName.Text.Trim();
            _editor.Phone = _txtPhone == null ? string.Empty : _txtPhone.Text.Trim();
            _editor.Email = _txtEmail == null ? string.Empty : _txtEmail.Text.Trim();
            _editor.Address = _txtAddress == null ? string.Empty : _txtAddress.Text.Trim();
            _editor.ContactPerson = _txtContact == null ? string.Empty : _txtContact.Text.Trim();
            _editor.Notes = _txtNotes == null ? string.Empty : _txtNotes.Text.Trim();
            // If the related section is visible, the type and note are read from it and marked
            // known. If it is hidden because the account is main and related parties are
            // supported, both are cleared to null and marked known. Otherwise RelatedPartyKnown is
            // left as it was.
            if (_relatedSection != null && _relatedSection.Visibility == Visibility.Visible && _cmbRelatedParty != null)
            {
                _editor.RelatedPartyType = RelatedPartyService.TypeAtComboIndex(_cmbRelatedParty.SelectedIndex);
                _editor.RelatedPartyNote = _txtRelatedNote == null ? string.Empty : _txtRelatedNote.Text.Trim();
                _editor.RelatedPartyKnown = true;
            }
            else if (_relatedSection != null && _relatedSection.Visibility != Visibility.Visible
                     && _editor.IsMainAccount && _service.SupportsRelatedParty())
            {
                _editor.RelatedPartyType = null;
                _editor.RelatedPartyNote = null;
                _editor.RelatedPartyKnown = true;
            }
            _editor.CreditLimit = ReadDecimal(_txtCredit);
            // A locked opening balance is always saved as 0, whatever text the box holds.
            _editor.OpeningBalance = _editor.OpeningLocked ? 0m : ReadDecimal(_txtOpening);
            // Side id 1 means credit. Anything else, including no selection (read as 0), is saved
            // as debit.
            _editor.OpeningIsDebit = ComboValue(_cmbOpeningSide) != 1;
            _editor.DefaultPriceTier = ComboValue(_cmbPriceTier);
            int policy = ComboValue(_cmbCurrencyPolicy);
            _editor.CurrencyPolicy = policy == 3
                                         ? Localization2.UiStrings.IMW()
                                         : (policy == 2 ? Localization2.UiStrings.IMv() : Localization2.UiStrings.Icr());
            int currencyId = ComboValue(_cmbDefaultCurrency);
            _editor.DefaultCurrencyID = currencyId <= 0 ? (int?)null : currencyId;
            int costCenterId = ComboValue(_cmbDefaultCostCenter);
            // A main account never keeps a default cost center, and the "none" row with id 0 is
            // saved as null.
            _editor.DefaultCostCenterID = _editor.IsMainAccount || costCenterId <= 0 ? (int?)null : costCenterId;
            _editor.IsMonetary = _chkIsMonetary != null && _chkIsMonetary.IsChecked.GetValueOrDefault();
            _editor.AllowRevaluation = _chkAllowRevaluation != null && _chkAllowRevaluation.IsChecked.GetValueOrDefault();
            // Category, nature and type are read from the advanced combos only when those fields
            // are visible. Otherwise the values from parent defaults or a move preview are saved
            // as they are.
            if (AccountSettings.DeveloperUnlocked && AccountSettings.ShowAdvancedFields)
            {
                _editor.AccountCatID = ComboValue(_cmbAccountCategory);
                _editor.DMType = ComboValue(_cmbNature) == 1 ? 1 : 0;
                _editor.AccountType = AccountTypeToNativeEditor(ComboValue(_cmbAccountType));
            }
        }

        /// <summary>
        /// A busy state disables both save buttons and sets the wait cursor application-wide
        /// through Mouse.OverrideCursor. Callers call it again with false in a finally block so the
        /// cursor and buttons always come back. A null status leaves the current text in place.
        /// </summary>
        private void UpdatePreviewButtons(bool busy, string statusText)
        {
            if (statusText != null)
            {
                SetStatus(statusText);
            }
            if (_btnSave != null)
            {
                _btnSave.IsEnabled = !busy;
            }
            if (_btnSaveNew != null)
            {
                _btnSaveNew.IsEnabled = !busy;
            }
            System.Windows.Input.Mouse.OverrideCursor = busy ? Cursors.Wait : null;
        }

        private void HandleAccountError(Exception exception, string operation, string userMessage,
                                        MelroliaErrorCategory category = MelroliaErrorCategory.Database)
        {
            // The exception is logged first to get a reference. The friendly message gets a
            // separator and that reference only when logging returned a non-blank one.
            string reference = MelroliaErrorHandling.LogException(exception,
                category, operation, Localization2.UiStrings.IMZ(), null, userMessage, null, null, null,
                MelroliaErrorSeverity.Error);
            string friendly = MelroliaErrorHandling.ToUserFriendlyMessage(exception, userMessage, category);
            SetStatus(string.IsNullOrWhiteSpace(reference) ? friendly : friendly + Localization2.UiStrings.gzy() + reference);
        }

        /// <summary>
        /// The classification comes from MelroliaErrorHandling, so this screen follows the
        /// application-wide rule.
        /// </summary>
        private static bool IsUserFacingValidation(InvalidOperationException exception)
        {
            return MelroliaErrorHandling.IsUserFacingValidation(exception);
        }

        private AccountsNativeSaveOutcome SaveFromEditor()
        {
            // Runs inside Task.Run from SaveAndCloseAsync. It passes the developer flag and both
            // code-digit settings so the repository can check or build codes the same way the
            // preview did.
            return _service.SaveAccount(_editor, AccountSettings.DeveloperUnlocked, AccountSettings.MainCodeDigits, AccountSettings.ChildCodeDigits);
        }

        private void ApplyOpeningPolicy()
        {
            // A locked opening balance makes the amount box read-only, grey and skipped by Tab,
            // disables the side combo, and shows the alternate hint. Unlocked reverses all four.
            // ReadDecimalField also calls this to restore the hint after an error.
            bool locked = _editor != null && _editor.OpeningLocked;
            if (_txtOpening != null)
            {
                _txtOpening.IsReadOnly = locked;
                _txtOpening.Background = locked
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(242, 244, 247))
                    : System.Windows.Media.Brushes.White;
                _txtOpening.IsTabStop = !locked;
            }
            if (_cmbOpeningSide != null)
            {
                _cmbOpeningSide.IsEnabled = !locked;
            }
            if (_txtOpeningHint != null)
            {
                _txtOpeningHint.Text = locked
                    ? Localization2.UiStrings.IMw()
                    : Localization2.UiStrings.IMV();
            }
        }

        private void UpdateSummaryStrip()
        {
            // Empty markers apply only to a new account with no parent. An existing account always
            // shows its values.
            bool noParent = _editor.AccountID <= 0 && _editor.ParentAccountID <= 0;
            SetText(_txtTypeSummary, noParent ? Localization2.UiStrings.EmptyMarker() : AccountTypeName(_editor.AccountType));
            SetText(_txtNatureSummary, noParent ? Localization2.UiStrings.EmptyMarker() : _editor.DMType == 1 ? Localization2.UiStrings.bfe() : Localization2.UiStrings.bfd());
            string parentCategory = _lookups.Categories.FirstOrDefault(o => o.Id == _editor.AccountCatID)?.Name;
            SetText(_txtCatSummary, noParent || string.IsNullOrWhiteSpace(parentCategory)
                                       ? Localization2.UiStrings.EmptyMarker() : parentCategory);
            // The level shown is the parent's level plus one; for example, a parent at level 3
            // shows 4. A parent level of 0 or less shows the empty marker.
            int displayLevel = _editor.InheritedParentLevel > 0 ? _editor.InheritedParentLevel + 1 : 0;
            SetText(_txtLevelSummary, noParent || displayLevel <= 0
                                          ? Localization2.UiStrings.EmptyMarker() : displayLevel.ToString(CultureInfo.InvariantCulture));
            string familyCode = _editor.UasFamily;
            string familyDisplay = string.IsNullOrWhiteSpace(familyCode)
                                       ? Localization2.UiStrings.EmptyMarker()
                                       : ChartFamilyService.ShortTitle(familyCode);
            // A blank short title falls back to the empty marker. A known title for a family that
            // is not visible gets a suffix from the string table.
            if (string.IsNullOrWhiteSpace(familyDisplay))
            {
                familyDisplay = Localization2.UiStrings.EmptyMarker();
            }
            else if (familyDisplay != Localization2.UiStrings.EmptyMarker() && !ChartFamilyService.IsVisible(familyCode))
            {
                // عائلة غير ظاهرة بين خيارات الإعداد — نوضح ذلك بجانب اسمها.
                familyDisplay += Localization2.UiStrings.IMX();
            }
            SetText(_txtFamilySummary, noParent ? Localization2.UiStrings.EmptyMarker() : familyDisplay);
            if (_txtFamilySummary != null)
            {
                // The tooltip carries the family's full title, or is removed when the model has no
                // family.
                _txtFamilySummary.ToolTip = string.IsNullOrWhiteSpace(familyCode)
                                                ? (object)null
                                                : ChartFamilyService.Title(familyCode);
            }
        }

        private void ApplyPartyVisibility()
        {
            // The parent's code is used when one was inherited, so a new account is classified by
            // where it will sit. Otherwise the account's own code is used.
            string screenCode = !string.IsNullOrWhiteSpace(_editor.InheritedParentCode)
                                    ? _editor.InheritedParentCode
                                    : (_editor.AccountCode ?? string.Empty);
            // قسم الطرف لحسابات الذمم المدينة أو الدائنة فقط.
            bool isReceivable = UasChartMap.Position.Receivables.Matches(screenCode);
            bool isPartyAccount = isReceivable || UasChartMap.Position.Payables.Matches(screenCode);
            if (_partySection != null)
            {
                _partySection.Visibility = isPartyAccount ? Visibility.Visible : Visibility.Collapsed;
            }
            // شريحة السعر للذمم المدينة فقط عند ظهور المخزون والمستودعات.
            bool isSales = isReceivable
                           && MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
            if (_priceTierSection != null)
            {
                _priceTierSection.Visibility = isSales ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The advanced section needs both developer unlock and the show-advanced preference. The
        /// code box needs only developer unlock to become editable, white and reachable by Tab;
        /// otherwise it returns to the read-only grey set in BuildBasicSection.
        /// </summary>
        private void ApplyAdvancedVisibility()
        {
            bool visible = AccountSettings.DeveloperUnlocked && AccountSettings.ShowAdvancedFields;
            if (_advancedSection != null)
            {
                _advancedSection.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
            if (_txtCode != null)
            {
                bool devLocked = AccountSettings.DeveloperUnlocked;
                _txtCode.IsReadOnly = !devLocked;
                _txtCode.IsTabStop = devLocked;
                _txtCode.Background = devLocked
                    ? System.Windows.Media.Brushes.White
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 250, 252));
            }
        }

        /// <summary>
        /// Looks up the code in the chart catalog. A description gives the box a descriptive
        /// tooltip and a visible hint line. No description restores the default tooltip and
        /// collapses the hint.
        /// </summary>
        private void UpdateCodeHint(string code)
        {
            string description = UasChart2026Catalog.DescriptionOf(code);
            if (!string.IsNullOrWhiteSpace(description))
            {
                if (_txtCode != null)
                {
                    _txtCode.ToolTip = Localization2.UiStrings.IMx() + Environment.NewLine + description;
                }
                if (_txtCodeHint != null)
                {
                    _txtCodeHint.Text = Localization2.UiStrings.IMY() + description;
                    _txtCodeHint.Visibility = Visibility.Visible;
                }
            }
            else
            {
                if (_txtCode != null)
                {
                    _txtCode.ToolTip = Localization2.UiStrings.IMy();
                }
                if (_txtCodeHint != null)
                {
                    _txtCodeHint.Text = string.Empty;
                    _txtCodeHint.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void ApplyNatureHint()
        {
            // A locked opening balance keeps its side, and nothing happens before a model exists.
            if (_editor == null || _editor.OpeningLocked)
            {
                return;
            }
            // مدين = dmType 0 (1 دائن).
            bool expectedDebit = !(ComboValue(_cmbNature) == 1);
            // Example: choosing nature id 1 makes expectedDebit false, so the model stores credit
            // and the side combo selects id 1.
            _editor.OpeningIsDebit = expectedDebit;
            SetCombo(_cmbOpeningSide, expectedDebit ? 0 : 1);
        }

        /// <summary>
        /// Validates only. It returns true for a missing box, a skipped field or empty text. It
        /// returns false, with focus and a status message, for text that does not parse or is
        /// negative. Example: "-5" parses to -5 and fails the negative check.
        /// </summary>
        private bool ReadDecimalField(TextBox box, string displayName, bool skip, string statusMessage,
                                      out decimal value)
        {
            value = 0m;
            if (box == null || skip)
            {
                return true;
            }
            string raw = (box.Text ?? string.Empty).Trim();
            if (raw.Length == 0)
            {
                return true;
            }
            if (!FormKit.TryParseUserDecimal(raw, out value))
            {
                FocusWithStatus(box, displayName + Localization2.UiStrings.ImA() + raw + Localization2.UiStrings.Ima());
                return false;
            }
            if (value < 0m)
            {
                FocusWithStatus(box, displayName + Localization2.UiStrings.ImB() + statusMessage);
                return false;
            }
            // A valid opening amount resets the hint colour and text, undoing the red message an
            // earlier FocusWithStatus may have left.
            if (box == _txtOpening && _txtOpeningHint != null)
            {
                _txtOpeningHint.Foreground = StatusBrush();
                ApplyOpeningPolicy();
            }
            return true;
        }

        /// <summary>
        /// The message goes to the status bar and, for the opening amount, into its hint in red.
        /// Focus and select-all let the user retype the bad value at once.
        /// </summary>
        private void FocusWithStatus(TextBox box, string statusMessage)
        {
            SetStatus(statusMessage);
            if (box == _txtOpening && _txtOpeningHint != null)
            {
                _txtOpeningHint.Text = statusMessage;
                _txtOpeningHint.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 28, 28));
            }
            box.Focus();
            box.SelectAll();
        }

        /// <summary>
        /// Lenient reader used after validation has passed: empty or unparsable text gives 0 rather
        /// than an error.
        /// </summary>
        private static decimal ReadDecimal(TextBox box)
        {
            decimal value;
            string text = box == null ? string.Empty : (box.Text ?? string.Empty).Trim();
            return text.Length > 0 && FormKit.TryParseUserDecimal(text, out value)
                       ? value
                       : 0m;
        }

        /// <summary>
        /// Maps four known type strings to their display names after trimming. Every other value,
        /// including null, gets the name that TypeOptions uses for id 1.
        /// </summary>
        private static string AccountTypeName(string type)
        {
            string value = (type ?? string.Empty).Trim();
            if (value == Localization2.UiStrings.bat()) return Localization2.UiStrings.Fu();
            if (value == Localization2.UiStrings.baT()) return Localization2.UiStrings.FV();
            if (value == Localization2.UiStrings.BVp()) return Localization2.UiStrings.Ikg();
            if (value == Localization2.UiStrings.baU()) return Localization2.UiStrings.IkG();
            return Localization2.UiStrings.FU();
        }

        /// <summary>
        /// Maps type strings to TypeOptions ids 1 to 5, and unknown strings to 1.
        /// AccountTypeToNativeEditor is its inverse for ids 2 to 5. Id 1 and any other number map
        /// back to the id-1 string, so an unknown type is saved as that string once it is read in
        /// advanced mode.
        /// </summary>
        private static int AccountTypeCodes(string type)
        {
            string value = (type ?? string.Empty).Trim();
            if (value == Localization2.UiStrings.aXV()) return 1;
            if (value == Localization2.UiStrings.bat()) return 2;
            if (value == Localization2.UiStrings.baT()) return 3;
            if (value == Localization2.UiStrings.BVp()) return 4;
            if (value == Localization2.UiStrings.baU()) return 5;
            return 1;
        }

        private static string AccountTypeToNativeEditor(int code)
        {
            switch (code)
            {
                case 2: return Localization2.UiStrings.bat();
                case 3: return Localization2.UiStrings.baT();
                case 4: return Localization2.UiStrings.BVp();
                case 5: return Localization2.UiStrings.baU();
                default: return Localization2.UiStrings.aXV();
            }
        }

        /// <summary>
        /// A blank title adds no heading, which is how the price-tier wrapper stays untitled. Every
        /// section shares the same white rounded border and bottom margin.
        /// </summary>
        private static Border CreateSection(string title, UIElement child)
        {
            StackPanel content = new StackPanel();
            if (!string.IsNullOrWhiteSpace(title))
            {
                content.Children.Add(new TextBlock
                {
                    Text = title,
                    Foreground = Brushes(),
                    FontSize = 13.2,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 0, 8)
                });
            }
            content.Children.Add(child);
            return new Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = BorderBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 10),
                Child = content
            };
        }

        /// <summary>
        /// Adds a centred label and value pair to the given column and returns the value block, so
        /// the caller keeps it for updates.
        /// </summary>
        private static TextBlock AddSummary(Grid grid, string label, int column)
        {
            StackPanel panel = new StackPanel
            {
                Margin = new Thickness(6),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            panel.Children.Add(new TextBlock
            {
                Text = label,
                Foreground = StatusBrush(),
                FontSize = 12,
                TextAlignment = TextAlignment.Center
            });
            // The value starts as the empty marker until UpdateSummaryStrip fills it.
            TextBlock value = new TextBlock
            {
                Text = Localization2.UiStrings.EmptyMarker(),
                Foreground = GreenBrush(),
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center
            };
            panel.Children.Add(value);
            Grid.SetColumn(panel, column);
            grid.Children.Add(panel);
            return value;
        }

        /// <summary>
        /// Returns the labelled panel for layout and hands the box out through the out parameter,
        /// so the caller can keep it in a field.
        /// </summary>
        private static FrameworkElement CreateTextField(string label, out TextBox box)
        {
            StackPanel panel = CreateFieldPanel(label);
            box = new TextBox
            {
                Height = 36,
                Padding = new Thickness(10, 6, 10, 6),
                BorderBrush = BorderBrush(),
                BorderThickness = new Thickness(1),
                Background = System.Windows.Media.Brushes.White
            };
            panel.Children.Add(box);
            return panel;
        }

        private static FrameworkElement CreateComboField(string label, out ComboBox box)
        {
            StackPanel panel = CreateFieldPanel(label);
            box = new ComboBox
            {
                Height = 36,
                Padding = new Thickness(8, 5, 8, 5),
                Background = System.Windows.Media.Brushes.White,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center
            };
            panel.Children.Add(box);
            return panel;
        }

        private static StackPanel CreateFieldPanel(string label)
        {
            StackPanel panel = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 7)
            };
            if (!string.IsNullOrWhiteSpace(label))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = label,
                    Foreground = StatusBrush(),
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 0, 5)
                });
            }
            return panel;
        }

        private static CheckBox CreateCheck(string text)
        {
            return new CheckBox
            {
                Content = text,
                Margin = new Thickness(2, 2, 2, 10)
            };
        }

        private static Button CreateButton(string text, Brush background, Brush foreground, double width)
        {
            return new Button
            {
                Content = text,
                Height = 38,
                MinWidth = width > 0 ? width : 0,
                Margin = new Thickness(4, 0, 4, 0),
                Background = background,
                Foreground = foreground,
                BorderBrush = BorderBrush(),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new Thickness(14, 0, 14, 0)
            };
        }

        /// <summary>
        /// Each call creates a new brush, so no brush instance is shared between controls.
        /// </summary>
        private static System.Windows.Media.Brush Brushes() => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42));
        private static System.Windows.Media.Brush AccentBrush() => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 99, 235));
        private static System.Windows.Media.Brush StatusBrush() => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));
        private static System.Windows.Media.Brush BorderBrush() => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240));
        private static System.Windows.Media.Brush GreenBrush() => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 163, 74));

        /// <summary>
        /// Puts an optional row with id 0 in front of the options. Display and value paths come
        /// from the string table, so SetCombo and ComboValue work with option ids. A null combo or
        /// null options list is tolerated.
        /// </summary>
        private static void FillCombo(ComboBox box, IEnumerable<AccountsNativeLookupOption> options, bool includeEmpty)
        {
            if (box == null)
            {
                return;
            }
            List<AccountsNativeLookupOption> rows = new List<AccountsNativeLookupOption>();
            if (includeEmpty)
            {
                rows.Add(new AccountsNativeLookupOption { Id = 0, Name = Localization2.UiStrings.IMz() });
            }
            if (options != null)
            {
                rows.AddRange(options);
            }
            box.ItemsSource = rows;
            box.DisplayMemberPath = Localization2.UiStrings.aF();
            box.SelectedValuePath = Localization2.UiStrings.Cww();
        }

        /// <summary>
        /// Selects by value. A value with no matching row leaves the combo with no selection.
        /// </summary>
        private static void SetCombo(ComboBox box, int value)
        {
            if (box != null)
            {
                box.SelectedValue = value;
            }
        }

        private static void SetText(TextBox box, string value)
        {
            if (box != null)
            {
                box.Text = value ?? string.Empty;
            }
        }

        private static void SetText(TextBlock box, string value)
        {
            if (box != null)
            {
                box.Text = value ?? string.Empty;
            }
        }

        /// <summary>
        /// Returns 0 for a missing combo, no selection, or a value that is not an integer. Ints
        /// pass straight through, and other values are parsed from their invariant string form; for
        /// example, "12" gives 12.
        /// </summary>
        private static int ComboValue(ComboBox box)
        {
            if (box == null || box.SelectedValue == null)
            {
                return 0;
            }
            if (box.SelectedValue is int)
            {
                return (int)box.SelectedValue;
            }
            int value;
            if (int.TryParse(Convert.ToString(box.SelectedValue, CultureInfo.InvariantCulture), NumberStyles.Integer,
                             CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            return 0;
        }

        private async void OnSettingsClick(object sender, RoutedEventArgs e)
        {
            // Nothing changes if the dialog returns false. Otherwise visibility is reapplied from
            // the new settings.
            if (!AccountSettings.ShowSettingsDialog(Window.GetWindow(this), FontFamily))
            {
                return;
            }
            ApplyPartyVisibility();
            ApplyAdvancedVisibility();
            // Only new accounts get a new code, because the digit settings used by
            // ReassignCodeForCurrentParent may have changed. Existing accounts keep their code.
            if (_editor.AccountID > 0)
            {
                return;
            }
            await ReassignCodeForCurrentParent();
        }

        /// <summary>
        /// Async void bridge so the checkbox events can await the shared main-flag logic.
        /// </summary>
        private async void MainFlagChanged(object sender, RoutedEventArgs e)
        {
            await ApplyMainFlagAsync();
        }

        private async Task ApplyMainFlagAsync()
        {
            // Skipped while binding so setting the box from a model does not regenerate the code.
            if (_bindingEditor)
            {
                return;
            }
            _editor.IsMainAccount = _chkMain.IsChecked.GetValueOrDefault();
            ApplyRelatedVisibility();
            // For an existing account the flag is recorded and a status message shown, but the
            // code is not regenerated.
            if (_editor.AccountID > 0)
            {
                SetStatus(Messages.MessageTexts.afI());
                return;
            }
            // A new account gets a code built with main or child digit counts, depending on the
            // flag just read.
            await ReassignCodeForCurrentParent();
        }

        private async void OnParentChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_bindingEditor)
            {
                return;
            }
            // An existing account previews the code it would get after a move. A new account takes
            // the parent's defaults first and then a fresh child code under that parent.
            if (_editor.AccountID > 0)
            {
                _editor.ParentAccountID = ComboValue(_cmbParent);
                await PreviewMovedCodeAsync();
            }
            else
            {
                await ReadParentDefaultsAsync();
                await ReassignCodeForCurrentParent();
            }
        }

        private async Task<bool> EnsureMoveConfirmedAsync()
        {
            // No dialog for new accounts, an unchanged parent, or a parent already confirmed. The
            // ParentAccountID > 0 check keeps parent 0 from matching the cleared confirmation
            // value 0.
            if (_editor.AccountID <= 0
                || _editor.ParentAccountID == _originalParentId
                || (_editor.ParentAccountID > 0 && _editor.ParentAccountID == _moveConfirmedForParent))
            {
                return true;
            }
            // Buttons stay disabled and the wait cursor shows while the plan is computed. The
            // finally block restores both on every path.
            UpdatePreviewButtons(true, Messages.MessageTexts.afC());
            AccountTreeMovePlan plan;
            try
            {
                // Values are copied into locals before Task.Run so the worker never reads the
                // model while the UI thread may be changing it.
                int accountId = _editor.AccountID;
                int parentId = _editor.ParentAccountID;
                int mainDigits = AccountSettings.MainCodeDigits;
                int childDigits = AccountSettings.ChildCodeDigits;
                plan = await Task.Run(() =>
                    _service.PlanAccountMove(accountId, parentId, mainDigits, childDigits));
            }
            catch (InvalidOperationException exception)
            {
                if (IsUserFacingValidation(exception))
                {
                    SetStatus(exception.Message);
                }
                else
                {
                    HandleAccountError(exception, Messages.MessageTexts.afc(), Messages.MessageTexts.afD(), MelroliaErrorCategory.Database);
                }
                return false;
            }
            catch (Exception exception)
            {
                MelroliaErrorHandling.TryLogException(exception, MelroliaErrorCategory.Database, Messages.MessageTexts.afc(),
                    Localization2.UiStrings.IMZ(), null, Messages.MessageTexts.afd(), null, null, null, MelroliaErrorSeverity.Error);
                SetStatus(Messages.MessageTexts.afE());
                return false;
            }
            finally
            {
                UpdatePreviewButtons(false, null);
            }
            // A null plan means there is nothing to confirm, and the save goes ahead.
            if (plan == null)
            {
                return true;
            }
            // The dialog text comes from the plan itself. Declining stops the save and shows a
            // status message.
            bool confirmed = MelroliaDialogs.Confirm(this, Messages.MessageTexts.afe(), plan.BuildConfirmationText(),
                Messages.MessageTexts.afF(), Localization2.UiStrings.aI(), false, false);
            if (!confirmed)
            {
                SetStatus(Messages.MessageTexts.aff());
                return false;
            }
            // تأكيد يخص الأب المعروض وقت فتح الحوار؛ تغيّر الأب أثناء الحوار يلغي الحكم.
            if (_editor.ParentAccountID != plan.NewParentID)
            {
                SetStatus(Messages.MessageTexts.afG());
                return false;
            }
            // Remembers the confirmed parent so a repeated save does not ask again.
            // PreviewMovedCodeAsync, BindEditor and RevertParentSelection clear it.
            _moveConfirmedForParent = plan.NewParentID;
            return true;
        }

        /// <summary>يعرض الرمز بعد النقل داخل صندوق الرمز مباشرة وقبل الحفظ.</summary>
        private async Task PreviewMovedCodeAsync()
        {
            // Each preview takes a new sequence number. Any change of parent therefore needs a
            // fresh confirmation before saving.
            int preview = ++_previewSequence;
            _moveConfirmedForParent = 0;
            // Parent 0 or the original parent means no move. The stored code and classification
            // come back, and the status says which of the two cases applies.
            if (_editor.ParentAccountID <= 0 || _editor.ParentAccountID == _originalParentId)
            {
                RestoreOriginalCodeDisplay();
                SetStatus(_editor.ParentAccountID == _originalParentId
                          ? Messages.MessageTexts.afJ()
                          : Messages.MessageTexts.afi());
                return;
            }
            // Parent defaults load first so type, nature and level reflect the new parent.
            // ReadParentDefaultsAsync has its own token, and the sequence check right after drops
            // this preview if the user has picked again.
            await ReadParentDefaultsAsync();
            if (preview != _previewSequence)
            {
                return; // بدّل المستخدم الأب خلال التحميل.
            }
            try
            {
                int accountId = _editor.AccountID;
                int parentId = _editor.ParentAccountID;
                int mainDigits = AccountSettings.MainCodeDigits;
                int childDigits = AccountSettings.ChildCodeDigits;
                AccountTreeMovePlan plan = await Task.Run(() =>
                    _service.PlanAccountMove(accountId, parentId, mainDigits, childDigits));
                // Example: picking parent B and then C gives previews 5 and 6. When B's plan
                // returns, 5 does not equal 6, so the code box keeps C's result.
                if (preview != _previewSequence)
                {
                    return;
                }
                // A null plan leaves nothing to preview, so the original code and classification
                // are shown again.
                if (plan == null)
                {
                    RestoreOriginalCodeDisplay();
                    return;
                }
                // The planned code goes into both the model and the box. The category changes only
                // if the plan gives a positive id, while the family is always taken from the plan.
                _editor.AccountCode = plan.NewCode;
                SetText(_txtCode, plan.NewCode);
                if (plan.NewAccountCatID > 0)
                {
                    _editor.AccountCatID = plan.NewAccountCatID;
                }
                _editor.UasFamily = plan.NewUasFamily;
                UpdateSummaryStrip();
                int descendants = plan.DescendantCount;
                // The status shows old and new codes. When descendants will move too, it adds
                // their count with a singular text for exactly one and a plural text otherwise.
                SetStatus(Messages.MessageTexts.afj() + plan.OldCode + Localization2.UiStrings.LO() + plan.NewCode
                          + (descendants > 0 ? Messages.MessageTexts.afk() + descendants.ToString(CultureInfo.InvariantCulture)
                                               + (descendants == 1 ? Messages.MessageTexts.afl() : Messages.MessageTexts.afL())
                                             : Messages.MessageTexts.afK())
                          + Messages.MessageTexts.afM());
            }
            catch (InvalidOperationException exception)
            {
                if (preview != _previewSequence)
                {
                    return; // خطأ متقادم بعد تغيّر الأب — لا يمسح رمزًا أحدث.
                }
                // فشل المعاينة يعيد الأب والرمز الأصليين.
                RevertParentSelection();
                if (IsUserFacingValidation(exception))
                {
                    SetStatus(exception.Message);
                }
                else
                {
                    HandleAccountError(exception, Messages.MessageTexts.afm(), Messages.MessageTexts.afN(), MelroliaErrorCategory.Database);
                }
            }
            catch (Exception exception)
            {
                if (preview != _previewSequence)
                {
                    return;
                }
                RevertParentSelection();
                MelroliaErrorHandling.TryLogException(exception, MelroliaErrorCategory.Database, Messages.MessageTexts.afm(),
                    Localization2.UiStrings.IMZ(), null, Messages.MessageTexts.afn(), null, null, null, MelroliaErrorSeverity.Error);
                SetStatus(Messages.MessageTexts.afO());
            }
        }

        /// <summary>يعيد الرمز والنوع والطبيعة والفئة والعائلة الأصلية إلى النموذج والعرض.</summary>
        private void RestoreOriginalCodeDisplay()
        {
            // The code is restored only when an original code exists. Type, nature, category and
            // family are always restored, then the summary and visibility are recomputed.
            if (!string.IsNullOrEmpty(_originalCode))
            {
                _editor.AccountCode = _originalCode;
                SetText(_txtCode, _originalCode);
            }
            _editor.AccountType = _originalAccountType;
            _editor.DMType = _originalDMType;
            _editor.AccountCatID = _originalAccountCatID;
            _editor.UasFamily = _originalUasFamily;
            UpdateSummaryStrip();
            ApplyPartyVisibility();
            ApplyAdvancedVisibility();
        }

        /// <summary>يعيد اختيار الأب الأصلي دون إطلاق معاينة جديدة.</summary>
        private void RevertParentSelection()
        {
            // Restores the model and combo to the stored parent and clears any confirmation. The
            // binding flag is restored to its previous value rather than to false, so a call made
            // during a bind keeps the handlers muted.
            _editor.ParentAccountID = _originalParentId;
            _moveConfirmedForParent = 0;
            bool wasBinding = _bindingEditor;
            _bindingEditor = true;
            try
            {
                SetCombo(_cmbParent, _originalParentId);
            }
            finally
            {
                _bindingEditor = wasBinding;
            }
            RestoreOriginalCodeDisplay();
        }

        private async Task ReassignCodeForCurrentParent()
        {
            // Parent and main flag are read from the controls again, because callers reach this
            // from different handlers.
            _editor.ParentAccountID = ComboValue(_cmbParent);
            _editor.IsMainAccount = _chkMain != null && _chkMain.IsChecked.GetValueOrDefault();
            // With no parent the code box is emptied, but the model's code is left unchanged.
            if (_editor.ParentAccountID <= 0)
            {
                SetText(_txtCode, string.Empty);
                return;
            }
            try
            {
                // Main accounts use MainCodeDigits and child accounts use ChildCodeDigits. The
                // repository builds the code under the parent with that digit count.
                int digits = _editor.IsMainAccount ? AccountSettings.MainCodeDigits : AccountSettings.ChildCodeDigits;
                string code = await Task.Run(() => _service.BuildChildCode(_editor.ParentAccountID, _editor.IsMainAccount, digits));
                _editor.AccountCode = code;
                SetText(_txtCode, code);
                UpdateSummaryStrip();
            }
            catch (InvalidOperationException exception)
            {
                if (IsUserFacingValidation(exception))
                {
                    SetStatus(exception.Message);
                }
                else
                {
                    HandleAccountError(exception, Messages.MessageTexts.afo(), Messages.MessageTexts.afP(), MelroliaErrorCategory.Database);
                }
            }
            catch (Exception exception)
            {
                MelroliaErrorHandling.TryLogException(exception, MelroliaErrorCategory.Database, Messages.MessageTexts.afo(),
                    Localization2.UiStrings.IMZ(), null, Messages.MessageTexts.afp(), null, null, null, MelroliaErrorSeverity.Error);
                SetStatus(Messages.MessageTexts.afQ());
            }
        }

        private async Task ReloadParentListAsync(int keepParentId = 0)
        {
            // The show-all-families preference is read on the UI thread. Only the repository call
            // runs on the worker.
            bool showAll = AccountSettings.ShowAllChartFamilies;
            _lookups = await Task.Run(() =>
                _service.LoadLookups(showAll, keepParentId));
            // The parent list gets a leading id-0 row, so ComboValue returns 0 when the user
            // chooses no parent.
            FillCombo(_cmbParent, _lookups.Accounts, includeEmpty: true);
            FillCombo(_cmbPriceTier, PriceTierOptions(), includeEmpty: false);
            FillCombo(_cmbDefaultCurrency, _lookups.Currencies, includeEmpty: false);
            // The cost-center list always starts with an id-0 row; ReadEditorFromForm saves that
            // row as null.
            List<AccountsNativeLookupOption> defaultCostCenters = new List<AccountsNativeLookupOption>
            {
                new AccountsNativeLookupOption { Id = 0, Name = Messages.MessageTexts.afq() }
            };
            if (_lookups.CostCenters != null)
            {
                defaultCostCenters.AddRange(_lookups.CostCenters);
            }
            FillCombo(_cmbDefaultCostCenter, defaultCostCenters, includeEmpty: false);
            MelroliaCostCenterScope.ApplyToWpfCombo<AccountsNativeLookupOption>(_cmbDefaultCostCenter, o => o.Id, Localization2.UiStrings.ael());
            FillCombo(_cmbCurrencyPolicy, PolicyOptions(), includeEmpty: false);
            // Categories come from the lookups; UpdateSummaryStrip uses the same list to show the
            // category name.
            FillCombo(_cmbAccountCategory, _lookups.Categories, includeEmpty: false);
            // Type, nature and opening-side combos use fixed option lists. Nature and opening side
            // share the ids 0 and 1, debit and credit.
            FillCombo(_cmbAccountType, TypeOptions(), includeEmpty: false);
            FillCombo(_cmbNature, NatureOptions(), includeEmpty: false);
            FillCombo(_cmbOpeningSide, NatureOptions(), includeEmpty: false);
        }

        /// <summary>
        /// Tier ids run from 1 to 4. BindEditor shows any stored tier of zero or less as 1.
        /// </summary>
        private static List<AccountsNativeLookupOption> PriceTierOptions()
        {
            return new List<AccountsNativeLookupOption>
            {
                new AccountsNativeLookupOption { Id = 1, Name = Localization2.UiStrings.Imb() },
                new AccountsNativeLookupOption { Id = 2, Name = Localization2.UiStrings.ImC() },
                new AccountsNativeLookupOption { Id = 3, Name = Localization2.UiStrings.Imc() },
                new AccountsNativeLookupOption { Id = 4, Name = Localization2.UiStrings.ImD() }
            };
        }

        /// <summary>
        /// Ids 1 to 5 match AccountTypeCodes and AccountTypeToNativeEditor, and display names match
        /// AccountTypeName.
        /// </summary>
        private static List<AccountsNativeLookupOption> TypeOptions()
        {
            return new List<AccountsNativeLookupOption>
            {
                new AccountsNativeLookupOption { Id = 1, Name = Localization2.UiStrings.FU() },
                new AccountsNativeLookupOption { Id = 2, Name = Localization2.UiStrings.Fu() },
                new AccountsNativeLookupOption { Id = 3, Name = Localization2.UiStrings.FV() },
                new AccountsNativeLookupOption { Id = 4, Name = Localization2.UiStrings.Ikg() },
                new AccountsNativeLookupOption { Id = 5, Name = Localization2.UiStrings.IkG() }
            };
        }

        /// <summary>
        /// Ids 1 to 3 match the policy-string mapping in BindEditor and ReadEditorFromForm.
        /// </summary>
        private static List<AccountsNativeLookupOption> PolicyOptions()
        {
            return new List<AccountsNativeLookupOption>
            {
                new AccountsNativeLookupOption { Id = 1, Name = Localization2.UiStrings.Imd() },
                new AccountsNativeLookupOption { Id = 2, Name = Localization2.UiStrings.ImE() },
                new AccountsNativeLookupOption { Id = 3, Name = Localization2.UiStrings.Ime() }
            };
        }

        /// <summary>
        /// Id 0 is debit and id 1 is credit, the same meaning DMType uses.
        /// </summary>
        private static List<AccountsNativeLookupOption> NatureOptions()
        {
            return new List<AccountsNativeLookupOption>
            {
                new AccountsNativeLookupOption { Id = 0, Name = Localization2.UiStrings.bfd() },
                new AccountsNativeLookupOption { Id = 1, Name = Localization2.UiStrings.bfe() }
            };
        }

        private async Task SaveAndCloseAsync(bool stayForAnother)
        {
            decimal dummy;
            // Order matters: the opening amount is checked first and skipped when locked, and the
            // credit limit is checked only if it passes, so focus lands on the first bad field.
            if (!ReadDecimalField(_txtOpening, Localization2.UiStrings.DFE(), _editor != null && _editor.OpeningLocked,
                                  Messages.MessageTexts.afR(), out dummy)
                || !ReadDecimalField(_txtCredit, Localization2.UiStrings.IMO(), false, Messages.MessageTexts.afr(), out dummy))
            {
                return;
            }
            // The model is filled from the controls only after numeric validation, so ReadDecimal
            // sees text that parsed.
            ReadEditorFromForm();
            bool isNew = _editor.AccountID <= 0;
            // A new account needs add rights and an existing one needs edit rights. A null
            // permission record denies both.
            if (_pr == null || (isNew ? !_pr.CanAdd : !_pr.CanEdit))
            {
                SetStatus(isNew ? Localization2.UiStrings.ImG() : Localization2.UiStrings.Egj());
                return;
            }
            if (string.IsNullOrWhiteSpace(_editor.AccountName))
            {
                SetStatus(Localization2.UiStrings.Idx());
                _txtName.Focus();
                return;
            }
            // Name and permission checks come before the move confirmation, so the dialog never
            // appears for a save that would be refused anyway.
            if (!await EnsureMoveConfirmedAsync())
            {
                return;
            }
            UpdatePreviewButtons(true, Localization2.UiStrings.IGY());
            string pendingFamily = null;
            try
            {
                // Each successful save resets the tracker, sets SavedAnything, and raises Saved.
                // This happens before the outcome message is examined.
                AccountsNativeSaveOutcome outcome = await Task.Run(() => SaveFromEditor());
                _tracker.Reset();
                SavedAnything = true;
                Action saved = Saved;
                if (saved != null)
                {
                    saved();
                }
                string message = Messages.MessageTexts.afS();
                // After a move, the from and to codes and the descendant count are added to the
                // message. The stored snapshot is updated, so later previews compare against the
                // new position.
                if (outcome != null && outcome.Moved)
                {
                    message += Messages.MessageTexts.afs() + outcome.MovedFromCode + Localization2.UiStrings.LO() + outcome.MovedToCode;
                    message += outcome.MovedDescendants > 0
                                   ? Messages.MessageTexts.afT() + outcome.MovedDescendants.ToString(CultureInfo.InvariantCulture)
                                     + (outcome.MovedDescendants == 1 ? Messages.MessageTexts.afl() : Messages.MessageTexts.afL())
                                   : Localization2.UiStrings.El();
                    _originalParentId = _editor.ParentAccountID;
                    _originalCode = outcome.MovedToCode;
                    _originalAccountType = _editor.AccountType ?? string.Empty;
                    _originalDMType = _editor.DMType;
                    _originalAccountCatID = _editor.AccountCatID;
                    _originalUasFamily = _editor.UasFamily ?? string.Empty;
                    _moveConfirmedForParent = 0;
                }
                // When the opening entry was not posted, the form stays open with the message. A
                // posted entry with a registration code adds that code to the message, and a
                // posted entry without one still counts as completed.
                bool completed = true;
                if (outcome != null && !string.IsNullOrWhiteSpace(outcome.OpeningMessage))
                {
                    message += Localization2.UiStrings.LB() + outcome.OpeningMessage;
                    if (outcome.OpeningPosted && !string.IsNullOrWhiteSpace(outcome.OpeningRegCode))
                    {
                        message += Messages.MessageTexts.aft() + outcome.OpeningRegCode + Localization2.UiStrings.EU();
                    }
                    else if (!outcome.OpeningPosted)
                    {
                        completed = false;
                    }
                }
                if (!completed)
                {
                    SetStatus(message);
                    return;
                }
                // Save-and-new builds a fresh model under the same parent, regenerates the code,
                // resets the tracker, and moves focus to the name.
                if (stayForAnother)
                {
                    int parentId = _editor.ParentAccountID;
                    AccountsNativeEditorModel fresh = await Task.Run(() => _service.CreateAccountModel(parentId));
                    BindEditor(fresh);
                    if (parentId > 0)
                    {
                        await ReassignCodeForCurrentParent();
                    }
                    _tracker.Reset();
                    SetStatus(message + Messages.MessageTexts.afU());
                    _txtName.Focus();
                    return;
                }
                RequestClose();
            }
            catch (ChartFamilyActivationRequiredException requirement)
            {
                // عائلة الفئة المختارة مخفية من قائمة الخيارات — الحفظ ينتظر تفعيلها.
                pendingFamily = requirement.Family;
            }
            catch (InvalidOperationException exception)
            {
                if (IsUserFacingValidation(exception))
                {
                    SetStatus(exception.Message);
                }
                else
                {
                    HandleAccountError(exception, Messages.MessageTexts.afu(), Messages.MessageTexts.afV(), MelroliaErrorCategory.Database);
                }
            }
            catch (Exception exception)
            {
                MelroliaErrorHandling.TryLogException(exception, MelroliaErrorCategory.Database, Messages.MessageTexts.afu(),
                    Localization2.UiStrings.IMZ(), null, Messages.MessageTexts.afv(), null, null, null, MelroliaErrorSeverity.Error);
                SetStatus(Messages.MessageTexts.afW());
            }
            finally
            {
                UpdatePreviewButtons(false, null);
            }
            // Example: the first save throws, the flag is false, so the user is asked to activate
            // the family. Activation sets the flag and saves again. If that save throws too, the
            // flag is cleared and a status message ends the loop.
            if (pendingFamily == null)
            {
                _familyActivationRetried = false;
                return;
            }
            if (_familyActivationRetried)
            {
                _familyActivationRetried = false;
                SetStatus(Messages.MessageTexts.afw());
                return;
            }
            await ActivateFamilyThenRetryAsync(pendingFamily, stayForAnother);
        }

        /// <summary>
        /// Declining leaves the save undone and names the family in the status. Activation runs on
        /// a worker with the current user's id, and a failure is logged and reported without
        /// retrying.
        /// </summary>
        private async Task ActivateFamilyThenRetryAsync(string family, bool stayForAnother)
        {
            string label = ChartFamilyService.Title(family);
            bool confirmed = MelroliaDialogs.Confirm(this, Messages.MessageTexts.aFU(),
                Messages.MessageTexts.aFu() + label + Messages.MessageTexts.aFV() + Environment.NewLine + Messages.MessageTexts.aFv(),
                Messages.MessageTexts.aFW(), Localization2.UiStrings.EUA(), false, false);
            if (!confirmed)
            {
                SetStatus(Messages.MessageTexts.aFw() + label + Messages.MessageTexts.aFX());
                return;
            }
            try
            {
                int userId = AppSettings2.Default.CurrentUserID;
                await Task.Run(() => ChartFamilyService.ActivateExtra(family, userId));
            }
            catch (Exception exception)
            {
                MelroliaErrorHandling.TryLogException(exception, MelroliaErrorCategory.Accounting,
                    Messages.MessageTexts.aFx(), Localization2.UiStrings.IMZ(), null, Messages.MessageTexts.aFY(), null, null, null,
                    MelroliaErrorSeverity.Error);
                SetStatus(Messages.MessageTexts.aFy() + label + Messages.MessageTexts.aFZ());
                return;
            }
            UpdateSummaryStrip();
            // The flag marks the next save as the single retry. SaveAndCloseAsync validates and
            // reads the form again from scratch.
            _familyActivationRetried = true;
            await SaveAndCloseAsync(stayForAnother);
        }

        /// <summary>
        /// Skipped while binding, so loading a model does not override its stored opening side.
        /// </summary>
        private void OnNatureChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_bindingEditor)
            {
                return;
            }
            ApplyNatureHint();
        }

        private void RequestClose()
        {
            // The delegate is copied to a local before it is invoked. With no subscriber nothing
            // happens, and the control stays open.
            Action closeRequested = CloseRequested;
            if (closeRequested != null)
            {
                closeRequested();
            }
        }

        /// <summary>
        /// A null message clears the status line.
        /// </summary>
        private void SetStatus(string text)
        {
            if (_txtStatus != null)
            {
                _txtStatus.Text = text ?? string.Empty;
            }
        }
    }
}
