/*
 * Wraps one catalog row DTO for display and passes its fields through as read-only properties. It
 * adds two UI flags, selection and expanded details, which raise PropertyChanged only when their
 * value actually changes. The caller supplies the row number, which stays fixed for the life of
 * the row. The DTO fields are read on every get, with fallback text for a blank category name and
 * a fixed pair of labels for the active state.
 */
using RalveDor;
using System.ComponentModel;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.WpfNative
{
    public sealed class ItemCatalogRowVm : INotifyPropertyChanged
    {
        private readonly ItemCatalogRowDto _dto;
        private bool _isSelected;
        private bool _isMoreExpanded;

        /// <summary>
        /// globalRowNumber is the 1-based position across all pages, not within the current page;
        /// isSelected sets the initial check state without raising a change event.
        /// </summary>
        public ItemCatalogRowVm(ItemCatalogRowDto dto, int globalRowNumber, bool isSelected = false)
        {
            _dto = dto;
            RowNumber = globalRowNumber;
            _isSelected = isSelected;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string n)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }

        public ItemCatalogRowDto Dto { get { return _dto; } }
        public int RowNumber { get; }
        public bool IsSelected
        {
            get { return _isSelected; }
            // Setting an equal value returns early, so bindings get no redundant notification.
            set { if (_isSelected == value) return; _isSelected = value; Raise(nameof(IsSelected)); }
        }

        public bool IsMoreExpanded
        {
            get { return _isMoreExpanded; }
            // Same guard as IsSelected; this flag is not stored in the DTO and is lost when the
            // row is rebuilt on the next load.
            set { if (_isMoreExpanded == value) return; _isMoreExpanded = value; Raise(nameof(IsMoreExpanded)); }
        }

        public string Barcode { get { return _dto.Barcode; } }
        public string ItemCode { get { return _dto.ItemCode; } }
        public string ItemName { get { return _dto.ItemName; } }
        public string UnitName { get { return _dto.UnitName; } }
        /// <summary>
        /// A null, empty or whitespace-only category name is replaced by a fixed placeholder text.
        /// </summary>
        public string CategoryName { get { return string.IsNullOrWhiteSpace(_dto.CategoryName) ? "بدون اسم" : _dto.CategoryName; } }
        public string ItemTypeName { get { return _dto.ItemTypeName; } }
        public string StoreName { get { return _dto.StoreName; } }
        public decimal CurrentQuantity { get { return _dto.CurrentQuantity; } }
        public decimal MinQuantity { get { return _dto.MinQuantity; } }
        public decimal ReorderQuantity { get { return _dto.ReorderQuantity; } }
        public string MeasureText { get { return _dto.MeasureText; } }
        public string Color { get { return _dto.Color; } }
        public string Size { get { return _dto.Size; } }
        public string Notes { get { return _dto.Notes; } }
        public decimal PurchasePrice { get { return _dto.PurchasePrice; } }
        public decimal SalePrice1 { get { return _dto.SalePrice1; } }
        public decimal SalePrice2 { get { return _dto.SalePrice2; } }
        public decimal SalePrice3 { get { return _dto.SalePrice3; } }
        public decimal SalePrice4 { get { return _dto.SalePrice4; } }
        public decimal DisplayCost { get { return _dto.DisplayCost; } }
        public decimal TotalCost { get { return _dto.TotalCost; } }
        /// <summary>
        /// Shows one of two fixed labels chosen by the DTO's IsActive flag; unlike the view model's
        /// messages, these labels do not go through the localization catalog.
        /// </summary>
        public string ActiveText { get { return _dto.IsActive ? "نشط" : "معطل"; } }
    }
}
