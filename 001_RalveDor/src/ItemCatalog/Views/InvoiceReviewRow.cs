/*
 * Wraps one invoice review record for display in a grid, alongside a row number supplied by the
 * caller. Most properties read straight through to the record, and a few format it for display.
 * IsTasded is the only mutable state and the only property that raises PropertyChanged.
 */
using System.ComponentModel;
using RalveDor;

namespace ItemCatalog.Views
{
    internal sealed class InvoiceReviewRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Every display property reads this record on each get, and none of them raises change
        /// notification.
        /// </summary>
        private readonly InvoiceReviewRowDto _dto;
        private bool _isTasded;
        public InvoiceReviewRow(InvoiceReviewRowDto dto, int rowNumber) { _dto = dto; RowNumber = rowNumber; }
        public InvoiceReviewRowDto Dto => _dto;
        public int RowNumber { get; }
        public string InvoiceCode     => _dto.InvoiceCode;
        public string InvoiceDateText => RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(_dto.InvoiceDate, "");
        public string InvoiceTypeName  => _dto.InvoiceTypeName;
        public string PayTypeName      => _dto.PayTypeName;
        /// <summary>
        /// With an InstallmentCount of 3, the pay type name is followed by two spaces and the
        /// bracketed count "3" plus a label. A count of zero or less shows the name alone.
        /// </summary>
        public string PayTypeDisplay =>
            _dto.InstallmentCount > 0
                ? _dto.PayTypeName + "  [" + _dto.InstallmentCount.ToString("N0") + " قسط]"
                : _dto.PayTypeName;
        public int    InstallmentCount => _dto.InstallmentCount;
        public string AccountName      => _dto.AccountName;
        public string CashBoxName      => _dto.CashBoxName;
        public string UserName         => _dto.UserName;
        public string ReceiptNo        => _dto.ReceiptNo;
        public string RegHeadCode      => _dto.RegHeadCode;
        public string OriginInvoiceCode=> _dto.OriginInvoiceCode;
        public decimal TotalAmount     => _dto.TotalAmount;
        public decimal PaidAmount      => _dto.PaidAmount;
        public decimal RemainingAmount => _dto.RemainingAmount;
        public string PaidStatusName   => _dto.PaidStatusName;
        public string CurrencyCode     => _dto.CurrencyCode;
        /// <summary>
        /// A closed fiscal year shows a fixed label, and an open one shows an empty string.
        /// </summary>
        public string FiscalYearText   => _dto.IsFiscalYearClosed ? "مقفلة" : "";
        public bool   CanTasded        => true;
        public bool   IsTasded
        {
            get => _isTasded;
            // The early return means that setting the same value raises no event.
            set { if (_isTasded == value) return; _isTasded = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTasded))); }
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
