/*
 * Builds a store transfer entry screen entirely in code and holds the state its handlers share.
 * The constructor lays out a header card with number, status, three kind chips and six input
 * fields, then a toolbar, an info bar, a search row, the grid card, stat tiles and a toast, all in
 * one DockPanel with a busy overlay drawn on top. Event handlers are wired only after each control
 * exists, and the dirty tracker is attached to the finished tree. Small nested helpers hold
 * reusable LINQ delegates, match a picked item unit to an existing line, and undo one UI
 * suspension.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RalveDor.AppForms.WpfNative;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// The main piece of the store transfer entry surface, written from the other pieces: the fields
    /// they share and the constructor that puts the header, search row, grid and tiles together.
    /// </summary>
    public sealed partial class StoreTransferEntryWpfSurface : UserControl
    {
        /// <summary>
        /// Line rows for the grid; the constructor subscribes OnLinesChanged to its
        /// CollectionChanged event.
        /// </summary>
        private readonly ObservableCollection<StoreTransferEntryLine> _lines = new ObservableCollection<StoreTransferEntryLine>();
        private readonly MelroliaDirtyTracker _tracker = new MelroliaDirtyTracker();
        private readonly FormKit.Toast _toast = new FormKit.Toast();

        private RalveDor.Permission.PermissionRecord _pr;
        private bool _canSave, _canPost, _canViewCost, _canEditCost, _canPrint, _canExport;
        private bool _busy, _initialized, _isEditMode, _fiscalYearClosed, _usesPostedCost;
        /// <summary>
        /// _suppressUi is a counter rather than a flag; SuspendContext.ResumeUi decrements it once
        /// per scope.
        /// </summary>
        private int _session, _suppressUi, _kind, _currentTransferId, _pendingTransferId, _currentStoreId, _defaultStoreId, _status;
        private string _transferNo = string.Empty, _lastIssue;
        private DateTime _dateSeed;
        private DateTime? _loadedCreatedAt;

        private DataGrid _grid;
        private TextBox _txtSearch, _txtNotes, _txtTime;
        private DatePicker _dtDate;
        private ComboBox _cmbSource, _cmbDest, _cmbCenter;
        private RadioButton[] _kindChips;
        private Button _btnPick, _btnNew, _btnSave, _btnPost, _btnPrint, _btnPrintSettings, _btnPdf;
        private Border _searchHost, _headerCard, _infoBar, _statusPill, _costTile, _overTile;
        private FrameworkElement _busyPanel;
        private TextBlock _searchPlaceholder, _emptyState, _statLines, _statQty, _statCost, _statOver, _numberText, _statusText,
            _costPolicyText, _infoGlyph, _infoText, _busyText;
        private DataGridTemplateColumn _colConvertUnit, _colFromFactor, _colToFactor, _colResult, _colMeasure, _colMeasureText, _colCost, _colTotal;

        public StoreTransferEntryWpfSurface(FrmStoreTransferWpfHost host, StoreTransferEntryService service, int transferId)
        {
            _host = host;
            _service = service;
            // Any non-positive id is stored as 0, so -5 becomes 0 while 12 stays 12.
            _pendingTransferId = transferId > 0 ? transferId : 0;

            var header = new StackPanel();
            var top = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            _numberText = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            _statusText = new TextBlock { Margin = new Thickness(10, 2, 10, 2) };
            _statusPill = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Margin = new Thickness(8, 0, 0, 0), Child = _statusText };
            // The right-docked pill is added before the number text because a DockPanel lets its
            // last child fill the remaining width.
            DockPanel.SetDock(_statusPill, Dock.Right);
            top.Children.Add(_statusPill);
            top.Children.Add(_numberText);
            header.Children.Add(top);

            var chips = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            // Three chips; each Tag holds its index 0 to 2 while its caption shows 1 to 3.
            _kindChips = new RadioButton[3];
            for (int i = 0; i < _kindChips.Length; i++)
            {
                // The shared GroupName, the string "_kindChips", makes checking one chip uncheck
                // the other two.
                _kindChips[i] = new RadioButton { GroupName = nameof(_kindChips), Tag = i, Content = (i + 1).ToString(), Margin = new Thickness(0, 0, 12, 0) };
                _kindChips[i].Checked += OnKindChipChecked;
                chips.Children.Add(_kindChips[i]);
            }
            header.Children.Add(chips);

            // A single row puts all six fields side by side in equal-width cells.
            var fields = new UniformGrid { Rows = 1 };
            fields.Children.Add(FormKit.ComboField(UiStrings.SourceStoreCaption(), out _cmbSource));
            fields.Children.Add(FormKit.ComboField(UiStrings.DestStoreCaption(), out _cmbDest));
            fields.Children.Add(FormKit.ComboField(UiStrings.CostCenterCaption(), out _cmbCenter));
            fields.Children.Add(FormKit.DateField(UiStrings.DateCaption(), out _dtDate));
            fields.Children.Add(FormKit.Field(UiStrings.TimeCaption(), out _txtTime));
            fields.Children.Add(FormKit.Field(UiStrings.NotesCaption(), out _txtNotes));
            header.Children.Add(fields);
            // The three combos display the Name property of whatever items they are given.
            foreach (var combo in new[] { _cmbSource, _cmbDest, _cmbCenter })
                combo.DisplayMemberPath = nameof(AccountPickerOption.Name);
            _cmbSource.SelectionChanged += OnSourceSelected;
            _cmbDest.SelectionChanged += OnDestSelected;
            _cmbCenter.SelectionChanged += OnCenterSelected;
            _txtNotes.TextChanged += OnNotesTextChanged;
            _txtTime.TextChanged += OnTimeTextChanged;
            _costPolicyText = new TextBlock { Foreground = FormKit.MutedBrush(), Margin = new Thickness(0, 6, 0, 0) };
            header.Children.Add(_costPolicyText);
            _headerCard = FormKit.Card(new Thickness(12), 12, header);

            var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 8) };
            _btnNew = AddToolbarButton(toolbar, UiStrings.NewButton(), OnNewClicked);
            _btnSave = AddToolbarButton(toolbar, UiStrings.SaveButton(), OnSaveClicked);
            _btnPost = AddToolbarButton(toolbar, UiStrings.PostButton(), OnPostClicked);
            _btnPrint = AddToolbarButton(toolbar, UiStrings.PrintButton(), OnPrintClicked);
            _btnPrintSettings = AddToolbarButton(toolbar, UiStrings.PrintSettingsButton(), OnPrintSettingsClicked);
            _btnPdf = AddToolbarButton(toolbar, UiStrings.PdfButton(), OnPdfClicked);

            _infoGlyph = new TextBlock { Margin = new Thickness(0, 0, 8, 0) };
            _infoText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            var info = new StackPanel { Orientation = Orientation.Horizontal };
            info.Children.Add(_infoGlyph);
            info.Children.Add(_infoText);
            _infoBar = new Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed, Child = info };

            _busyText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // Starts collapsed; at 0.85 opacity it mostly covers the content beneath it.
            _busyPanel = new Border { Background = FormKit.SoftBackgroundBrush(), Opacity = 0.85, Visibility = Visibility.Collapsed, Child = _busyText };

            var root = new DockPanel { Margin = new Thickness(12) };
            // Docked to the top in this order, so the header sits highest and the search row
            // lowest.
            foreach (var part in new[] { _headerCard, toolbar, _infoBar, BuildSearchRow() })
            {
                DockPanel.SetDock(part, Dock.Top);
                root.Children.Add(part);
            }
            var tiles = BuildStatTiles();
            // The tiles are added before the toast, so they take the bottom edge and the toast
            // sits just above them.
            DockPanel.SetDock(tiles, Dock.Bottom);
            root.Children.Add(tiles);
            DockPanel.SetDock(_toast.Root, Dock.Bottom);
            root.Children.Add(_toast.Root);
            // The grid card is the last child and therefore fills whatever space the top and
            // bottom parts leave.
            root.Children.Add(BuildGridCard());
            // Both children share the single cell; the busy panel is added second and so draws
            // over the form.
            var layers = new Grid();
            layers.Children.Add(root);
            layers.Children.Add(_busyPanel);
            Content = layers;

            _lines.CollectionChanged += OnLinesChanged;
            // Attached to root, which holds every part except the busy overlay.
            _tracker.Attach(root);
            // PreviewKeyDown tunnels down before any child sees the key, whereas KeyDown bubbles
            // up only if no child has marked it handled.
            PreviewKeyDown += HandleShortcuts;
            KeyDown += HandleEscapeKey;
        }

        /// <summary>Delegates the LINQ calls of the other pieces share, made once and reused.</summary>
        private sealed class DelegateCache
        {
            /// <summary>
            /// Instance3 is a static singleton; the three static Func fields start out null.
            /// </summary>
            public static readonly DelegateCache Instance3 = new DelegateCache();
            public static Func<FrmItemPicker.PickedItem, int> PickedUnitIdSelector;
            public static Func<StoreTransferEntryLine, bool> ZeroQtyPredicate;
            public static Func<StoreTransferEntryLine, decimal> LineCostSelector;

            internal int GetPickedUnitId(FrmItemPicker.PickedItem v) => v.ItemUnitID;
            /// <summary>
            /// Only a positive ItemUnitID counts as having a unit; 0 or negative values do not.
            /// </summary>
            internal bool HasUnit(StoreTransferEntryLine v) => v.ItemUnitID > 0;
            internal decimal GetLineCost(StoreTransferEntryLine v) => v.LineTotalCost;
            internal void AttachMathInputTo(object sender, RoutedEventArgs e)
            {
                // Senders that are not a TextBox are ignored.
                if (sender is TextBox box) DaqiqWpfMathInputBehavior.Attach(box);
            }
        }

        /// <summary>Finds the line that already holds the picked item unit.</summary>
        private sealed class UnitMatcher
        {
            public FrmItemPicker.PickedItem item;
            /// <summary>
            /// Null lines never match, and matching compares ItemUnitID alone, so two lines with
            /// the same unit would both match.
            /// </summary>
            internal bool MatchesItemUnit(StoreTransferEntryLine line) => line != null && line.ItemUnitID == item.ItemUnitID;
        }

        /// <summary>One SuspendUi scope: resuming undoes its count and its tracker suspension.</summary>
        private sealed class SuspendContext
        {
            public StoreTransferEntryWpfSurface Owner;
            public IDisposable suspended;
            internal void ResumeUi()
            {
                // Undoes one increment of the counter; the held disposable may be null and is then
                // skipped.
                Owner._suppressUi--;
                suspended?.Dispose();
            }
        }

        private static Button AddToolbarButton(Panel toolbar, string text, RoutedEventHandler handler)
        {
            var button = FormKit.OutlineActionButton(text, 0, false);
            // The 6-unit right margin spaces the buttons along the horizontal toolbar.
            button.Margin = new Thickness(0, 0, 6, 0);
            button.Click += handler;
            toolbar.Children.Add(button);
            // The button is returned so the constructor can keep it in its field.
            return button;
        }
    }
}
