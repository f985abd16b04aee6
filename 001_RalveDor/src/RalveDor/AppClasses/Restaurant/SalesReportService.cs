/*
 * Data shapes for a per-customer restaurant sales report. RestaurantCustomerInvoiceGrain holds one
 * invoice with its amounts, customer identity and derived display text.
 * RestaurantCustomerIdentityProfile describes a customer identified by account, phone, entered
 * name or none. RestaurantCustomerSalesRow pairs a profile with totals and its invoices.
 * RestaurantCustomerSalesDataset holds the flat invoice list and profiles keyed by customer key.
 */
using System;
using System.Collections.Generic;

namespace RalveDor.AppClasses.Restaurant
{
    public sealed class RestaurantCustomerInvoiceGrain
    {
        public int InvoiceID { get; set; }
        public string InvoiceCode { get; set; } = string.Empty;
        public DateTime InvoiceDate { get; set; }
        public int InvoiceType { get; set; }
        public int InvoicePayType { get; set; }
        public long RestaurantOrderID { get; set; }
        public int SplitIndex { get; set; }
        public int? DailyOrderNo { get; set; }
        public int Channel { get; set; }
        public string TableNo { get; set; } = string.Empty;
        public string TableZone { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string PaymentMethodDisplay { get; set; } = string.Empty;
        public RestaurantCustomerIdentityTier Tier { get; set; }
        public string CustomerKey { get; set; } = string.Empty;
        public int EffectiveAccountID { get; set; }
        public string EffectiveAccountCode { get; set; } = string.Empty;
        public string EffectiveAccountName { get; set; } = string.Empty;
        public string ExplicitCustomerName { get; set; } = string.Empty;
        public string NormalizedPhone { get; set; } = string.Empty;
        public string RawPhone { get; set; } = string.Empty;
        public decimal GrossSales { get; set; }
        public decimal Discount { get; set; }
        public decimal DeliveryAndService { get; set; }
        public decimal ReturnAmount { get; set; }
        public decimal SignedNetSales { get; set; }

        /// <summary>
        /// A return is recognised only by InvoiceTypePolicy.SaleReturn. Other types count as sales
        /// in DocTypeDisplay.
        /// </summary>
        public bool IsReturn => InvoiceType == InvoiceTypePolicy.SaleReturn;
        /// <summary>
        /// Gives one key per restaurant order, so invoices of the same order share it, for example
        /// "ord-42". Invoices with no order fall back to their own id, for example "inv-17".
        /// Invariant culture keeps the digits ASCII.
        /// </summary>
        public string OrderDocKey => RestaurantOrderID > 0
            ? "ord-" + RestaurantOrderID.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "inv-" + InvoiceID.ToString(System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Order id wins over the daily number. A split index above zero adds a piece suffix, and
        /// with neither a positive order id nor a positive daily number the text is a dash.
        /// </summary>
        public string OrderNoDisplay
        {
            get
            {
                if (RestaurantOrderID > 0)
                {
                    return SplitIndex > 0
                        ? "سفارش #" + RestaurantOrderID.ToString(System.Globalization.CultureInfo.InvariantCulture) + " تکه " + SplitIndex.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : "سفارش #" + RestaurantOrderID.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                return DailyOrderNo.HasValue && DailyOrderNo.Value > 0
                    ? "سفارش #" + DailyOrderNo.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : "—";
            }
        }
        /// <summary>
        /// Only 2 and 3 have their own titles. Channel 1 and any other value show as hall.
        /// </summary>
        public string ChannelTitle => Channel switch
        {
            3 => "بیرون‌بر",
            2 => "ارسال",
            _ => "تالار"
        };
        /// <summary>
        /// Non-return service sales get the retail label, and every other non-return invoice gets
        /// the sale label, each followed by the channel title.
        /// </summary>
        public string DocTypeDisplay => IsReturn
            ? "مرجوعی " + ChannelTitle
            : (InvoiceType == InvoiceTypePolicy.ServiceSale ? "خرده‌فروشی " : "فروش ") + ChannelTitle;
        /// <summary>
        /// For channel 1 a table number wins. Otherwise the address wins, then the table, and then
        /// a dash. A table like " 5 " becomes "میز 5", while one already starting with "میز" is
        /// only trimmed.
        /// </summary>
        public string TableOrAddressDisplay => Channel == 1 && !string.IsNullOrWhiteSpace(TableNo)
            ? (TableNo.Trim().StartsWith("میز", StringComparison.Ordinal) ? TableNo.Trim() : "میز " + TableNo.Trim())
            : (string.IsNullOrWhiteSpace(Address)
                ? (string.IsNullOrWhiteSpace(TableNo)
                    ? "—"
                    : (TableNo.Trim().StartsWith("میز", StringComparison.Ordinal) ? TableNo.Trim() : "میز " + TableNo.Trim()))
                : Address.Trim());
    }

    public sealed class RestaurantCustomerIdentityProfile
    {
        public RestaurantCustomerIdentityTier Tier { get; set; }
        /// <summary>
        /// Any tier other than Account, Phone or Named is shown as invoices with no name or number.
        /// </summary>
        public string TierTitle => Tier switch
        {
            RestaurantCustomerIdentityTier.Account => "حساب تفضیلی",
            RestaurantCustomerIdentityTier.Phone => "شماره تلفن",
            RestaurantCustomerIdentityTier.Named => "نام وارد شده",
            _ => "فاکتورهای بدون نام و شماره"
        };
        public string CustomerKey { get; set; } = string.Empty;
        public int AccountID { get; set; }
        public string AccountCode { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string DisplayPhone { get; set; } = string.Empty;
        public string NormalizedPhone { get; set; } = string.Empty;
        public string LastAddress { get; set; } = string.Empty;
    }

    public sealed class RestaurantCustomerSalesRow
    {
        public RestaurantCustomerIdentityProfile Profile { get; set; }
        public int OrdersCount { get; set; }
        public int DeliveryCount { get; set; }
        public int TakeAwayCount { get; set; }
        public int HallCount { get; set; }
        public decimal GrossSales { get; set; }
        public decimal Discounts { get; set; }
        public decimal DeliveryAndService { get; set; }
        public decimal Returns { get; set; }
        public decimal NetSales { get; set; }
        public decimal DeliveryAndTakeAwayNetSales { get; set; }
        public DateTime? LastOrderAt { get; set; }
        public List<RestaurantCustomerInvoiceGrain> Invoices { get; set; } = new();
        /// <summary>
        /// Zero orders give 0 instead of dividing by zero. NetSales of 1000 over 3 orders gives
        /// 333.33.
        /// </summary>
        public decimal AverageOrder => OrdersCount <= 0 ? 0m : Math.Round(NetSales / OrdersCount, 2, MidpointRounding.AwayFromZero);
    }

    public sealed class RestaurantCustomerSalesDataset
    {
        public List<RestaurantCustomerInvoiceGrain> Invoices { get; } = new();
        /// <summary>
        /// Ordinal comparison makes customer keys match only on exact, case-sensitive text.
        /// </summary>
        public Dictionary<string, RestaurantCustomerIdentityProfile> Profiles { get; } = new(StringComparer.Ordinal);
    }
}
