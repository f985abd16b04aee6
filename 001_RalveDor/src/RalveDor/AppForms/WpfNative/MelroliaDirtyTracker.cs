/*
 * Tracks whether a form's editable controls hold values that differ from a snapshot taken at
 * Reset, and asks the user to save or discard when they do. Attach registers handlers on root
 * elements for text, ComboBox selection, toggle and password changes. Reset records each supported
 * descendant's value as its baseline, and later changes are compared against it. A change counts
 * only when MelroliaUserInputSentinel has noted user input since the last Reset and no Suspend
 * scope is open; otherwise it just refreshes the baseline. The tracker is dirty when MarkDirty set
 * the explicit flag or any control still differs, and DirtyChanged fires on each flip.
 */
global using DaqiqDirtyTracker = RalveDor.AppForms.WpfNative.MelroliaDirtyTracker;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace RalveDor.AppForms.WpfNative
{
    public sealed class MelroliaDirtyTracker
    {
        public const string DefaultTitle = "تغييرات غير محفوظة";

        /// <summary>
        /// The flag is inherited down the tree, so setting it on a panel excludes the controls
        /// inside it from CheckValue.
        /// </summary>
        public static readonly DependencyProperty IgnoreProperty =
            DependencyProperty.RegisterAttached(Localization2.UiStrings.IPw(), typeof(bool), typeof(MelroliaDirtyTracker),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

        public static void SetIgnore(DependencyObject element, bool value) => element.SetValue(IgnoreProperty, value);
        public static bool GetIgnore(DependencyObject element) => (bool)element.GetValue(IgnoreProperty);

        public string EntityName { get; set; }

        public event Action<bool> DirtyChanged;

        public bool IsDirty => _dirty;

        public bool IsSuspended => _suspend > 0;

        public int DifferingCount => _differing.Count;

        private readonly List<UIElement> _roots = new List<UIElement>();
        /// <summary>
        /// Holds the last accepted value of each control, in the string form produced by
        /// ReadElementValue.
        /// </summary>
        private readonly Dictionary<DependencyObject, string> _baseline = new Dictionary<DependencyObject, string>();
        /// <summary>
        /// Holds the controls whose current value differs from their baseline; the tracker is dirty
        /// while this set is non-empty or MarkDirty was called.
        /// </summary>
        private readonly HashSet<DependencyObject> _differing = new HashSet<DependencyObject>();
        /// <summary>
        /// The handlers are stored in fields so Detach can remove the same delegate instances that
        /// Attach added.
        /// </summary>
        private readonly TextChangedEventHandler _onText;
        private readonly SelectionChangedEventHandler _onSelection;
        private readonly RoutedEventHandler _onToggle;
        private int _suspend;
        private bool _explicitDirty;
        private bool _dirty;

        /// <summary>
        /// _resetStamp is the input stamp taken at the last Reset or at construction, and
        /// UserInteracted compares against it. _inputKey caches the window key once one has been
        /// found.
        /// </summary>
        private long _resetStamp;
        private object _inputKey;

        public MelroliaDirtyTracker(string entityName = null)
        {
            EntityName = string.IsNullOrWhiteSpace(entityName) ? Localization2.UiStrings.aMo() : entityName.Trim();
            MelroliaUserInputSentinel.Ensure();
            _resetStamp = MelroliaUserInputSentinel.GlobalStamp;
            _onText = OnValueChanged;
            _onSelection = OnValueChanged;
            _onToggle = OnValueChanged;
        }

        /// <summary>
        /// Handlers are added with handledEventsToo set, so changes still register when a control
        /// marks the routed event handled. A root that is already attached is ignored, so it never
        /// gets duplicate handlers.
        /// </summary>
        public MelroliaDirtyTracker Attach(UIElement root)
        {
            if (root == null || _roots.Contains(root))
                return this;
            _roots.Add(root);
            root.AddHandler(TextBoxBase.TextChangedEvent, _onText, true);
            root.AddHandler(Selector.SelectionChangedEvent, _onSelection, true);
            root.AddHandler(ToggleButton.CheckedEvent, _onToggle, true);
            root.AddHandler(ToggleButton.UncheckedEvent, _onToggle, true);
            root.AddHandler(ToggleButton.IndeterminateEvent, _onToggle, true);
            root.AddHandler(PasswordBox.PasswordChangedEvent, _onToggle, true);
            return this;
        }

        public void Detach(UIElement root)
        {
            if (root == null || !_roots.Remove(root))
                return;
            root.RemoveHandler(TextBoxBase.TextChangedEvent, _onText);
            root.RemoveHandler(Selector.SelectionChangedEvent, _onSelection);
            root.RemoveHandler(ToggleButton.CheckedEvent, _onToggle);
            root.RemoveHandler(ToggleButton.UncheckedEvent, _onToggle);
            root.RemoveHandler(ToggleButton.IndeterminateEvent, _onToggle);
            root.RemoveHandler(PasswordBox.PasswordChangedEvent, _onToggle);
        }

        /// <summary>
        /// Only committed cell edits mark the tracker dirty, and cancelled edits are ignored. Grid
        /// cells are not compared to a baseline, and Detach does not remove this handler.
        /// </summary>
        public MelroliaDirtyTracker TrackGrid(DataGrid grid)
        {
            if (grid != null)
                grid.CellEditEnding += (s, e) => { if (e.EditAction == DataGridEditAction.Commit) MarkDirty(); };
            return this;
        }

        /// <summary>
        /// Ignored while suspended or before any user input since Reset, so setup done by code
        /// cannot mark the form dirty. Once set, only Reset clears the flag.
        /// </summary>
        public void MarkDirty()
        {
            if (_suspend > 0 || !UserInteracted)
                return;
            _explicitDirty = true;
            RaiseIfChanged();
        }

        /// <summary>
        /// State is cleared before the snapshot so every control gets a fresh baseline, and the
        /// stamp is taken afterwards so the snapshot counts as taken before input. A second
        /// snapshot is queued at Loaded priority to pick up controls filled or created after this
        /// call; it is skipped if the user has given input in the meantime.
        /// </summary>
        public void Reset()
        {
            _explicitDirty = false;
            _differing.Clear();
            _baseline.Clear();
            ResnapshotAll();
            _resetStamp = CurrentStamp();
            RaiseIfChanged();

            if (_roots.Count > 0)
            {
                _roots[0].Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Loaded,
                    new Action(ResnapshotLateIfUntouched));
            }
        }

        private void ResnapshotAll()
        {
            var visited = new HashSet<DependencyObject>();
            foreach (var r in _roots) Snapshot(r, visited);
        }

        /// <summary>
        /// Scopes nest by counting. While any scope is open, values written become the baseline
        /// instead of counting as changes.
        /// </summary>
        public IDisposable Suspend()
        {
            _suspend++;
            return new SuspendScope(this);
        }

        private sealed class SuspendScope : IDisposable
        {
            private MelroliaDirtyTracker _owner;
            public SuspendScope(MelroliaDirtyTracker owner) { _owner = owner; }
            /// <summary>
            /// Disposing twice decrements only once, because _owner is cleared on the first call.
            /// </summary>
            public void Dispose()
            {
                if (_owner == null) return;
                if (_owner._suspend > 0) _owner._suspend--;
                _owner = null;
            }
        }

        /// <summary>
        /// Returns true at once when the tracker is clean; otherwise the result comes from the
        /// confirmation dialog.
        /// </summary>
        public bool ConfirmDiscard(object owner)
        {
            if (!_dirty)
                return true;
            return MelroliaDialogs.Confirm(owner, Localization2.UiStrings.Esq(),
                Localization2.UiStrings.fSu() + EntityName + Localization2.UiStrings.El() + Environment.NewLine + Localization2.UiStrings.fSV(),
                Localization2.UiStrings.fSv(), Localization2.UiStrings.fLN(), false, true);
        }

        /// <summary>
        /// A clean tracker answers No without showing a dialog.
        /// </summary>
        public MelroliaDialogResult AskSaveOrDiscard(object owner)
        {
            if (!_dirty)
                return MelroliaDialogResult.No;
            return MelroliaDialogs.ConfirmYesNoCancel(owner, Localization2.UiStrings.Esq(),
                Localization2.UiStrings.fSu() + EntityName + Localization2.UiStrings.El() + Environment.NewLine + Localization2.UiStrings.IPW(),
                Localization2.UiStrings.HW(), Localization2.UiStrings.aJ(), Localization2.UiStrings.aI());
        }

        /// <summary>
        /// True once the stamp for this tracker's window has moved past the one captured at Reset.
        /// For example, after a reset at stamp 6, a key press in that window raises the stamp to 7.
        /// </summary>
        public bool UserInteracted => CurrentStamp() > _resetStamp;

        /// <summary>
        /// The window key comes from the first attached root that is shown in a window and is then
        /// cached. Until one is found, input anywhere in the process counts through the global
        /// stamp.
        /// </summary>
        private long CurrentStamp()
        {
            if (_inputKey == null)
            {
                foreach (var root in _roots)
                {
                    _inputKey = MelroliaUserInputSentinel.KeyOf(root);
                    if (_inputKey != null)
                        break;
                }
            }
            if (_inputKey == null)
                return MelroliaUserInputSentinel.GlobalStamp;
            return MelroliaUserInputSentinel.StampFor(_inputKey);
        }

        private void OnValueChanged(object sender, RoutedEventArgs e)
        {
            CheckValue(e.OriginalSource as DependencyObject);
        }

        private new void OnValueChanged(object sender, TextChangedEventArgs e)
        {
            CheckValue(e.OriginalSource as DependencyObject);
        }

        /// <summary>
        /// Only ComboBox selection changes are compared; selection events that bubble up from list
        /// boxes, grids or tab controls are ignored.
        /// </summary>
        private new void OnValueChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource is ComboBox)
                CheckValue(e.OriginalSource as DependencyObject);
        }

        /// <summary>
        /// Skips read-only text boxes, ignored subtrees and unsupported control types. A control
        /// with no baseline yet counts as changed only while it holds keyboard focus; otherwise its
        /// value is adopted as the baseline. Changing a value back to its baseline removes the
        /// control from the differing set.
        /// </summary>
        private void CheckValue(DependencyObject element)
        {
            if (element == null || GetIgnore(element))
                return;
            if (element is TextBox tb && tb.IsReadOnly)
                return;

            string now = ReadElementValue(element);
            if (now == null)
                return;

            if (_suspend > 0 || !UserInteracted)
            {
                _baseline[element] = now;
                return;
            }

            if (_baseline.TryGetValue(element, out string was))
            {
                if (string.Equals(was, now, StringComparison.Ordinal))
                    _differing.Remove(element);
                else
                    _differing.Add(element);
            }
            else
            {
                bool focused = element is UIElement ui && ui.IsKeyboardFocusWithin;
                if (focused)
                    _differing.Add(element);
                else
                    _baseline[element] = now;
            }
            RaiseIfChanged();
        }

        private void RaiseIfChanged()
        {
            bool next = _explicitDirty || _differing.Count > 0;
            if (next == _dirty)
                return;
            _dirty = next;
            DirtyChanged?.Invoke(_dirty);
        }

        private void ResnapshotLateIfUntouched()
        {
            if (!UserInteracted)
                ResnapshotAll();
        }

        /// <summary>
        /// Walks both logical and visual children, and the visited set prevents repeats where the
        /// two trees overlap. Controls that already differ keep their old baseline, so a late
        /// re-snapshot cannot hide an edit.
        /// </summary>
        private void Snapshot(DependencyObject element, HashSet<DependencyObject> visited)
        {
            if (element == null || !visited.Add(element))
                return;

            string now = ReadElementValue(element);
            if (now != null && !_differing.Contains(element))
                _baseline[element] = now;

            foreach (var logicalChild in LogicalTreeHelper.GetChildren(element))
                Snapshot(logicalChild as DependencyObject, visited);

            int count = 0;
            if (element is Visual || element is System.Windows.Media.Media3D.Visual3D)
            {
                // Counting visual children can throw for some elements, which are then treated as
                // having none.
                try { count = VisualTreeHelper.GetChildrenCount(element); }
                catch (InvalidOperationException) { count = 0; }
            }
            for (int i = 0; i < count; i++)
                Snapshot(VisualTreeHelper.GetChild(element, i), visited);
        }

        /// <summary>
        /// Encodes a control's value as a comparable string, or returns null for types the tracker
        /// does not follow. Non-editable ComboBoxes combine the selected index and value, so a
        /// change to either one differs. A DatePicker uses the date's ticks, and a ToggleButton
        /// maps null, true and false to separate UiStrings values.
        /// </summary>
        internal static string ReadElementValue(DependencyObject element)
        {
            if (element is TextBox tb)
                return tb.Text ?? string.Empty;
            if (element is PasswordBox pb)
                return pb.Password ?? string.Empty;
            if (element is ComboBox cb)
                return cb.IsEditable
                    ? (cb.Text ?? string.Empty)
                    : cb.SelectedIndex.ToString(CultureInfo.InvariantCulture) + Localization2.UiStrings.kc() + Convert.ToString(cb.SelectedValue, CultureInfo.InvariantCulture);
            if (element is ToggleButton tg)
                return tg.IsChecked == null ? Localization2.UiStrings.Jg() : tg.IsChecked.Value ? Localization2.UiStrings.Ro() : Localization2.UiStrings.RP();
            if (element is DatePicker dp)
                return dp.SelectedDate.HasValue ? dp.SelectedDate.Value.Ticks.ToString(CultureInfo.InvariantCulture) : string.Empty;
            return null;
        }
    }
}
