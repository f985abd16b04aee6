/*
 * Lets a user pick an item by number, type a requested measure as a number or as arithmetic, see
 * how it breaks down into pieces, and approve the result as a base-unit quantity. State lives in
 * two fields. LoadItem sets _item and clears _result. Calculate evaluates the text with
 * MeasureExpression and fills _result through MeasureCalculator. Approve builds the caller's
 * result from both fields and the item's base unit. The approve button is disabled by every load
 * and turned back on only by a successful calculation, and only when the context allows approval.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppClasses.Items.Measure;

namespace RalveDor.AppForms.Items.Measure
{
    /// <summary>
    /// The measure calculator's surface hosted by MeasureCalculatorWindow: an item number, the
    /// requested length or area (a number or arithmetic), the pieces it takes (MeasureCalculator)
    /// and the approval that hands the base-unit quantity back to the caller.
    /// </summary>
    public sealed class MeasureSearchPanel : UserControl
    {
        /// <summary>
        /// Never null: the constructor falls back to a default context, so later reads of its flags
        /// need no null check.
        /// </summary>
        private readonly MeasureCalculatorContext _ctx;
        private readonly Action<MeasureCalculatorResult, bool> _onApproved;
        private readonly Action _close;
        private readonly TextBox _itemId = new TextBox { Margin = new Thickness(4), MinWidth = 120 };
        private readonly TextBox _measure = new TextBox { Margin = new Thickness(4), MinWidth = 160 };
        private readonly TextBlock _info = new TextBlock { Margin = new Thickness(6), TextWrapping = TextWrapping.Wrap };
        private readonly Button _approve = new Button { Content = "اعتماد", MinWidth = 100, Margin = new Thickness(4) };
        /// <summary>
        /// Null until a load finds the item; a failed load sets it back to null.
        /// </summary>
        private MeasureItemInfo _item;
        /// <summary>
        /// Null until Calculate succeeds; every LoadItem clears it, so a breakdown made for one
        /// item cannot be approved against another.
        /// </summary>
        private MeasureResult _result;

        public MeasureSearchPanel(MeasureCalculatorContext ctx, Action<MeasureCalculatorResult, bool> onApproved, Action close)
        {
            _ctx = ctx ?? new MeasureCalculatorContext();
            _onApproved = onApproved;
            _close = close;
            FlowDirection = FlowDirection.RightToLeft;
            // Only a positive preselected id is written, and invariant formatting keeps it as
            // plain digits for LoadItem's int.TryParse, e.g. 1234 stays "1234".
            if (_ctx.PreselectItemId > 0) _itemId.Text = _ctx.PreselectItemId.ToString(CultureInfo.InvariantCulture);
            var load = new Button { Content = "تحميل", MinWidth = 80, Margin = new Thickness(4) };
            var calc = new Button { Content = "احسب", MinWidth = 80, Margin = new Thickness(4) };
            var cancel = new Button { Content = "إغلاق", MinWidth = 80, Margin = new Thickness(4) };
            load.Click += (s, e) => LoadItem();
            calc.Click += (s, e) => Calculate();
            _approve.Click += (s, e) => Approve();
            cancel.Click += (s, e) => _close?.Invoke();
            _approve.IsEnabled = false;
            var bar = new WrapPanel();
            bar.Children.Add(new TextBlock { Text = "رقم الصنف", Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center });
            bar.Children.Add(_itemId);
            bar.Children.Add(load);
            bar.Children.Add(new TextBlock { Text = "القياس المطلوب", Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center });
            bar.Children.Add(_measure);
            bar.Children.Add(calc);
            bar.Children.Add(_approve);
            bar.Children.Add(cancel);
            var root = new DockPanel { Margin = new Thickness(12) };
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar);
            root.Children.Add(_info);
            Content = root;
        }

        public void FocusInitial()
        {
            // With a preselected id the item is loaded at once and the cursor goes to the measure
            // box; otherwise the user starts at the item number.
            if (_ctx.PreselectItemId > 0) { LoadItem(); _measure.Focus(); } else _itemId.Focus();
        }

        private void LoadItem()
        {
            _result = null;
            _approve.IsEnabled = false;
            // Text that is not a positive integer, such as "abc", "0" or "-5", skips the service
            // and leaves _item null, which shows as a dash.
            _item = int.TryParse(_itemId.Text, out int itemId) && itemId > 0 ? MeasureItemService.GetByItem(itemId) : null;
            _info.Text = _item == null ? "—" : _item.ItemName + " " + _item.SizeText;
        }

        private void Calculate()
        {
            // Pressing calculate without loading first still works: a missing item is loaded from
            // the id box, and the method stops if none is found.
            if (_item == null) LoadItem();
            if (_item == null) return;
            if (!MeasureExpression.TryEvaluate(_measure.Text, out decimal requested, out string error))
            {
                _info.Text = error;
                return;
            }
            // Rounding and return-document behaviour come from the context, not from this panel.
            _result = MeasureCalculator.FromMeasure(_item, requested, _ctx.ApplySaleRounding, _ctx.ReturnDocument);
            _info.Text = _item.ItemName + Environment.NewLine + _result.BreakdownText;
            _approve.IsEnabled = _ctx.CanApprove;
        }

        private void Approve()
        {
            // Does nothing unless an item, a calculation and a base unit are all present.
            if (_item == null || _result == null || _item.BaseUnit == null) return;
            MeasureUnit unit = _item.BaseUnit;
            // Qty is the calculator's base quantity; the unit id, names, barcode and all five
            // prices come from the base unit, and the second argument is always true.
            _onApproved?.Invoke(new MeasureCalculatorResult
            {
                ItemUnitId = unit.ItemUnitID,
                Qty = _result.BaseQty,
                RequestedMeasure = _result.RequestedMeasure,
                IsMeasureItem = true,
                ItemName = _item.ItemName,
                UnitName = unit.UnitName,
                Barcode = unit.Barcode,
                SalePrice1 = unit.SalePrice1,
                SalePrice2 = unit.SalePrice2,
                SalePrice3 = unit.SalePrice3,
                SalePrice4 = unit.SalePrice4,
                PurPrice = unit.PurPrice
            }, true);
        }
    }
}
