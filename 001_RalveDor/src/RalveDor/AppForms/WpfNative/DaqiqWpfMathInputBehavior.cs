/*
 * Adds inline arithmetic to numeric WPF TextBoxes and DataGrid cells, and the global alias exposes
 * the same class under a second name across the project. Typed text and pastes go through
 * DaqiqInlineMathEngine. A formula is replaced by its result on Enter, Tab, F2–F12, Ctrl+S, when
 * the box loses focus, or when a grid cell commits. Each box carries an attached MathBoxOptions
 * value, whose presence also marks it as already wired. A grid carries a GridMathOptions value,
 * attaches the box behavior to each editing TextBox in PreparingCellForEdit and validates it in
 * CellEditEnding, and TryEvaluateAndApplyToTextBox is the shared commit path for boxes and grids.
 */
global using MelroliaWpfMathInputBehavior = RalveDor.AppForms.WpfNative.DaqiqWpfMathInputBehavior;
using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RalveDor.Classes;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// تفعيل الإدخال الحسابي داخل صناديق الأرقام في نوافذ WPF داخل RalveDor.
    ///
    /// الاستخدام البسيط:
    ///   DaqiqWpfMathInputBehavior.Attach(TotalDebitTextBox);
    ///   DaqiqWpfMathInputBehavior.Attach(TotalDebitTextBox, allowNegative: false, maxDecimals: 6);
    ///
    /// لعمود DataGrid:
    ///   DaqiqWpfMathInputBehavior.AttachGrid(LedgerGrid);
    ///   DaqiqWpfMathInputBehavior.AttachGrid(LedgerGrid, col => col == colDebit || col == colCredit);
    ///   أو تعليم الأعمدة مباشرة:
    ///     DaqiqWpfMathInputBehavior.MarkColumnAsMathEnabled(colDebit);
    ///     DaqiqWpfMathInputBehavior.MarkColumnAsMathEnabled(colCredit);
    ///     DaqiqWpfMathInputBehavior.AttachGrid(LedgerGrid);
    ///
    /// السلوك:
    /// - يتم فلترة كل ما يُكتب داخل صندوق الرقم عبر محرك الحساب المضمّن.
    /// - عند Enter أو Tab أو الخروج من الصندوق تُقيَّم الصيغة الحسابية ويوضع ناتجها.
    /// - عند اللصق يتم التحقق من أن النص الملصق صالح قبل إدخاله.
    /// - دقة التقريب حتى 6 منازل افتراضاً.
    /// </summary>
    public static class DaqiqWpfMathInputBehavior
    {
        /// <summary>
        /// Per-box settings; a non-null value is how Attach tells that a box already has its
        /// handlers hooked.
        /// </summary>
        private static readonly DependencyProperty OptionsProperty =
            DependencyProperty.RegisterAttached(
                "DaqiqMathOptions",
                typeof(MathBoxOptions),
                typeof(DaqiqWpfMathInputBehavior),
                new PropertyMetadata(null));

        /// <summary>
        /// Set to true only while TryEvaluateAndApplyToTextBox rewrites Text and pushes the
        /// binding, so an evaluation re-entered during that window returns true at once instead of
        /// running again.
        /// </summary>
        private static readonly DependencyProperty IsCommittedGuardProperty =
            DependencyProperty.RegisterAttached(
                "DaqiqMathCommittedGuard",
                typeof(bool),
                typeof(DaqiqWpfMathInputBehavior),
                new PropertyMetadata(false));

        /// <summary>
        /// Per-grid settings; a non-null value means the grid's edit events are already hooked.
        /// </summary>
        private static readonly DependencyProperty GridOptionsProperty =
            DependencyProperty.RegisterAttached(
                "DaqiqMathGridOptions",
                typeof(GridMathOptions),
                typeof(DaqiqWpfMathInputBehavior),
                new PropertyMetadata(null));

        /// <summary>
        /// علامة خاصة يمكن وضعها على عمود محدّد داخل DataGrid.
        /// </summary>
        private static readonly DependencyProperty IsNumericMathColumnProperty =
            DependencyProperty.RegisterAttached(
                "DaqiqMathNumericColumn",
                typeof(bool),
                typeof(DaqiqWpfMathInputBehavior),
                new PropertyMetadata(false));

        /// <summary>
        /// علّم عموداً داخل DataGrid ليعامَل ككتلة رقمية (للاستخدام مع AttachGrid بدون predicate).
        /// </summary>
        public static void MarkColumnAsMathEnabled(DataGridColumn column, bool enabled = true)
        {
            if (column == null)
            {
                return;
            }

            // Stored on the column itself; the grid handlers read it only when AttachGrid was
            // given no predicate.
            column.SetValue(IsNumericMathColumnProperty, enabled);
        }

        public static bool IsColumnMathEnabled(DataGridColumn column)
        {
            // A null column counts as not enabled.
            return column != null && (bool)column.GetValue(IsNumericMathColumnProperty);
        }

        /// <summary>
        /// تفعيل سلوك الرياضيات على TextBox يعرض حقل رقم مالي/محاسبي.
        /// allowStandalonePercent: إن كان false ترفض الصيغة التي تنتهي بـ % بدون عملية حسابية.
        /// </summary>
        public static void Attach(
            TextBox textBox,
            bool allowNegative = false,
            int maxDecimals = 6,
            bool interceptEnterWhenFormula = false,
            bool allowStandalonePercent = true,
            Action<string> onWarning = null,
            Action<string> onError = null)
        {
            if (textBox == null)
            {
                return;
            }

            // Reusing the existing options object lets repeated calls, such as one per grid cell
            // edit, change settings in place; the handlers read the options from the box at event
            // time, so new values apply without re-hooking.
            MathBoxOptions old = textBox.GetValue(OptionsProperty) as MathBoxOptions;
            MathBoxOptions opts = old ?? new MathBoxOptions();
            opts.AllowNegative = allowNegative;
            opts.MaxDecimals = maxDecimals;
            opts.InterceptEnterWhenFormula = interceptEnterWhenFormula;
            opts.AllowStandalonePercent = allowStandalonePercent;

            // Callbacks are only overwritten when supplied, so passing null keeps an earlier
            // callback rather than clearing it.
            if (onWarning != null)
            {
                opts.WarningCallback = onWarning;
            }

            if (onError != null)
            {
                opts.ErrorCallback = onError;
            }

            // Options are already updated above, so a second Attach on the same box stops here and
            // never adds duplicate handlers.
            if (old != null)
            {
                /* ربط السلوك مرة واحدة فقط، لكن نحدّث الخيارات. */
                return;
            }

            // The input and key handlers do nothing when the box has no options, so this must be
            // set for the hooks below to take effect.
            textBox.SetValue(OptionsProperty, opts);

            // منع IME (الإدخال بلغات مثل اليابانية/الصينية الذي قد يسمح بحروف من لوحة المفاتيح).
            InputMethod.SetIsInputMethodEnabled(textBox, false);

            // حجب أي حرف لا يمكن توليده حسابياً منطقياً.
            textBox.PreviewTextInput -= PreviewTextInput;
            // Removing before adding keeps at most one subscription per handler.
            textBox.PreviewTextInput += PreviewTextInput;

            textBox.PreviewKeyDown -= PreviewKeyDown;
            textBox.PreviewKeyDown += PreviewKeyDown;

            textBox.LostFocus -= TextBox_LostFocus;
            textBox.LostFocus += TextBox_LostFocus;

            // فلترة اللصق قبل دخوله.
            DataObject.RemovePastingHandler(textBox, PasteHandler);
            // Pastes are checked by PasteHandler before any text reaches the box.
            DataObject.AddPastingHandler(textBox, PasteHandler);
        }

        /// <summary>
        /// تفعيل السلوك على الأعمدة الرقمية داخل DataGrid.
        ///
        /// columnFilter:
        /// - إن كان null يتم تطبيق السلوك على كل الأعمدة التي عليها
        ///   <see cref="DaqiqWpfMathInputBehavior.MarkColumnAsMathEnabled(System.Windows.Controls.DataGridColumn, System.Boolean)"/> بالقيمة true.
        /// - يمكن تمرير predicate مثل: col => col == colDebit || col == colCredit
        ///   لتخصيص أعمدة معيّنة حسب حاجة الشاشة الحالية.
        /// </summary>
        public static void AttachGrid(
            DataGrid grid,
            Func<DataGridColumn, bool> columnFilter = null,
            bool allowNegative = false,
            int maxDecimals = 6,
            Action<string> onWarning = null,
            Action<string> onError = null)
        {
            if (grid == null)
            {
                return;
            }

            // Same update-in-place pattern as Attach: a null filter keeps an earlier predicate,
            // but allowNegative and maxDecimals are always overwritten, falling back to false and
            // 6 when omitted.
            GridMathOptions old = grid.GetValue(GridOptionsProperty) as GridMathOptions;
            GridMathOptions opts = old ?? new GridMathOptions();

            if (columnFilter != null)
            {
                opts.ColumnPredicate = columnFilter;
            }

            opts.AllowNegative = allowNegative;
            opts.MaxDecimals = maxDecimals;

            if (onWarning != null)
            {
                opts.WarningCallback = onWarning;
            }

            if (onError != null)
            {
                opts.ErrorCallback = onError;
            }

            if (old != null)
            {
                return;
            }

            grid.SetValue(GridOptionsProperty, opts);

            // Hooking both events is enough: the behavior reaches each cell's TextBox only when it
            // enters edit mode.
            grid.PreparingCellForEdit -= Grid_PreparingCellForEdit;
            grid.PreparingCellForEdit += Grid_PreparingCellForEdit;

            grid.CellEditEnding -= Grid_CellEditEnding;
            grid.CellEditEnding += Grid_CellEditEnding;
        }

        /// <summary>
        /// عند تحضير الخلية للتحرير، نبحث عن TextBox داخل EditingElement ونطبّق عليه السلوك.
        /// </summary>
        private static void Grid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            DataGrid grid = sender as DataGrid;
            if (grid == null || e.Column == null || e.EditingElement == null)
            {
                return;
            }

            GridMathOptions opts = grid.GetValue(GridOptionsProperty) as GridMathOptions;
            if (opts == null)
            {
                return;
            }

            // A predicate, once set, takes precedence and column marks are ignored; without one,
            // only columns marked through MarkColumnAsMathEnabled qualify.
            bool shouldApply = opts.ColumnPredicate != null
                ? opts.ColumnPredicate(e.Column)
                : IsColumnMathEnabled(e.Column);

            if (!shouldApply)
            {
                return;
            }

            // The editing element is either the TextBox itself or a container, which is searched
            // depth-first for the first TextBox.
            TextBox tb = e.EditingElement as TextBox ?? FindEditableTextBox(e.EditingElement);
            if (tb == null)
            {
                return;
            }

            // Enter is not intercepted so that it still commits the cell; on a TextBox that
            // already has options, this call only refreshes them from the grid's current settings.
            Attach(
                tb,
                allowNegative: opts.AllowNegative,
                maxDecimals: opts.MaxDecimals,
                interceptEnterWhenFormula: false,
                allowStandalonePercent: true,
                onWarning: opts.WarningCallback,
                onError: opts.ErrorCallback);
        }

        /// <summary>
        /// قبل إنهاء الخلية، نقيّم النص إذا كان صيغة حسابية وإلا نتحقق من الرقم العادي.
        /// </summary>
        private static void Grid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits, such as Escape, skip evaluation, so the discarded text is never
            // checked.
            if (e.EditAction != DataGridEditAction.Commit)
            {
                return;
            }

            DataGrid grid = sender as DataGrid;
            if (grid == null || e.EditingElement == null)
            {
                return;
            }

            GridMathOptions opts = grid.GetValue(GridOptionsProperty) as GridMathOptions;
            if (opts == null)
            {
                return;
            }

            bool shouldApply = opts.ColumnPredicate != null
                ? opts.ColumnPredicate(e.Column)
                : IsColumnMathEnabled(e.Column);

            if (!shouldApply)
            {
                return;
            }

            TextBox tb = e.EditingElement as TextBox ?? FindEditableTextBox(e.EditingElement);
            if (tb == null)
            {
                return;
            }

            // The binding is not pushed here because the grid's own commit writes the editing
            // value after this handler; on failure the cell stays in edit mode with its text
            // selected for correction.
            if (!TryEvaluateAndApplyToTextBox(tb, pushBindingSource: false))
            {
                e.Cancel = true;
                tb.Focus();
                tb.SelectAll();
            }
        }

        /// <summary>
        /// Returns false only when the engine rejects the text; a null box, an active guard or
        /// blank text all return true. The text is rewritten only for the two formula result kinds,
        /// and other successful kinds leave it unchanged.
        /// </summary>
        public static bool TryEvaluateAndApplyToTextBox(TextBox tb, bool pushBindingSource)
        {
            if (tb == null)
            {
                return true;
            }

            if ((bool)tb.GetValue(IsCommittedGuardProperty))
            {
                return true;
            }

            string source = tb.Text;
            // Blank text counts as valid here, so any required-value check is left to the caller
            // or the binding.
            if (string.IsNullOrWhiteSpace(source))
            {
                return true;
            }

            // A box without options is evaluated with no negatives, 6 decimals and standalone
            // percent allowed, the same as the MathBoxOptions defaults.
            MathBoxOptions opts = tb.GetValue(OptionsProperty) as MathBoxOptions;
            bool allowNegative = opts != null && opts.AllowNegative;
            int maxDecimals = opts != null ? opts.MaxDecimals : 6;
            bool allowStandalonePercent = opts == null || opts.AllowStandalonePercent;

            DaqiqMathEvaluationResult r = DaqiqInlineMathEngine.Evaluate(
                source,
                allowNegative,
                maxDecimals,
                allowStandalonePercent: allowStandalonePercent);

            if (!r.IsSuccess)
            {
                ReportMathNotification(
                    tb,
                    opts,
                    r.ErrorMessage ?? "عملية حسابية غير صالحة داخل صندوق الرقم.",
                    isError: true);
                return false;
            }

            // The engine's CleanText replaces the formula only for these two kinds; the guard is
            // raised first because setting Text and updating the source can re-enter this method.
            if (r.Kind == DaqiqMathEvaluationKind.EvaluatedFormula || r.Kind == DaqiqMathEvaluationKind.TrailingOperatorTrimmed)
            {
                tb.SetValue(IsCommittedGuardProperty, true);
                try
                {
                    // Text is assigned only when it changed, which avoids a needless TextChanged;
                    // the caret then goes to the end of the result.
                    if (!string.Equals(tb.Text, r.CleanText, StringComparison.Ordinal))
                    {
                        tb.Text = r.CleanText;
                        tb.SelectionStart = tb.Text.Length;
                        tb.SelectionLength = 0;
                    }

                    // UpdateSource copies the computed value to the bound property right away,
                    // whatever the binding's trigger; an unbound box yields a null expression and
                    // is skipped.
                    if (pushBindingSource)
                    {
                        BindingExpression exp = BindingOperations.GetBindingExpression(tb, TextBox.TextProperty);
                        exp?.UpdateSource();
                    }
                }
                finally
                {
                    // Clearing the guard in finally means an exception during the rewrite cannot
                    // leave the box permanently skipping evaluation.
                    tb.SetValue(IsCommittedGuardProperty, false);
                }

                // The trimmed-operator warning is shown only after the cleaned text has been
                // applied.
                if (r.Kind == DaqiqMathEvaluationKind.TrailingOperatorTrimmed
                    && !string.IsNullOrWhiteSpace(r.WarningMessage))
                {
                    ReportMathNotification(tb, opts, r.WarningMessage, isError: false);
                }
            }

            return true;
        }

        /* =========================================================
         * Event handlers (single-box)
         * ========================================================= */

        private static void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!(sender is TextBox tb) || tb.IsReadOnly)
            {
                return;
            }

            MathBoxOptions opts = tb.GetValue(OptionsProperty) as MathBoxOptions;
            if (opts == null)
            {
                return;
            }

            string current = tb.Text ?? string.Empty;
            // The selection is clamped to the current text; for example, SelectionStart 7 on a
            // 5-character text becomes 5, and the length becomes 0.
            int rawSelStart = Math.Max(0, Math.Min(tb.SelectionStart, current.Length));
            int rawSelLen = Math.Max(0, Math.Min(tb.SelectionLength, current.Length - rawSelStart));

            // The engine sees the text as it would be once the keystroke replaces the selection,
            // so it judges the input in its real context and position.
            string afterDeleteSelection = current.Remove(rawSelStart, rawSelLen);

            if (!DaqiqInlineMathEngine.TryFilterTypedText(
                    e.Text,
                    afterDeleteSelection,
                    rawSelStart,
                    opts.AllowNegative,
                    out string filtered))
            {
                // A keystroke that is fully rejected is swallowed and nothing is inserted.
                e.Handled = true;
                return;
            }

            // A partly accepted keystroke is inserted by hand and the event is marked handled so
            // WPF does not also insert the raw text; for example, with caret 2 and one accepted
            // character, the caret ends at 3.
            if (!string.Equals(e.Text, filtered, StringComparison.Ordinal))
            {
                /* أدخل المقبول يدوياً بدلاً من إلغاء الضربة بالكامل. */
                tb.Text = afterDeleteSelection.Insert(rawSelStart, filtered);
                tb.SelectionStart = rawSelStart + filtered.Length;
                tb.SelectionLength = 0;
                e.Handled = true;
            }
        }

        private static void PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!(sender is TextBox tb) || tb.IsReadOnly)
            {
                return;
            }

            MathBoxOptions opts = tb.GetValue(OptionsProperty) as MathBoxOptions;
            if (opts == null)
            {
                return;
            }

            // In WPF, Return and Enter are the same key value, so this checks a single key.
            bool isEnterFamily = e.Key == Key.Return || e.Key == Key.Enter;
            if (isEnterFamily)
            {
                // Plain numbers are left alone so that Enter keeps its default behavior and the
                // ordinary binding applies.
                if (!DaqiqInlineMathEngine.ContainsFormulaSyntax(tb.Text))
                {
                    return;
                }

                // A failed formula swallows Enter, so focus and the invalid text stay in place for
                // correction.
                if (!TryEvaluateAndApplyToTextBox(tb, pushBindingSource: true))
                {
                    e.Handled = true;
                    return;
                }

                // With interception on, a successful Enter is consumed and the caret stays at the
                // end of the result; otherwise Enter goes on to default buttons or grid commit.
                if (opts.InterceptEnterWhenFormula)
                {
                    tb.SelectionStart = tb.Text.Length;
                    tb.SelectionLength = 0;
                    e.Handled = true;
                }

                return;
            }

            // && binds tighter than ||, so Control pairs only with S, and the F-key range relies
            // on F2 to F12 being consecutive enum values. These keys evaluate and push the result
            // before they act, and are blocked only when evaluation fails.
            if (e.Key == Key.Tab
                || (e.Key >= Key.F2 && e.Key <= Key.F12)
                || e.Key == Key.S && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (DaqiqInlineMathEngine.ContainsFormulaSyntax(tb.Text)
                    && !TryEvaluateAndApplyToTextBox(tb, pushBindingSource: true))
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// LostFocus cannot be cancelled, so a failed formula is only reported and its text remains
        /// in the box.
        /// </summary>
        private static void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!(sender is TextBox tb) || tb.IsReadOnly)
            {
                return;
            }

            if (!DaqiqInlineMathEngine.ContainsFormulaSyntax(tb.Text))
            {
                return;
            }

            TryEvaluateAndApplyToTextBox(tb, pushBindingSource: true);
        }

        private static void PasteHandler(object sender, DataObjectPastingEventArgs e)
        {
            if (!(sender is TextBox tb) || tb.IsReadOnly)
            {
                return;
            }

            // Data with no text format cancels the paste outright.
            if (!e.DataObject.GetDataPresent(DataFormats.UnicodeText)
                && !e.DataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }

            // Unicode text is preferred, then plain text, and an empty string is used when neither
            // is a string.
            string pasteRaw = e.DataObject.GetData(DataFormats.UnicodeText) as string
                ?? e.DataObject.GetData(DataFormats.Text) as string
                ?? string.Empty;

            MathBoxOptions opts = tb.GetValue(OptionsProperty) as MathBoxOptions;
            bool allowNegative = opts != null && opts.AllowNegative;
            int maxDecimals = opts != null ? opts.MaxDecimals : 6;

            // The pasted text is evaluated on its own, not merged with the existing text, and a
            // standalone percent is always allowed here whatever the box's option says.
            DaqiqMathEvaluationResult evalPaste = DaqiqInlineMathEngine.Evaluate(
                pasteRaw,
                allowNegative,
                maxDecimals,
                allowStandalonePercent: true);
            if (!evalPaste.IsSuccess)
            {
                e.CancelCommand();
                ReportMathNotification(
                    tb,
                    opts,
                    evalPaste.ErrorMessage ?? "النص المُلصق لا يمثل عملية حسابية صالحة.",
                    isError: true);
                return;
            }

            // The cleaned or computed paste replaces the clamped selection, using the same
            // clamping as typed input.
            string current = tb.Text ?? string.Empty;
            int selStart = Math.Max(0, Math.Min(tb.SelectionStart, current.Length));
            int selLen = Math.Max(0, Math.Min(tb.SelectionLength, current.Length - selStart));
            string merged = current.Remove(selStart, selLen).Insert(selStart, evalPaste.CleanText);

            // The built-in paste is cancelled so that only the manual insertion below takes place.
            e.CancelCommand();
            tb.Text = merged;
            tb.SelectionStart = selStart + evalPaste.CleanText.Length;
            tb.SelectionLength = 0;

            if (evalPaste.Kind == DaqiqMathEvaluationKind.TrailingOperatorTrimmed
                && !string.IsNullOrWhiteSpace(evalPaste.WarningMessage))
            {
                ReportMathNotification(tb, opts, evalPaste.WarningMessage, isError: false);
            }
        }

        /// <summary>
        /// A caller's callback for the matching severity takes priority, the tooltip is used only
        /// when none is set, and a blank message is dropped.
        /// </summary>
        private static void ReportMathNotification(
            TextBox tb,
            MathBoxOptions opts,
            string message,
            bool isError)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            if (isError && opts?.ErrorCallback != null)
            {
                opts.ErrorCallback(message);
                return;
            }

            if (!isError && opts?.WarningCallback != null)
            {
                opts.WarningCallback(message);
                return;
            }

            ShowLocalToolTip(tb, message, isError);
        }

        /// <summary>
        /// Red tones mark errors and amber tones mark warnings; the text flows right to left to
        /// match the Arabic messages.
        /// </summary>
        private static void ShowLocalToolTip(FrameworkElement host, string message, bool isError)
        {
            if (host == null)
            {
                return;
            }

            try
            {
                ToolTip tip = new ToolTip
                {
                    PlacementTarget = host,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                    Background = new SolidColorBrush(isError
                        ? System.Windows.Media.Color.FromRgb(254, 226, 226)
                        : System.Windows.Media.Color.FromRgb(254, 243, 199)),
                    BorderBrush = new SolidColorBrush(isError
                        ? System.Windows.Media.Color.FromRgb(239, 68, 68)
                        : System.Windows.Media.Color.FromRgb(245, 158, 11)),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(10, 5, 10, 5),
                    Content = new TextBlock
                    {
                        Text = message,
                        FontFamily = FormKit.UiFont(),
                        FontSize = 11.8,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush(isError
                            ? System.Windows.Media.Color.FromRgb(153, 27, 27)
                            : System.Windows.Media.Color.FromRgb(146, 64, 14)),
                        FlowDirection = System.Windows.FlowDirection.RightToLeft
                    },
                    StaysOpen = true
                };

                tip.IsOpen = true;

                // The tooltip closes after 3.4 seconds and the timer stops on its first tick; each
                // call opens its own tooltip, so repeated messages can overlap.
                DispatcherTimer closeTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(3.4)
                };

                closeTimer.Tick += (timerSender, timerArgs) =>
                {
                    closeTimer.Stop();
                    tip.IsOpen = false;
                };

                closeTimer.Start();
            }
            catch
            {
                /* ToolTip اختياري — لا نكسر الواجهة عند فشل عرضه. */
            }
        }

        /// <summary>
        /// البحث عن TextBox داخل VisualTree عنصر تحرير الخلية (بعض الأعمدة تلفّ النص داخل Panel).
        /// </summary>
        private static TextBox FindEditableTextBox(DependencyObject root)
        {
            // Depth-first search: each child's subtree is searched before the next sibling, and
            // the first TextBox found wins; the root itself is not tested, because callers check
            // it first.
            if (root == null)
            {
                return null;
            }

            int childCount = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < childCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);

                if (child is TextBox tb)
                {
                    return tb;
                }

                TextBox deeper = FindEditableTextBox(child);
                if (deeper != null)
                {
                    return deeper;
                }
            }

            return null;
        }

        /// <summary>
        /// خيارات السلوك على صندوق الرقم.
        /// </summary>
        public sealed class MathBoxOptions
        {
            public bool AllowNegative { get; set; }

            /// <summary>
            /// Matches the 6-decimal fallback used when a box has no options.
            /// </summary>
            public int MaxDecimals { get; set; } = 6;

            /// <summary>
            /// When true, a successful Enter on a formula is consumed instead of reaching default
            /// buttons.
            /// </summary>
            public bool InterceptEnterWhenFormula { get; set; }

            /// <summary>
            /// When false, the engine rejects a value that ends in % with no operation.
            /// </summary>
            public bool AllowStandalonePercent { get; set; } = true;

            public Action<string> WarningCallback { get; set; }

            public Action<string> ErrorCallback { get; set; }
        }

        /// <summary>
        /// خيارات العمود الرقمي داخل DataGrid، تُعاد قراءتها عند تحضير كل خلية للتحرير.
        /// </summary>
        private sealed class GridMathOptions
        {
            /// <summary>
            /// When null, the grid falls back to columns marked through MarkColumnAsMathEnabled.
            /// </summary>
            public Func<DataGridColumn, bool> ColumnPredicate;

            public bool AllowNegative;

            public int MaxDecimals = 6;

            public Action<string> WarningCallback;

            public Action<string> ErrorCallback;
        }
    }
}
