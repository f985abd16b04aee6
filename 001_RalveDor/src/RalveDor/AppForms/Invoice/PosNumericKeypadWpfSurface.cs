/*
 * Shows a right-to-left panel of numeric prompts, one read-only or editable box for each
 * PosKeypadField. LoadFields builds the content, and OK runs Confirm. Confirm parses and
 * range-checks each box in order, rounds the value and writes it back into the field objects, then
 * raises ConfirmedFields. Cancel and a press on the bare panel only raise events, so the host
 * window has to subscribe to close or move itself.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// The first commit lacks the keypad surface; this is its plainest form: one number box per
    /// field, range-checked on OK, the confirmed values handed back through <see cref="ConfirmedFields"/>.
    /// </summary>
    public sealed class PosNumericKeypadWpfSurface : StackPanel
    {
        /// <summary>
        /// This is a private list, but it holds the caller's field objects, so values written by
        /// Confirm show up in the caller's fields.
        /// </summary>
        private readonly List<PosKeypadField> _fields;
        /// <summary>
        /// Kept index-aligned with _fields, so box i belongs to field i.
        /// </summary>
        private readonly List<TextBox> _boxes = new List<TextBox>();
        private readonly TextBlock _error = new TextBlock { Foreground = FormKit.DangerBrush(), TextWrapping = TextWrapping.Wrap };

        public event Action<IReadOnlyList<PosKeypadField>> ConfirmedFields;
        public event Action CancelRequested;
        public event Action DragRequested;

        public PosNumericKeypadWpfSurface(List<PosKeypadField> fields)
        {
            Margin = new Thickness(16);
            FlowDirection = FlowDirection.RightToLeft;
            _fields = new List<PosKeypadField>();
            LoadFields(fields);
            // This fires only when the press lands on the panel itself, not on a box or button.
            MouseLeftButtonDown += (s, e) => { if (e.OriginalSource == this) DragRequested?.Invoke(); };
        }

        /// <summary>Shows a new set of fields, dropping the boxes and any error of the last prompt.</summary>
        public void LoadFields(List<PosKeypadField> fields)
        {
            _fields.Clear();
            // A null list gives a prompt with only the error line and the buttons. Confirm then
            // raises ConfirmedFields with an empty list.
            _fields.AddRange(fields ?? new List<PosKeypadField>());
            _boxes.Clear();
            _error.Text = string.Empty;
            Children.Clear();
            foreach (PosKeypadField field in _fields)
            {
                Children.Add(FormKit.NumberField(field.Caption, out TextBox box));
                // Shows up to seven decimals with no trailing zeros, so 2.50 appears as "2.5" and
                // 3.0000 appears as "3".
                box.Text = field.InitialValue.ToString("0.#######", System.Globalization.CultureInfo.InvariantCulture);
                box.IsReadOnly = !field.Editable;
                _boxes.Add(box);
            }
            Children.Add(_error);
            // The buttons are created again on each load, so their handlers are never attached
            // twice.
            Button ok = FormKit.PrimaryButton(MyStr.s("موافق", "OK"), 110);
            ok.Click += (s, e) => Confirm();
            Button cancel = FormKit.SecondaryButton(MyStr.s("إلغاء", "Cancel"), 110);
            cancel.Click += (s, e) => CancelRequested?.Invoke();
            Children.Add(FormKit.ButtonRow(ok, cancel));
        }

        public static string PurposeCaption(PosKeypadPurpose purpose)
        {
            switch (purpose)
            {
                case PosKeypadPurpose.UnitPrice: return MyStr.s("سعر الوحدة", "Unit price");
                case PosKeypadPurpose.Discount: return MyStr.s("الخصم", "Discount");
                case PosKeypadPurpose.PaidAmount: return MyStr.s("المبلغ المدفوع", "Paid amount");
                // Quantity, and any value not listed above, gets the quantity caption.
                default: return MyStr.s("الكمية", "Quantity");
            }
        }

        private void Confirm()
        {
            for (int i = 0; i < _fields.Count; i++)
            {
                PosKeypadField field = _fields[i];
                // Checks stop at the first bad field. Fields before it already hold their new
                // rounded Value.
                if (!FormKit.TryParseUserDecimal(_boxes[i].Text, out decimal value)
                    || (field.MinValue.HasValue && value < field.MinValue.Value)
                    || (field.MaxValue.HasValue && value > field.MaxValue.Value))
                {
                    _error.Text = field.Caption + MyStr.s(": قيمة غير صالحة", ": invalid value");
                    return;
                }
                // Rounding happens after the range check and uses the default banker's rounding.
                // With 2 decimals, 2.345 becomes 2.34. With a max of 10, an input of 10.004 is
                // rejected even though it would round to 10.00.
                field.Value = Math.Round(value, field.Decimals);
            }
            ConfirmedFields?.Invoke(_fields);
        }
    }
}
