/*
 * Wraps one SanadReviewRowDto for display as a WPF row. Most properties pass straight through to
 * the DTO, while a few format it into date text, a settlement badge and a tooltip. IsTasded is the
 * only value held by the row itself rather than the DTO, and it is the only property that raises
 * PropertyChanged.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using RalveDor;
using RalveDor.AppForms.WpfNative;

namespace ItemCatalog.Views
{
    internal sealed class SanadReviewRowViewModel : INotifyPropertyChanged
    {
        private readonly SanadReviewRowDto _d;
        /// <summary>
        /// Kept only in this view model and never written back to the DTO; it starts as false.
        /// </summary>
        private bool _isTasded;

        /// <summary>
        /// The pass-through properties below read _d on every access and raise no PropertyChanged,
        /// so the row's state is whatever the DTO holds when a binding reads it.
        /// </summary>
        public SanadReviewRowViewModel(SanadReviewRowDto d, int rowNumber)
        {
            _d = d;
            RowNumber = rowNumber;
        }

        public SanadReviewRowDto Dto => _d;
        public int RowNumber { get; }

        public string ShCode => _d.ShCode;
        public string ShNoPaper => _d.ShNoPaper;
        public long ShRef => _d.ShRef;
        public System.DateTime? ShDate => _d.ShDate;
        /// <summary>The review query carries no invoice number, so the column stays empty.</summary>
        public string InvoiceNumber2 => null;
        /// <summary>
        /// The localized empty-value text is the second argument to DaqiqFormats.FormatDate,
        /// alongside the nullable ShDate.
        /// </summary>
        public string ShDateText =>
            DaqiqFormats.FormatDate(_d.ShDate, Localization2.UiStrings.EmptyValueText());
        public int? ShType => _d.ShType;
        public string ShTypeName => _d.ShTypeName;
        public string CashBoxName => _d.CashBoxName;
        public string UserName => _d.UserName;
        public string Notes => _d.Notes;
        public decimal TotalAmount => _d.TotalAmount;
        public decimal TotalAmountFC => _d.TotalAmountFC;
        public string CurrencyCode => _d.CurrencyCode;

        /// <summary>
        /// Picks one of two localized strings from HasSettlementLinks, so this column never
        /// receives null.
        /// </summary>
        public string SettlementBadge =>
            _d.HasSettlementLinks ? Localization2.UiStrings.ilv() : Localization2.UiStrings.EmptyValueText();

        public string RowToolTip
        {
            get
            {
                // Collects up to two parts, each added only when its condition holds. With both a
                // date and settlement links, the two parts are joined by the gc() separator. With
                // neither, the property returns null, so the row shows no tooltip at all.
                var parts = new System.Collections.Generic.List<string>();
                if (_d.ShDate.HasValue)
                    parts.Add(Localization2.UiStrings.ilW() + DaqiqFormats.FormatDateTime(_d.ShDate.Value));
                if (_d.HasSettlementLinks)
                    parts.Add(Localization2.UiStrings.ilw());
                return parts.Count == 0 ? null : string.Join(Localization2.UiStrings.gc(), parts);
            }
        }

        public bool IsTasded
        {
            get => _isTasded;
            set
            {
                // Setting the same value returns early, so rebinding an unchanged value raises no
                // event.
                if (_isTasded == value)
                    return;
                _isTasded = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Localization2.UiStrings.ilX()));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
