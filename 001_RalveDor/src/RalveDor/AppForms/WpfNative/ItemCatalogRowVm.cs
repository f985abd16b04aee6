using RalveDor;
using System.ComponentModel;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// Row wrapper over one catalogue entry. The entry's fields are read-only pass-throughs. Only
    /// selection and expansion state can change, and only those raise change events.
    /// </summary>
    public sealed class ItemCatalogRowVm : INotifyPropertyChanged
    {
        private readonly ItemCatalogRowDto _d;
        private bool _isSelected;
        private bool _isMoreExpanded;

        /// <summary>
        /// globalRowNumber is the 1-based position across all pages, not within the current page.
        /// isSelected sets the initial check state without raising an event.
        /// </summary>
        public ItemCatalogRowVm(ItemCatalogRowDto d, int globalRowNumber, bool isSelected = false)
        {
            _d = d;
            RowNumber = globalRowNumber;
            _isSelected = isSelected;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string n)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }

        public ItemCatalogRowDto Dto { get { return _d; } }
        public int RowNumber { get; }
        public bool IsSelected
        {
            get { return _isSelected; }
            // Raises only on an actual change, so a binding that writes back the same value does
            // not fire events again.
            set { if (_isSelected == value) return; _isSelected = value; Raise(nameof(IsSelected)); }
        }

        public bool IsMoreExpanded
        {
            get { return _isMoreExpanded; }
            set { if (_isMoreExpanded == value) return; _isMoreExpanded = value; Raise(nameof(IsMoreExpanded)); }
        }

        public string Barcode { get { return _d.Barcode; } }
        public string ItemCode { get { return _d.ItemCode; } }
        public string ItemName { get { return _d.ItemName; } }
        public string UnitName { get { return _d.UnitName; } }
        /// <summary>
        /// A blank or whitespace-only category shows a fixed label, so the column is never empty.
        /// </summary>
        public string CategoryName { get { return string.IsNullOrWhiteSpace(_d.CategoryName) ? "بدون اسم" : _d.CategoryName; } }
        public string ItemTypeName { get { return _d.ItemTypeName; } }
        public string StoreName { get { return _d.StoreName; } }
        public decimal CurrentQuantity { get { return _d.CurrentQuantity; } }
        public decimal MinQuantity { get { return _d.MinQuantity; } }
        public decimal ReorderQuantity { get { return _d.ReorderQuantity; } }
        public string MeasureText { get { return _d.MeasureText; } }
        public string Color { get { return _d.Color; } }
        public string Size { get { return _d.Size; } }
        public string Notes { get { return _d.Notes; } }
        public decimal PurchasePrice { get { return _d.PurchasePrice; } }
        public decimal SalePrice1 { get { return _d.SalePrice1; } }
        public decimal SalePrice2 { get { return _d.SalePrice2; } }
        public decimal SalePrice3 { get { return _d.SalePrice3; } }
        public decimal SalePrice4 { get { return _d.SalePrice4; } }
        public decimal DisplayCost { get { return _d.DisplayCost; } }
        public decimal TotalCost { get { return _d.TotalCost; } }
        /// <summary>
        /// Maps the flag to one of two fixed labels for display.
        /// </summary>
        public string ActiveText { get { return _d.IsActive ? "نشط" : "معطل"; } }
    }
}
