/*
 * Turns raw text into a comparable search form and wraps a picked item as a checkable grid row. A
 * query split by SplitSearchTerms is matched by ContainsAllTerms against text that also went
 * through NormalizeSearchText. ItemRowViewModel fixes its price, cost and balance strings in the
 * constructor, reads the other item fields live, and raises change notifications only for
 * IsChecked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;

namespace App.Transfers.Views
{
    internal static class SearchText
    {
        private const char Tatweel = '\u0640';

        public static string NormalizeSearchText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // Text passes through the digit helper and then the Arabic helper before the loop
            // below drops tatweel, merges whitespace and lowercases.
            var normalized = RalveDor.AccountLookupUiHelper.NormalizeArabic(DaqiqFormats.NormalizeDigits(text));
            var builder = new StringBuilder(normalized.Length);
            // Starting as true drops leading whitespace, and each whitespace run becomes one
            // space, so "  Ab\t\tC " builds "ab c " and the final Trim leaves "ab c".
            var lastWasSpace = true;
            foreach (var ch in normalized)
            {
                if (ch == Tatweel)
                {
                    continue;
                }

                if (char.IsWhiteSpace(ch))
                {
                    if (!lastWasSpace)
                    {
                        builder.Append(' ');
                    }

                    lastWasSpace = true;
                    continue;
                }

                builder.Append(char.ToLowerInvariant(ch));
                lastWasSpace = false;
            }

            return builder.ToString().Trim();
        }

        public static string[] SplitSearchTerms(string text)
        {
            var normalized = NormalizeSearchText(text);
            // Empty or whitespace-only input gives an empty array, and the terms are lowercase, so
            // they match only text normalized the same way.
            return normalized.Length == 0 ? new string[0] : normalized.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static bool ContainsAllTerms(string text, IList<string> terms)
        {
            // An empty term list returns false rather than true, so a blank query matches no row;
            // matching is ordinal and case-sensitive.
            if (terms == null || terms.Count == 0 || string.IsNullOrEmpty(text))
            {
                return false;
            }

            for (var i = 0; i < terms.Count; i++)
            {
                if (text.IndexOf(terms[i], StringComparison.Ordinal) < 0)
                {
                    return false;
                }
            }

            return true;
        }

        public static bool EqualsNormalized(string left, string right)
        {
            // Only digits and outer spaces are normalized here, with case ignored, and two blank
            // values never count as equal.
            var normalizedLeft = DaqiqFormats.NormalizeDigits(left ?? string.Empty).Trim();
            var normalizedRight = DaqiqFormats.NormalizeDigits(right ?? string.Empty).Trim();
            return normalizedLeft.Length > 0 && string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal sealed class ItemRowViewModel : INotifyPropertyChanged
    {
        private const string AmountFormat = "#,##0.#######";
        private static readonly PropertyChangedEventArgs IsCheckedChangedArgs = new PropertyChangedEventArgs(nameof(IsChecked));
        private bool _isChecked;

        public ItemRowViewModel(
            string key,
            RalveDor.AppForms.Items.FrmItemPicker.PickedItem item,
            decimal cost,
            string storeName,
            int priceLevel = 1)
        {
            Key = key ?? string.Empty;
            // A null item becomes an empty PickedItem, so the pass-through properties below never
            // dereference null.
            Item = item ?? new RalveDor.AppForms.Items.FrmItemPicker.PickedItem();
            Cost = cost;
            StoreName = storeName ?? string.Empty;
            Price = SelectPrice(Item, priceLevel);
            // These strings are fixed here, so a later change to Item.CurrQty updates Balance and
            // the balance flags but not BalanceText.
            PriceText = FormatAmount(Price);
            CostText = FormatAmount(cost);
            BalanceText = FormatAmount(Item.CurrQty);
        }

        internal static decimal SelectPrice(RalveDor.AppForms.Items.FrmItemPicker.PickedItem item, int priceLevel)
        {
            if (item == null)
            {
                return 0m;
            }

            // Level 0 uses the purchase price and falls back to Cost when that price is zero or
            // negative.
            if (priceLevel == 0)
            {
                return item.PurPrice > 0 ? item.PurPrice : item.Cost;
            }

            decimal price;
            switch (priceLevel)
            {
                case 2:
                    price = item.SalePrice2;
                    break;
                case 3:
                    price = item.SalePrice3;
                    break;
                case 4:
                    price = item.SalePrice4;
                    break;
                default:
                    price = item.SalePrice1;
                    break;
            }

            // Levels 2 to 4 fall back to SalePrice1 when their price is not positive, and any
            // other level uses SalePrice1; level 3 with SalePrice3 0 and SalePrice1 5 returns 5.
            return price > 0 ? price : item.SalePrice1;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public string Key { get; }
        public RalveDor.AppForms.Items.FrmItemPicker.PickedItem Item { get; }
        public string StoreName { get; }
        public string Barcode => Item.Barcode ?? string.Empty;
        public string Name => Item.DisplayName ?? string.Empty;
        public string Code => (Item.ItemCode ?? string.Empty).Trim();
        public bool HasCode => Code.Length > 0;
        public string Kind => Item.VariantKind ?? string.Empty;
        public string Unit => Item.UnitName ?? string.Empty;
        public decimal Price { get; }
        public decimal Cost { get; }
        public decimal Balance => Item.CurrQty;
        public string PriceText { get; }
        public string CostText { get; }
        public string BalanceText { get; }
        public string MeasureText => Item.MeasureBalanceText ?? string.Empty;
        public bool IsNegativeBalance => Item.CurrQty < 0m;
        public bool IsZeroBalance => Item.CurrQty == 0m;
        public string ReviewText => FormatItemLabel(Item);

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Notification fires only on a real change and reuses the cached event args.
                if (_isChecked == value)
                {
                    return;
                }

                _isChecked = value;
                PropertyChanged?.Invoke(this, IsCheckedChangedArgs);
            }
        }

        internal static string FormatAmount(decimal amount)
        {
            // Formats with grouping and up to seven decimals, dropping trailing zeros, so
            // 1234.5000 gives 1,234.5 in a comma-grouping, dot-decimal culture.
            return amount.ToString(AmountFormat, DaqiqFormats.Culture);
        }

        internal static string FormatItemLabel(RalveDor.AppForms.Items.FrmItemPicker.PickedItem item)
        {
            if (item == null)
            {
                return string.Empty;
            }

            var name = (item.DisplayName ?? item.ItemName ?? string.Empty).Trim();
            var unit = (item.UnitName ?? string.Empty).Trim();
            // The unit is appended unless it is empty or already in the name (ordinal,
            // case-sensitive): "Milk 1L" with unit "L" stays unchanged, while "Milk" with "Box"
            // gives "Milk - Box".
            return unit.Length == 0 || name.IndexOf(unit, StringComparison.Ordinal) >= 0
                ? name
                : name + " - " + unit;
        }
    }
}
