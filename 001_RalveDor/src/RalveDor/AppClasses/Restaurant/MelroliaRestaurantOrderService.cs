/*
 * Defines the records the restaurant screens work with: an order header, its lines and a sellable
 * menu item. All money values are derived on read rather than stored. RestaurantOrderInfo chains
 * them in a fixed order: Total, then DiscountAmount, then NetTotal, then EffectiveServiceCharge on
 * the net, then TotalWithService. Each order line computes its own rounded LineTotal from quantity
 * and unit price.
 */
using System;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;

namespace RalveDor.AppClasses.Restaurant
{
    public sealed class RestaurantOrderInfo
    {
        public long OrderID { get; set; }
        public long SessionID { get; set; }
        public int TableID { get; set; }
        public RestaurantOrderKind Kind { get; set; } = RestaurantOrderKind.DineIn;
        public RestaurantOrderStatus Status { get; set; } = RestaurantOrderStatus.Open;
        public DateTime CreatedAt { get; set; }
        public DateTime? SentToKitchenAt { get; set; }
        public string TableName { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string CustomerPhone { get; set; } = "";
        public string DeliveryAddress { get; set; } = "";
        public string Notes { get; set; } = "";
        public decimal Total { get; set; }
        public int LinesCount { get; set; }
        public long InvoiceID { get; set; }

        /// <summary>نوع الخصم: 0 بدون، 1 نسبة، 2 مبلغ.</summary>
        public int DiscountKind { get; set; }
        public decimal DiscountValue { get; set; }

        /// <summary>قيمة الخصم المحسوبة (نسبة من الإجمالي أو مبلغ مقطوع).</summary>
        public decimal DiscountAmount
        {
            get
            {
                // Percentage case: Total 80 with DiscountValue 12.5 gives 10.00. The result is
                // capped at Total, so an oversized discount leaves a net of zero instead of going
                // below it.
                if (DiscountKind == 1)
                    return Math.Min(Total, Math.Round(Total * DiscountValue / 100m, 2, MidpointRounding.AwayFromZero));
                // Fixed-amount case rounds the entered value to two places and also caps it at
                // Total, e.g. Total 30 with DiscountValue 45 gives 30. Any DiscountKind other than
                // 1 or 2 gives no discount.
                if (DiscountKind == 2)
                    return Math.Min(Total, Math.Round(DiscountValue, 2, MidpointRounding.AwayFromZero));
                return 0m;
            }
        }

        /// <summary>صافي الطلب بعد الخصم.</summary>
        public decimal NetTotal => Total - DiscountAmount;

        /// <summary>نسبة الخدمة %. 0 يعني بدون خدمة.</summary>
        public decimal ServiceChargePercent { get; set; }
        /// <summary>مبلغ الخدمة الإجمالي الثابت (إذا كان مُحدداً يحل محل النسبة).</summary>
        public decimal ServiceChargeAmount { get; set; }

        /// <summary>قيمة الخدمة المحسوبة على الصافي بعد الخصم.</summary>
        public decimal EffectiveServiceCharge
        {
            get
            {
                // A positive fixed amount wins over the percentage and is used as-is, without
                // rounding or capping. Otherwise the percentage applies to NetTotal: Total 100
                // with a 10% discount gives net 90, and 12% service on that is 10.80.
                if (ServiceChargeAmount > 0) return ServiceChargeAmount;
                if (ServiceChargePercent > 0)
                    return Math.Round(NetTotal * ServiceChargePercent / 100m, 2, MidpointRounding.AwayFromZero);
                return 0m;
            }
        }

        /// <summary>الإجمالي النهائي بعد الخصم مع إضافة الخدمة.</summary>
        public decimal TotalWithService => NetTotal + EffectiveServiceCharge;

        public bool IsSplit { get; set; }

        public string KindTitle
        {
            get
            {
                // Maps Kind to its Arabic display label. DineIn and any value not listed fall
                // through to the default label.
                switch (Kind)
                {
                    case RestaurantOrderKind.Takeaway: return "سفري";
                    case RestaurantOrderKind.Delivery: return "توصيل";
                    case RestaurantOrderKind.AppDelivery: return "توصيل تطبيق";
                    default: return "داخلي";
                }
            }
        }
    }

    public sealed class RestaurantOrderLine
    {
        public long OrderItemID { get; set; }
        public long OrderID { get; set; }
        public int ItemUnitID { get; set; }
        public string ItemName { get; set; } = "";
        public decimal Qty { get; set; } = 1m;
        public decimal UnitPrice { get; set; }
        public string Notes { get; set; } = "";
        public DateTime? SentAt { get; set; }
        public int SeatNumber { get; set; } = 1;
        /// <summary>
        /// A line counts as sent as soon as SentAt holds a value.
        /// </summary>
        public bool IsSent => SentAt.HasValue;

        public int CategoryID { get; set; }
        public string CategoryName { get; set; } = "";

        /// <summary>
        /// Rounds per line with midpoint away from zero, so 3 × 1.335 = 4.005 becomes 4.01. Order
        /// sums built from these rounded values can differ from rounding a grand total once.
        /// </summary>
        public decimal LineTotal => Math.Round(Qty * UnitPrice, 2, MidpointRounding.AwayFromZero);
    }

    public sealed class RestaurantMenuItem
    {
        public int ItemUnitID { get; set; }
        public string ItemName { get; set; } = "";
        public decimal SalePrice { get; set; }
        public string UnitName { get; set; } = "";
        public string Barcode { get; set; } = "";
    }
}
