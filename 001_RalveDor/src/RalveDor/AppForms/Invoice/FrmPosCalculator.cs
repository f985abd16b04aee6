/*
 * A modal keypad calculator for the invoice screens that builds an arithmetic formula from button
 * clicks or keys and evaluates it. Every key press and every grid button go through BtnNum_Click,
 * which edits the display text or hands off to the operator, percent and equals handlers. Those
 * handlers share two pieces of state: _expression, the formula typed so far, and _isNewEntry,
 * which decides whether the next digit starts a new operand. On equals, the formula plus the
 * displayed operand is passed to the static CalculateAlgebraic. It evaluates multiplication and
 * division before addition and subtraction, and the result is kept in ResultValue for the caller.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using System.Globalization;

namespace RalveDor.AppForms.Invoice
{
    public class FrmPosCalculator : Form
    {
        /// <summary>
        /// Holds the operand being typed as plain text; every handler re-reads its value by parsing
        /// this text, so the text is the only copy of the current number.
        /// </summary>
        private readonly TextEdit _txtDisplay;
        private readonly LabelControl _lblFormula;
        private readonly TableLayoutPanel _btnGrid;

        /// <summary>
        /// Pending formula with no final operand yet; each operator adds " operand op", so its last
        /// character is always the latest operator symbol.
        /// </summary>
        private string _expression = string.Empty;
        /// <summary>
        /// True at start, after an operator, after equals, after clear and after an error: the next
        /// digit then replaces the display instead of being appended.
        /// </summary>
        private bool _isNewEntry = true;

        /// <summary>
        /// Set only when equals evaluates without an exception; it stays 0 until then and keeps its
        /// old value when an evaluation fails.
        /// </summary>
        public decimal ResultValue { get; private set; }

        public FrmPosCalculator(bool isDarkMode = true)
        {
            this.Text = "آلة الحاسبة";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(380, 520);
            this.RightToLeft = RightToLeft.Yes;
            this.RightToLeftLayout = true;
            // With KeyPreview the form's KeyDown sees keystrokes before any child control, which
            // is what makes keyboard entry work on this read-only display.
            this.KeyPreview = true;

            // Theme colors
            Color backColor = isDarkMode ? Color.FromArgb(28, 33, 40) : Color.FromArgb(245, 247, 250);
            Color textColor = isDarkMode ? Color.White : Color.FromArgb(30, 30, 30);
            Color displayBgColor = isDarkMode ? Color.FromArgb(20, 24, 30) : Color.White;
            Color buttonBgColor = isDarkMode ? Color.FromArgb(45, 52, 64) : Color.FromArgb(230, 235, 245);
            Color operatorBgColor = isDarkMode ? Color.FromArgb(38, 70, 110) : Color.FromArgb(200, 220, 245);
            // The same green is used in both themes; only the other colours depend on isDarkMode.
            Color actionBgColor = Color.FromArgb(34, 139, 34); // Green for equals

            this.BackColor = backColor;

            // Main Layout
            var mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(12)
            };
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28)); // Formula preview
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60)); // Display
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // Keypad

            // 1. Expression Formula Preview Label
            _lblFormula = new LabelControl
            {
                Dock = DockStyle.Fill,
                Text = string.Empty,
                AutoSizeMode = LabelAutoSizeMode.None
            };
            _lblFormula.Appearance.Font = new Font("Segoe UI", 9.0f);
            _lblFormula.Appearance.ForeColor = isDarkMode ? Color.LightGray : Color.Gray;
            _lblFormula.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;

            // 2. Main Display Field
            _txtDisplay = new TextEdit
            {
                Dock = DockStyle.Fill,
                Text = "0",
                ReadOnly = true
            };
            _txtDisplay.Properties.AutoHeight = false;
            _txtDisplay.Properties.Appearance.Font = new Font("Segoe UI", 18.0f, FontStyle.Bold);
            _txtDisplay.Properties.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            _txtDisplay.Properties.Appearance.BackColor = displayBgColor;
            _txtDisplay.Properties.Appearance.ForeColor = textColor;

            // 3. TableLayoutPanel for Calculator Grid
            _btnGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 5,
                Margin = new Padding(0, 10, 0, 0)
            };

            for (int i = 0; i < 4; i++) _btnGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            for (int i = 0; i < 5; i++) _btnGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 20F));

            // These strings are exactly the cases BtnNum_Click switches on, and the typographic ×,
            // − and ÷ are mapped back to ASCII operators in CalculateAlgebraic.
            string[,] buttonLabels = {
                { "C", "⌫", "%", "÷" },
                { "7", "8", "9", "×" },
                { "4", "5", "6", "−" },
                { "1", "2", "3", "+" },
                { "±", "0", ".", "=" }
            };

            for (int r = 0; r < 5; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    // label is declared inside the loop body, so each click lambda captures its
                    // own copy rather than the last label of the loop.
                    string label = buttonLabels[r, c];
                    // AllowFocus false keeps a clicked button from holding focus, leaving
                    // keystrokes to the form's KeyDown handler.
                    var btn = new SimpleButton
                    {
                        Text = label,
                        Dock = DockStyle.Fill,
                        Margin = new Padding(3),
                        AllowFocus = false
                    };
                    btn.Appearance.Font = new Font("Segoe UI", 14.0f, FontStyle.Bold);

                    if (label == "=")
                    {
                        btn.Appearance.BackColor = actionBgColor;
                        btn.Appearance.ForeColor = Color.White;
                    }
                    else if (label == "+" || label == "−" || label == "×" || label == "÷" || label == "%")
                    {
                        btn.Appearance.BackColor = operatorBgColor;
                        btn.Appearance.ForeColor = textColor;
                    }
                    else
                    {
                        btn.Appearance.BackColor = buttonBgColor;
                        btn.Appearance.ForeColor = textColor;
                    }

                    btn.Click += (s, e) => BtnNum_Click(label);
                    _btnGrid.Controls.Add(btn, c, r);
                }
            }

            mainLayout.Controls.Add(_lblFormula, 0, 0);
            mainLayout.Controls.Add(_txtDisplay, 0, 1);
            mainLayout.Controls.Add(_btnGrid, 0, 2);

            this.Controls.Add(mainLayout);

            // Keyboard Support
            this.KeyDown += FrmPosCalculator_KeyDown;
        }

        /// <summary>
        /// Translates keys into the same labels the grid buttons send, so both input paths share
        /// one code path in BtnNum_Click.
        /// </summary>
        private void FrmPosCalculator_KeyDown(object sender, KeyEventArgs e)
        {
            // Shifted top-row digits are excluded because with Shift those keys type symbols, not
            // digits.
            if (e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9 && !e.Shift)
            {
                BtnNum_Click(((int)(e.KeyCode - Keys.D0)).ToString());
            }
            else if (e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9)
            {
                BtnNum_Click(((int)(e.KeyCode - Keys.NumPad0)).ToString());
            }
            else if (e.KeyCode == Keys.Add || (e.KeyCode == Keys.Oemplus && e.Shift))
            {
                // The Oemplus key counts as plus only with Shift; unshifted, it is not mapped, and
                // Enter is the keyboard route to equals.
                BtnNum_Click("+");
            }
            else if (e.KeyCode == Keys.Subtract || e.KeyCode == Keys.OemMinus)
            {
                BtnNum_Click("−");
            }
            else if (e.KeyCode == Keys.Multiply)
            {
                BtnNum_Click("×");
            }
            else if (e.KeyCode == Keys.Divide || e.KeyCode == Keys.OemQuestion)
            {
                // OemQuestion is the key that carries '/', so it is accepted as divide next to the
                // numpad key.
                BtnNum_Click("÷");
            }
            else if (e.KeyCode == Keys.Decimal || e.KeyCode == Keys.OemPeriod)
            {
                BtnNum_Click(".");
            }
            else if (e.KeyCode == Keys.Back)
            {
                BtnNum_Click("⌫");
            }
            else if (e.KeyCode == Keys.Escape)
            {
                // Setting DialogResult closes the form when it is shown modally; ResultValue is
                // left as it was.
                this.DialogResult = DialogResult.Cancel;
            }
            else if (e.KeyCode == Keys.Return)
            {
                BtnNum_Click("=");
            }
        }

        private void BtnNum_Click(string label)
        {
            switch (label)
            {
                case "C":
                    _expression = string.Empty;
                    _lblFormula.Text = string.Empty;
                    _txtDisplay.Text = "0";
                    _isNewEntry = true;
                    break;

                case "⌫":
                    // Trims one character only while an operand is being typed; right after a
                    // result or operator, or at one character left, the display resets to "0". For
                    // example, "125" becomes "12", and "7" becomes "0".
                    if (_txtDisplay.Text.Length > 1 && !_isNewEntry)
                    {
                        _txtDisplay.Text = _txtDisplay.Text.Substring(0, _txtDisplay.Text.Length - 1);
                    }
                    else
                    {
                        _txtDisplay.Text = "0";
                    }
                    break;

                case "±":
                    // Leaves "0" alone and does nothing when the display does not parse, such as
                    // after an error message; _isNewEntry is untouched, so a negated result is
                    // still replaced by the next digit.
                    if (_txtDisplay.Text != "0" && decimal.TryParse(_txtDisplay.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal val))
                    {
                        _txtDisplay.Text = (-val).ToString(CultureInfo.InvariantCulture);
                    }
                    break;

                case ".":
                    // A point that starts a new operand yields "0." so the text stays parseable; a
                    // second point in the same operand is ignored.
                    if (_isNewEntry)
                    {
                        _txtDisplay.Text = "0.";
                        _isNewEntry = false;
                    }
                    else if (!_txtDisplay.Text.Contains("."))
                    {
                        _txtDisplay.Text += ".";
                    }
                    break;

                case "+":
                case "×":
                case "÷":
                case "−":
                    HandleOperator(label);
                    break;

                case "%":
                    HandlePercent();
                    break;

                case "=":
                    HandleEquals();
                    break;

                default:
                    // Replacing a lone "0" avoids leading zeros: display "0" and then 5 gives "5",
                    // while display "12" and then 5 gives "125".
                    if (_isNewEntry || _txtDisplay.Text == "0")
                    {
                        _txtDisplay.Text = label;
                        _isNewEntry = false;
                    }
                    else
                    {
                        _txtDisplay.Text += label;
                    }
                    break;
            }
        }

        /// <summary>
        /// Adds the displayed operand and operator to the formula, or swaps the operator when no
        /// operand was typed since the last one.
        /// </summary>
        private void HandleOperator(string op)
        {
            string current = _txtDisplay.Text.Trim();
            // Example: formula " 5 +" followed by × becomes " 5 ×". After equals the formula is
            // empty, so this branch is skipped and the shown result becomes the first operand of a
            // new formula.
            if (_isNewEntry && _expression.Length > 0)
            {
                // No operand was entered since the last operator, so that operator is replaced.
                _expression = _expression.Substring(0, _expression.Length - 1) + op;
            }
            else
            {
                // Example: display "12" with + on an empty formula gives " 12 +"; the leading
                // space is harmless because the tokenizer skips whitespace.
                _expression += " " + current + " " + op;
            }
            _lblFormula.Text = _expression;
            _isNewEntry = true;
        }

        private void HandlePercent()
        {
            // Replaces the display with a hundredth of its value (25 becomes 0.25 before
            // formatting); it does not touch the formula or _isNewEntry.
            if (decimal.TryParse(_txtDisplay.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal val))
            {
                decimal pct = val / 100m;
                _txtDisplay.Text = pct.ToString(Localization2.UiStrings.ResultFormat(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Evaluates formula plus the displayed operand; on success the formula is cleared, so the
        /// next operator chains from the result.
        /// </summary>
        private void HandleEquals()
        {
            string current = _txtDisplay.Text.Trim();
            // Example: formula " 5 +" and display "3" give " 5 + 3", which evaluates to 8.
            // Pressing = straight after an operator reuses the shown number, so " 5 +" with
            // display "5" gives 10.
            string fullExpr = _expression + " " + current;

            try
            {
                decimal res = CalculateAlgebraic(fullExpr);
                ResultValue = res;
                _lblFormula.Text = fullExpr + " =";
                _txtDisplay.Text = res.ToString(Localization2.UiStrings.ResultFormat(), CultureInfo.InvariantCulture);
                _expression = string.Empty;
                _isNewEntry = true;
            }
            catch (DivideByZeroException)
            {
                // Thrown by CalculateAlgebraic's own zero check before dividing; state is reset so
                // the next digit replaces the error text.
                _txtDisplay.Text = "خطأ (القسمة على صفر)";
                _expression = string.Empty;
                _isNewEntry = true;
                MessageBox.Show(this, "لا يمكن القسمة على صفر!", "خطأ حسابي", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                // Catches everything else, such as FormatException when decimal.Parse meets a
                // non-numeric token or OverflowException from decimal arithmetic.
                _txtDisplay.Text = "خطأ";
                _expression = string.Empty;
                _isNewEntry = true;
                MessageBox.Show(this, "حدث خطأ غير متوقع في صيغة الحساب: " + ex.Message, "خطأ حسابي", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Public and static, so it can be used without the form: a flat left-to-right evaluator
        /// with two precedence levels and no parentheses.
        /// </summary>
        public static decimal CalculateAlgebraic(string expression)
        {
            // Null, empty or blank input evaluates to 0 rather than throwing.
            if (string.IsNullOrWhiteSpace(expression)) return 0m;

            // Normalize symbols
            string normalized = expression.Replace("×", "*").Replace("−", "-").Replace("÷", "/");

            // 1. Tokenize the expression into numbers and operators
            var tokens = new System.Collections.Generic.List<string>();
            // Digits, points and any other non-operator characters accumulate in sb until an
            // operator ends the number.
            var sb = new System.Text.StringBuilder();
            foreach (char c in normalized)
            {
                if (char.IsWhiteSpace(c)) continue;
                // A minus with nothing buffered, at the start or right after an operator, is a
                // sign, not an operator: "5 × -3" tokenizes as 5, *, -3, and "5 - -3" as 5, -, -3.
                if (c == '-' && sb.Length == 0 &&
                    (tokens.Count == 0 || (tokens[tokens.Count - 1].Length == 1 && "+-*/".IndexOf(tokens[tokens.Count - 1][0]) >= 0)))
                {
                    sb.Append(c);
                    continue;
                }
                if (c == '+' || c == '-' || c == '*' || c == '/')
                {
                    if (sb.Length > 0)
                    {
                        tokens.Add(sb.ToString());
                        sb.Clear();
                    }
                    tokens.Add(c.ToString());
                }
                else
                {
                    sb.Append(c);
                }
            }
            if (sb.Length > 0) tokens.Add(sb.ToString());

            if (tokens.Count == 0) return 0m;

            // 2. Resolve multiplication and division first
            var values = new System.Collections.Generic.List<string>();
            int i = 0;
            // Each * or / folds the previous value with the next token in place, left to right:
            // tokens 2 + 3 * 4 / 2 become values 2, +, 12 and then 2, +, 6.
            while (i < tokens.Count)
            {
                string t = tokens[i];
                if (t == "*" || t == "/")
                {
                    // Without a left value or a right token, the operator is copied into values
                    // like any other token.
                    if (values.Count > 0 && i + 1 < tokens.Count)
                    {
                        decimal left = decimal.Parse(values[values.Count - 1], CultureInfo.InvariantCulture);
                        decimal right = decimal.Parse(tokens[i + 1], CultureInfo.InvariantCulture);
                        // Only an exact zero divisor is caught here; the message text comes from
                        // Localization2.
                        if (t == "/" && right == 0m) throw new DivideByZeroException(Localization2.UiStrings.DivideByZeroText());

                        decimal res = (t == "*") ? left * right : left / right;
                        // The partial result is stored back as invariant text so the list stays
                        // all strings, and it is parsed again if another * or / follows.
                        values[values.Count - 1] = res.ToString(CultureInfo.InvariantCulture);
                        i += 2;
                        continue;
                    }
                }
                values.Add(t);
                i++;
            }

            if (values.Count == 0) return 0m;

            // 3. Resolve addition and subtraction
            decimal finalSum = decimal.Parse(values[0], CultureInfo.InvariantCulture);
            // values now alternates number, operator, number; the pairs are applied left to right,
            // so 2, +, 6 gives 8.
            i = 1;
            while (i < values.Count)
            {
                string op = values[i];
                // A trailing operator without an operand after it, as in "5 +", is dropped, and
                // the sum so far is returned.
                if (i + 1 >= values.Count) break;
                decimal nextVal = decimal.Parse(values[i + 1], CultureInfo.InvariantCulture);

                // Any operator other than + or - left in the list skips its operand without
                // changing the sum.
                if (op == "+") finalSum += nextVal;
                else if (op == "-") finalSum -= nextVal;

                i += 2;
            }

            return finalSum;
        }
    }
}
