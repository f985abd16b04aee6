using System.ComponentModel;
using RalveDor;

namespace ItemCatalog.Views
{
    /// <summary>
    /// Grid row wrapping a DTO. Only IsTasded is mutable and raises change notifications; every
    /// other value is read straight from the DTO.
    /// </summary>
    internal sealed class InvoiceReviewRow : INotifyPropertyChanged
    {
        private readonly InvoiceReviewRowDto _d;
        private bool _isTasded;
        /// <summary>
        /// The row number is supplied by the caller, not taken from the DTO.
        /// </summary>
        public InvoiceReviewRow(InvoiceReviewRowDto d, int r) { _d = d; RowNumber = r; }
        public InvoiceReviewRowDto Dto => _d;
        public int RowNumber { get; }
        public string InvoiceCode     => _d.InvoiceCode;
        public string InvoiceDateText => RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(_d.InvoiceDate, "");
        public string InvoiceTypeName  => _d.InvoiceTypeName;
        public string PayTypeName      => _d.PayTypeName;
        /// <summary>
        /// The installment count is shown only when positive. For example, 12 gives the pay type
        /// name followed by "  [12 قسط]". N0 adds the current culture's group separators.
        /// </summary>
        public string PayTypeDisplay =>
            _d.InstallmentCount > 0
                ? _d.PayTypeName + "  [" + _d.InstallmentCount.ToString("N0") + " قسط]"
                : _d.PayTypeName;
        public int    InstallmentCount => _d.InstallmentCount;
        public string AccountName      => _d.AccountName;
        public string CashBoxName      => _d.CashBoxName;
        public string UserName         => _d.UserName;
        public string ReceiptNo        => _d.ReceiptNo;
        public string RegHeadCode      => _d.RegHeadCode;
        public string OriginInvoiceCode=> _d.OriginInvoiceCode;
        public decimal TotalAmount     => _d.TotalAmount;
        public decimal PaidAmount      => _d.PaidAmount;
        public decimal RemainingAmount => _d.RemainingAmount;
        public string PaidStatusName   => _d.PaidStatusName;
        public string CurrencyCode     => _d.CurrencyCode;
        /// <summary>
        /// An open fiscal year shows an empty cell.
        /// </summary>
        public string FiscalYearText   => _d.IsFiscalYearClosed ? "مقفلة" : "";
        public bool   CanTasded        => true;
        public bool   IsTasded
        {
            get => _isTasded;
            // Assigning the same value again raises no event.
            set { if (_isTasded == value) return; _isTasded = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTasded))); }
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
