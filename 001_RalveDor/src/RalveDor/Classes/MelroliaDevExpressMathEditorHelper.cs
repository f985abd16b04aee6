/*
 * Adds inline arithmetic to DevExpress numeric editors. Typed keys are filtered through
 * MelroliaInlineMathEngine, and a formula in the text is evaluated on Enter, on value parsing or
 * when focus leaves. For spin editors the handlers sit on the shared repository item, and
 * Spin_ParseEditValue passes an evaluation error to Spin_Validating through a per-item
 * AttachmentState so the commit can be cancelled there; spin buttons evaluate the text before
 * stepping. Plain text editors get per-control handlers, results are clamped to the spin item's
 * range, and messages appear as tooltip balloons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;

namespace RalveDor.Classes
{
    /// <summary>
    /// Wires inline formula evaluation into DevExpress spin and text editors.
    /// </summary>
    public static class MelroliaDevExpressMathEditorHelper
    {
        /// <summary>
        /// Per-repository-item flags: Attached stops a repeated call from subscribing the handlers
        /// again, and PendingValidationError carries a parse failure from Spin_ParseEditValue to
        /// the next Spin_Validating.
        /// </summary>
        private sealed class AttachmentState
        {
            public bool Attached;
            public string PendingValidationError;
        }

        /// <summary>
        /// Weak keys, so an entry lives only as long as its repository item and does not keep that
        /// item alive.
        /// </summary>
        private static readonly ConditionalWeakTable<RepositoryItem, AttachmentState> AttachedRepos =
            new ConditionalWeakTable<RepositoryItem, AttachmentState>();

        /// <summary>
        /// Can be called more than once: the mask is switched off on every call so a numeric mask
        /// does not block formula characters, but the five handlers are subscribed only the first
        /// time for a given item.
        /// </summary>
        public static void AttachToRepositorySpinEdit(RepositoryItemSpinEdit spin)
        {
            if (spin == null)
            {
                return;
            }

            var state = AttachedRepos.GetOrCreateValue(spin);
            spin.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.None;
            spin.Mask.UseMaskAsDisplayFormat = false;

            if (state.Attached)
            {
                return;
            }

            state.Attached = true;

            spin.KeyPress += Edit_KeyPress;
            spin.KeyDown += Spin_KeyDown;
            spin.ParseEditValue += Spin_ParseEditValue;
            spin.Validating += Spin_Validating;
            spin.Spin += Spin_Spin;
        }

        /// <summary>
        /// Attaches the shared item handlers and, when requested, an extra Enter handler on this
        /// control that evaluates the formula and consumes the key.
        /// </summary>
        public static void AttachToSpinEdit(SpinEdit edit, bool interceptEnterWhenFormula = false)
        {
            if (edit == null)
            {
                return;
            }

            AttachToRepositorySpinEdit(edit.Properties);

            if (!interceptEnterWhenFormula)
            {
                return;
            }

            // Removing before adding leaves exactly one subscription of the static handler,
            // however often this runs.
            edit.KeyDown -= Edit_KeyDown;
            edit.KeyDown += Edit_KeyDown;
        }

        /// <summary>
        /// Handlers go on the control, but the attached flag is keyed on its Properties, so a
        /// second call for the same properties does nothing; the allowNegative and maxDecimals
        /// captured on the first call stay in effect.
        /// </summary>
        public static void AttachToTextEdit(TextEdit edit, bool allowNegative = false, int maxDecimals = 6)
        {
            if (edit == null)
            {
                return;
            }

            var state = AttachedRepos.GetOrCreateValue(edit.Properties);
            edit.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.None;

            if (state.Attached)
            {
                return;
            }

            state.Attached = true;

            edit.KeyPress += (s, e) => Edit_KeyPress(edit, e, allowNegative);
            edit.KeyDown += (s, e) =>
            {
                // Enter on a formula that fails to evaluate is swallowed so the text stays for
                // correction; after a successful evaluation the key goes through.
                if (e.KeyCode == Keys.Return && !edit.ReadOnly && MelroliaInlineMathEngine.ContainsFormulaSyntax(edit.Text) && !TextEdit_Validating(edit, allowNegative, maxDecimals))
                {
                    e.SuppressKeyPress = true;
                }
            };
            edit.Validating += (s, e) =>
            {
                // Focus cannot leave while the text holds a formula that does not evaluate; text
                // without formula syntax is not checked here.
                if (!edit.ReadOnly && MelroliaInlineMathEngine.ContainsFormulaSyntax(edit.Text) && !TextEdit_Validating(edit, allowNegative, maxDecimals))
                {
                    e.Cancel = true;
                }
            };
        }

        /// <summary>
        /// Negatives are allowed only when MinValue is below zero, and float items keep six
        /// decimals while others keep none. Enter is consumed whether evaluation succeeds or fails,
        /// so no default Enter action follows a formula.
        /// </summary>
        private static void Edit_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return || !(sender is SpinEdit edit) || edit.ReadOnly)
            {
                return;
            }

            if (!MelroliaInlineMathEngine.ContainsFormulaSyntax(edit.Text))
            {
                return;
            }

            bool allowNegative = edit.Properties.MinValue < 0m;
            int decimals = edit.Properties.IsFloatValue ? 6 : 0;

            var result = MelroliaInlineMathEngine.Evaluate(edit.Text, allowNegative, decimals, trimTrailingOperators: true, allowStandalonePercent: true);
            if (!result.IsSuccess)
            {
                ShowBalloon(edit, result.ErrorMessage ?? "نتیجه نامعتبر است", true);
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }

            decimal rounded = RoundForProperties(edit.Properties, result.Value);
            edit.EditValue = rounded;
            edit.Text = MelroliaInlineMathEngine.FormatCleanDecimal(rounded, decimals);
            // Caret goes to the end so the next keystroke appends to the result.
            edit.SelectionStart = edit.Text.Length;
            edit.SelectionLength = 0;

            if (result.Kind == MelroliaMathEvaluationKind.TrailingOperatorTrimmed && !string.IsNullOrWhiteSpace(result.WarningMessage))
            {
                ShowBalloon(edit, result.WarningMessage, false);
            }

            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        /// <summary>
        /// Item-level key filter: control characters such as Backspace pass untouched; non-spin
        /// properties always allow negatives, spin items only when MinValue is below zero.
        /// </summary>
        private static void Edit_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (char.IsControl(e.KeyChar))
            {
                return;
            }

            if (!(sender is TextEdit edit) || edit.ReadOnly)
            {
                return;
            }

            bool allowNegative = !(edit.Properties is RepositoryItemSpinEdit spin) || spin.MinValue < 0m;
            Edit_KeyPress(edit, e, allowNegative);
        }

        /// <summary>
        /// Filters one typed character against the text as it will be once the selection is
        /// deleted. Example: text "1234" with "34" selected and "5" typed gives base "12" at
        /// position 2; if the filter returns "5" the default insert proceeds, and any other result
        /// is inserted by hand with the caret after it.
        /// </summary>
        private static void Edit_KeyPress(TextEdit edit, KeyPressEventArgs e, bool allowNegative)
        {
            if (char.IsControl(e.KeyChar))
            {
                return;
            }

            string current = edit.Text ?? string.Empty;
            // Selection values are clamped into the text so Remove cannot go out of range.
            int selectionStart = Math.Max(0, Math.Min(edit.SelectionStart, current.Length));
            int selectionLength = Math.Max(0, Math.Min(edit.SelectionLength, current.Length - selectionStart));
            string baseValue = current.Remove(selectionStart, selectionLength);

            string filtered;
            if (!MelroliaInlineMathEngine.TryFilterTypedText(e.KeyChar.ToString(), baseValue, selectionStart, allowNegative, out filtered))
            {
                e.Handled = true;
                return;
            }

            if (filtered.Length != 1 || filtered[0] != e.KeyChar)
            {
                edit.Text = baseValue.Insert(selectionStart, filtered);
                edit.SelectionStart = selectionStart + filtered.Length;
                edit.SelectionLength = 0;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Same evaluation as Edit_KeyDown, but on the item, so non-spin editors sharing the
        /// handler get negatives allowed and six decimals. Only the failure path marks the key
        /// handled; after success Enter still reaches the control.
        /// </summary>
        private static void Spin_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return || !(sender is TextEdit edit) || edit.ReadOnly)
            {
                return;
            }

            string raw = edit.Text;
            if (!MelroliaInlineMathEngine.ContainsFormulaSyntax(raw))
            {
                return;
            }

            RepositoryItemSpinEdit spin = edit.Properties as RepositoryItemSpinEdit;
            bool allowNegative = spin == null || spin.MinValue < 0m;
            int decimals = spin == null || spin.IsFloatValue ? 6 : 0;

            var result = MelroliaInlineMathEngine.Evaluate(raw, allowNegative, decimals, trimTrailingOperators: true, allowStandalonePercent: true);
            if (!result.IsSuccess)
            {
                ShowBalloon(edit, result.ErrorMessage ?? "نتیجه نامعتبر است", true);
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }

            // Only spin items are clamped; other editors receive the raw result.
            decimal value = spin != null ? RoundForProperties(spin, result.Value) : result.Value;
            edit.Text = MelroliaInlineMathEngine.FormatCleanDecimal(value, decimals);
            edit.EditValue = value;
            edit.SelectionStart = edit.Text.Length;
            edit.SelectionLength = 0;

            if (result.Kind == MelroliaMathEvaluationKind.TrailingOperatorTrimmed && !string.IsNullOrWhiteSpace(result.WarningMessage))
            {
                ShowBalloon(edit, result.WarningMessage, false);
            }
        }

        /// <summary>
        /// Converts the raw value into a decimal for commit: null, DBNull and blank text become 0,
        /// decimals pass through without clamping, text is evaluated as a formula and clamped, and
        /// other values go through invariant decimal conversion and clamping. A value that cannot
        /// convert is left unhandled.
        /// </summary>
        private static void Spin_ParseEditValue(object sender, DevExpress.XtraEditors.Controls.ConvertEditValueEventArgs e)
        {
            RepositoryItemSpinEdit spin = sender as RepositoryItemSpinEdit ?? (sender as SpinEdit)?.Properties;
            if (spin == null)
            {
                return;
            }

            AttachmentState state = AttachedRepos.GetOrCreateValue(spin);
            // Cleared on every parse so an earlier failure cannot cancel a later valid commit.
            state.PendingValidationError = null;

            if (e.Value == null || e.Value == DBNull.Value)
            {
                e.Value = 0m;
                e.Handled = true;
                return;
            }

            if (e.Value is decimal)
            {
                e.Handled = true;
                return;
            }

            string text = e.Value as string;
            if (text != null)
            {
                if (string.IsNullOrWhiteSpace(text))
                {
                    e.Value = 0m;
                    e.Handled = true;
                    return;
                }

                bool allowNegative = spin.MinValue < 0m;
                int decimals = spin.IsFloatValue ? 6 : 0;
                var result = MelroliaInlineMathEngine.Evaluate(text, allowNegative, decimals, trimTrailingOperators: true, allowStandalonePercent: true);

                if (!result.IsSuccess)
                {
                    // e.Handled stays false and e.Value keeps the text; Spin_Validating reports
                    // the stored message.
                    state.PendingValidationError = result.ErrorMessage ?? "نتیجه نامعتبر است";
                    // Validating will cancel the commit.
                    return;
                }

                decimal rounded = RoundForProperties(spin, result.Value);
                e.Value = rounded;
                e.Handled = true;

                if (result.Kind == MelroliaMathEvaluationKind.TrailingOperatorTrimmed && !string.IsNullOrWhiteSpace(result.WarningMessage))
                {
                    // The warning shows only when the sender is itself a control; a repository
                    // item sender gets no balloon.
                    Control owner = sender as Control;
                    if (owner != null)
                    {
                        ShowBalloon(owner, result.WarningMessage, false);
                    }
                }

                return;
            }

            try
            {
                decimal fromNumber = Convert.ToDecimal(e.Value, CultureInfo.InvariantCulture);
                e.Value = RoundForProperties(spin, fromNumber);
                e.Handled = true;
            }
            catch
            {
                // leave unhandled
            }
        }

        /// <summary>
        /// Consumes the error stored by the last parse: the field is cleared first, then the
        /// message goes to ErrorText and a balloon, and the focus change is cancelled.
        /// </summary>
        private static void Spin_Validating(object sender, CancelEventArgs e)
        {
            TextEdit edit = sender as TextEdit;
            RepositoryItemSpinEdit spin = edit?.Properties as RepositoryItemSpinEdit;
            if (edit == null || spin == null)
            {
                return;
            }

            AttachmentState state;
            if (AttachedRepos.TryGetValue(spin, out state) && !string.IsNullOrWhiteSpace(state.PendingValidationError))
            {
                string message = state.PendingValidationError;
                state.PendingValidationError = null;
                edit.ErrorText = message;
                ShowBalloon(edit, message, true);
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Replaces the built-in step so formula text works: the text is evaluated first, the
        /// decimal EditValue is used when the text is blank, and 0 is the start otherwise. Example:
        /// text "10*2", Increment 5, spin up gives 25, then clamped; an Increment of zero or less
        /// steps by 1.
        /// </summary>
        private static void Spin_Spin(object sender, DevExpress.XtraEditors.Controls.SpinEventArgs e)
        {
            SpinEdit edit = sender as SpinEdit;
            if (edit == null || edit.ReadOnly)
            {
                return;
            }

            RepositoryItemSpinEdit spin = edit.Properties;
            bool allowNegative = spin.MinValue < 0m;
            int decimals = spin.IsFloatValue ? 6 : 0;

            decimal current = 0m;
            if (!string.IsNullOrWhiteSpace(edit.Text))
            {
                var parsed = MelroliaInlineMathEngine.Evaluate(edit.Text, allowNegative, decimals, trimTrailingOperators: true, allowStandalonePercent: true);
                if (parsed.IsSuccess)
                {
                    current = parsed.Value;
                }
            }
            else
            {
                object raw = edit.EditValue;
                if (raw is decimal)
                {
                    current = (decimal)raw;
                }
            }

            decimal step = spin.Increment > 0m ? spin.Increment : 1m;
            decimal next = e.IsSpinUp ? current + step : current - step;
            next = RoundForProperties(spin, next);

            edit.EditValue = next;
            edit.Text = MelroliaInlineMathEngine.FormatCleanDecimal(next, decimals);
            edit.SelectionStart = edit.Text.Length;
            edit.SelectionLength = 0;
            e.Handled = true;
        }

        /// <summary>
        /// Returns false after showing the error when the text does not evaluate; on success it
        /// writes the engine's CleanText and value back, clears ErrorText and moves the caret to
        /// the end. Both the Enter and Validating handlers of text editors rely on this result.
        /// </summary>
        private static bool TextEdit_Validating(TextEdit edit, bool allowNegative, int maxDecimals)
        {
            var result = MelroliaInlineMathEngine.Evaluate(edit.Text, allowNegative, maxDecimals, trimTrailingOperators: true, allowStandalonePercent: true);
            if (!result.IsSuccess)
            {
                edit.ErrorText = result.ErrorMessage ?? "نتیجه نامعتبر است";
                ShowBalloon(edit, edit.ErrorText, true);
                return false;
            }

            edit.ErrorText = string.Empty;
            edit.Text = result.CleanText;
            edit.EditValue = result.Value;
            edit.SelectionStart = edit.Text.Length;
            edit.SelectionLength = 0;

            if (result.Kind == MelroliaMathEvaluationKind.TrailingOperatorTrimmed && !string.IsNullOrWhiteSpace(result.WarningMessage))
            {
                ShowBalloon(edit, result.WarningMessage, false);
            }

            return true;
        }

        /// <summary>
        /// Clamps rather than rounds: both limits at zero mean no range and the value passes
        /// through, a value below MinValue becomes MinValue, and MaxValue applies only when it
        /// exceeds MinValue. Example: with range 0 to 100, 150 gives 100 and -5 gives 0.
        /// </summary>
        private static decimal RoundForProperties(RepositoryItemSpinEdit spin, decimal value)
        {
            if (spin == null)
            {
                return value;
            }

            if (spin.MinValue == 0m && spin.MaxValue == 0m)
            {
                return value;
            }

            if (value < spin.MinValue)
            {
                return spin.MinValue;
            }

            if (spin.MaxValue > spin.MinValue && value > spin.MaxValue)
            {
                return spin.MaxValue;
            }

            return value;
        }

        /// <summary>
        /// Shows an auto-hiding tooltip with an error or message title and icon; disposed controls
        /// and blank messages show nothing.
        /// </summary>
        private static void ShowBalloon(Control owner, string message, bool isError)
        {
            if (owner == null || owner.IsDisposed || string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            try
            {
                var controller = DevExpress.Utils.ToolTipController.DefaultController;
                var args = controller.CreateShowArgs();
                args.ToolTip = message;
                args.Title = isError ? "خطا" : "پیام";
                args.IconType = isError ? DevExpress.Utils.ToolTipIconType.Asterisk : DevExpress.Utils.ToolTipIconType.Question;
                args.ToolTipType = DevExpress.Utils.ToolTipType.Standard;
                args.AutoHide = true;

                // Anchored at the bottom centre of the control, converted to screen coordinates.
                Point anchor = owner.PointToScreen(new Point(owner.Width / 2, owner.Height));
                controller.ShowHint(args, anchor);
            }
            catch
            {
                // Balloon is optional.
            }
        }
    }
}
