/*
 * Adds one item with a single default unit. The form's Save path and the headless QuickAddItem
 * path share the same Create step. The form is a right-to-left stack of five labelled boxes with
 * save and cancel buttons. Save reads the prices, calls Create, and then either shows the error in
 * the status line or raises Succeeded. Create builds an ItemEditorAggregate holding one unit and
 * hands it to ItemEditorCommandService.Create, then turns the outcome into a QuickItemResult.
 * Closing and dragging are left to the host, which receives CancelRequested and DragRequested.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalveDor;
using RalveDor.AppForms.Items;

namespace App.Transfers.Views
{
    /// <summary>
    /// Quick add of one item with one unit, hosted by FrmQuickAddItem; the item is created through
    /// ItemEditorCommandService like the full editor does.
    /// </summary>
    internal sealed class ItemEditorForm : UserControl
    {
        private readonly TextBox _name = new TextBox { Margin = new Thickness(4) };
        private readonly TextBox _code = new TextBox { Margin = new Thickness(4) };
        private readonly TextBox _barcode = new TextBox { Margin = new Thickness(4) };
        /// <summary>
        /// Prices start as "0", so a box the user never touches is read as 0.
        /// </summary>
        private readonly TextBox _purPrice = new TextBox { Margin = new Thickness(4), Text = "0" };
        private readonly TextBox _salePrice = new TextBox { Margin = new Thickness(4), Text = "0" };
        private readonly TextBlock _status = new TextBlock { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };

        public event Action<FrmQuickAddItem.QuickItemResult> Succeeded;
        public event Action CancelRequested;
        public event Action DragRequested;

        public ItemEditorForm(System.Windows.Forms.IWin32Window owner, string initialBarcode, string initialItemName)
        {
            FlowDirection = FlowDirection.RightToLeft;
            _barcode.Text = initialBarcode ?? string.Empty;
            _name.Text = initialItemName ?? string.Empty;
            var form = new StackPanel { Margin = new Thickness(16) };
            var title = new TextBlock { Text = "إضافة صنف سريع", FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(4) };
            // The control does not move the window itself; pressing on the title only signals the
            // host to start a drag.
            title.MouseLeftButtonDown += (s, e) => DragRequested?.Invoke();
            form.Children.Add(title);
            // Each label is added directly above its box, in the order the tuples list them.
            foreach (var pair in new (string, TextBox)[] { ("اسم الصنف", _name), ("رقم الصنف", _code), ("الباركود", _barcode), ("سعر الشراء", _purPrice), ("سعر البيع", _salePrice) })
            {
                form.Children.Add(new TextBlock { Text = pair.Item1, Margin = new Thickness(4, 6, 4, 0) });
                form.Children.Add(pair.Item2);
            }
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            // IsDefault makes Enter inside the form trigger Save.
            var save = new Button { Content = "حفظ", MinWidth = 100, Margin = new Thickness(4), IsDefault = true };
            var cancel = new Button { Content = "إلغاء", MinWidth = 100, Margin = new Thickness(4) };
            save.Click += (s, e) => Save();
            cancel.Click += (s, e) => CancelRequested?.Invoke();
            buttons.Children.Add(save);
            buttons.Children.Add(cancel);
            form.Children.Add(buttons);
            form.Children.Add(_status);
            Content = form;
        }

        /// <summary>
        /// Invalid text gives 0 instead of an error. Empty or "abc" gives 0, "1,234.50" gives
        /// 1234.50, and "-5" gives -5.
        /// </summary>
        private static decimal ReadMoney(TextBox box) =>
            decimal.TryParse(box.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v) ? v : 0m;

        /// <summary>Prices handed over by the caller before the form shows.</summary>
        public void SetPendingContext(decimal purPrice, decimal salePrice1, decimal openingQty, decimal invoiceQty, int storeId,
            bool isPackaging, bool isService, bool isExpenseService)
        {
            // Prices are written with the invariant culture, which ReadMoney also uses, so 12.5m
            // becomes "12.5" and reads back unchanged.
            _purPrice.Text = purPrice.ToString(CultureInfo.InvariantCulture);
            _salePrice.Text = salePrice1.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Creates the item without showing the form; the error (if any) comes back in validationError.</summary>
        public FrmQuickAddItem.QuickItemResult QuickAddItem(string itemName, string barcode, string unitName, decimal purPrice, decimal salePrice1,
            decimal openingQty, decimal invoiceQty, int storeId, bool isPackagingMaterial, bool isServiceItem, out string validationError, bool isExpenseService = false)
        {
            // The headless path sends an empty code. validationError is null on success and holds
            // the service message on failure.
            return Create(itemName, string.Empty, barcode, unitName, purPrice, salePrice1, out validationError);
        }

        private void Save()
        {
            // The form passes no unit name; only QuickAddItem supplies one.
            var added = Create(_name.Text, _code.Text, _barcode.Text, null, ReadMoney(_purPrice), ReadMoney(_salePrice), out string error);
            // On failure the form stays open, shows the message and raises no event.
            if (!added.Added)
            {
                _status.Text = error;
                return;
            }
            Succeeded?.Invoke(added);
        }

        private static FrmQuickAddItem.QuickItemResult Create(string name, string code, string barcode, string unitName, decimal purPrice, decimal salePrice1, out string error)
        {
            var aggregate = new ItemEditorAggregate();
            // Null inputs become empty strings and all text is trimmed before the service sees it.
            aggregate.Header.Code = (code ?? string.Empty).Trim();
            aggregate.Header.Name = (name ?? string.Empty).Trim();
            // This is the only unit and it is marked default, so Units[0] below always refers to
            // it.
            aggregate.Units.Add(new ItemUnitDto
            {
                UnitName = unitName,
                PrimaryBarcode = (barcode ?? string.Empty).Trim(),
                PurPrice = purPrice,
                SalePrice1 = salePrice1,
                IsDefault = true
            });
            ItemEditorSaveResult result = new ItemEditorCommandService().Create(aggregate);
            // The error is null on success and otherwise carries the service's message.
            error = result.Success ? null : result.Message;
            if (!result.Success)
                return new FrmQuickAddItem.QuickItemResult { Added = false };
            return new FrmQuickAddItem.QuickItemResult
            {
                Added = true,
                ItemID = result.ItemId,
                ItemUnitID = result.TempUnitIdMap.Values.FirstOrDefault(),
                ItemName = aggregate.Header.Name,
                ItemCode = aggregate.Header.Code,
                Barcode = aggregate.Units[0].PrimaryBarcode,
                PurPrice = aggregate.Units[0].PurPrice,
                SalePrice1 = aggregate.Units[0].SalePrice1
            };
        }
    }
}
