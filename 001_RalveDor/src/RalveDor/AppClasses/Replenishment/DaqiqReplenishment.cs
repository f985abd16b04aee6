/*
 * Gathers the integer codes for shipment modes, purchase-order states, urgency levels and decision
 * states, plus the column, output and setting names the replenishment run reads and writes. The
 * name methods turn codes into Persian display text, each with a default for unrecognised values,
 * and IsOnOrderStatus tests membership in OnOrderStatuses. The SQL builders splice caller-supplied
 * aliases and invoice-kind lists from DaqiqInvoiceKinds into fragments, so the aliases must match
 * those of the query they are embedded in. The global alias makes the class reachable under a
 * second name across the project.
 */
global using MelroliaReplenishment = RalveDor.AppClasses.Replenishment.DaqiqReplenishment;
using RalveDor.Classes;
using Localization2;

namespace RalveDor.AppClasses.Replenishment
{
    /// <summary>
    /// Stable numeric codes and display text for the replenishment schema.
    /// </summary>
    public static class DaqiqReplenishment
    {
        // ---- Shipment mode --------------------------------------------------------
        public const int ShipmentModeSea = 1;
        public const int ShipmentModeAir = 2;
        public const int ShipmentModeLand = 3;

        // ---- Purchase-order lifecycle ---------------------------------------------
        public const int OrderStatusDraft = 0;
        public const int OrderStatusSent = 1;
        public const int OrderStatusConfirmed = 2;
        public const int OrderStatusShipped = 3;
        public const int OrderStatusPartiallyArrived = 4;
        public const int OrderStatusCompleted = 5;
        /// <summary>
        /// Completed and Cancelled, like Draft, are left out of OnOrderStatuses, so orders in those
        /// states do not count as on order.
        /// </summary>
        public const int OrderStatusCancelled = 6;

        /// <summary>
        /// The states that count as stock on order are Sent, Confirmed, Shipped and
        /// PartiallyArrived, codes 1 to 4, and IsOnOrderStatus scans this array. Being static
        /// readonly fixes the array reference but not its elements.
        /// </summary>
        public static readonly int[] OnOrderStatuses =
        {
            OrderStatusSent, OrderStatusConfirmed, OrderStatusShipped, OrderStatusPartiallyArrived
        };

        // ---- Replenishment decision urgency
        public const int UrgencyCovered = 0;          // coverage outlasts the lead time
        public const int UrgencyEdge = 1;             // on-hand reaches/falls below the ROP
        public const int UrgencyStockoutBeforeArrival = 2; // projected stockout before an incoming shipment is due

        // ---- Decision workflow state ----------------------------------------------
        public const int DecisionPending = 0;
        public const int DecisionAccepted = 1;
        public const int DecisionPostponed = 2;
        public const int DecisionRejected = 3;

        // ---- Sale modes --------------------------------------------------------------
        public const int PurchaseOrderSaleMode = 5;
        public const int QuoteSaleMode = 4;

        /// <summary>Invoice alias the run's consumption scope is built on (none, as the classification passes it), and the alias of the sold lines the quantity is read from.</summary>
        public const string ConsumptionScope = "";
        public const string ConsumptionQtyKind = "SA";

        /// <summary>Columns of the run's facts query.</summary>
        public static class Columns
        {
            /// <summary>
            /// Sea lead time reads the column with the unsuffixed name LeadTimeDays, while the air
            /// and land columns carry their mode in the name.
            /// </summary>
            public const string LeadTimeSeaDays = "LeadTimeDays";
            public const string LeadTimeAirDays = "LeadTimeAirDays";
            public const string LeadTimeLandDays = "LeadTimeLandDays";
            public const string AbcClass = "AbcClass";
            public const string XyzClass = "XyzClass";
        }

        /// <summary>Columns the run adds to its result; each is its own name.</summary>
        public static class Output
        {
            public const string AbcShort = "AbcShort";
            public const string XyzShort = "XyzShort";
        }

        /// <summary>Setting keys of the run's defaults; each is its own name.</summary>
        public static class SettingsKeys
        {
            public const string ConsumptionWindowDays = "ConsumptionWindowDays";
            public const string DefaultSafetyStockDays = "DefaultSafetyStockDays";
            public const string DefaultCoverageDays = "DefaultCoverageDays";
            public const string DefaultLeadTimeSeaDays = "DefaultLeadTimeSeaDays";
            public const string DefaultLeadTimeAirDays = "DefaultLeadTimeAirDays";
            public const string DefaultLeadTimeLandDays = "DefaultLeadTimeLandDays";
            public const string DeductReservedFromSuggestion = "DeductReservedFromSuggestion";
            public const string ReservationValidityDays = "ReservationValidityDays";
        }

        /// <summary>
        /// SQL fragment selecting the sale, stock-issue and sale-return documents
        /// that count towards consumption.
        /// </summary>
        public static string ConsumptionScopeSql(string invoiceAlias)
        {
            // Joins IN predicates for sale, stock-issue and sale-return kinds with OR. The
            // return-kinds predicate is followed by UiStrings fragments that embed the alias
            // together with PurchaseOrderSaleMode 5 and QuoteSaleMode 4. One alias is used
            // throughout, so it must name the invoice table of the outer query.
            string alias = invoiceAlias;
            string saleKinds = DaqiqInvoiceKinds.In(alias, DaqiqInvoiceKinds.SaleKinds);
            string issueKinds = DaqiqInvoiceKinds.In(alias, DaqiqInvoiceKinds.StockIssueKinds);
            string returnKinds = DaqiqInvoiceKinds.In(alias, DaqiqInvoiceKinds.SaleReturnKinds);
            return "(" + saleKinds + " OR " + issueKinds + " OR "
                + returnKinds + UiStrings.ConsumptionScopeModeClause() + alias + UiStrings.ConsumptionScopeModeColumn() + PurchaseOrderSaleMode
                + UiStrings.ConsumptionScopeModeJoin() + alias + UiStrings.ConsumptionScopeModeColumn() + QuoteSaleMode + UiStrings.ConsumptionScopeEnd();
        }

        public static string ConsumptionQtySql(string invoiceAlias, string detailAlias)
        {
            string returnKinds = DaqiqInvoiceKinds.In(invoiceAlias, DaqiqInvoiceKinds.SaleReturnKinds);
            // The MySQL IF negates the detail quantity for sale-return kinds, so summing this
            // expression nets returns; for example, 10 sold and 3 returned gives 7. The detail
            // alias must expose a qty column.
            return "IF(" + returnKinds + ", -" + detailAlias + ".qty, " + detailAlias + ".qty)";
        }

        public static string ConsumptionUnitValueSql(string detailAlias)
        {
            // The detail alias appears twice, placed between three UiStrings pieces.
            return UiStrings.UnitValueSqlStart() + detailAlias + UiStrings.UnitValueSqlMiddle() + detailAlias + UiStrings.UnitValueSqlEnd();
        }

        /// <summary>
        /// Unknown modes, including 0, show a dash.
        /// </summary>
        public static string ShipmentModeName(int mode)
        {
            switch (mode)
            {
                case ShipmentModeSea: return "دریایی";
                case ShipmentModeAir: return "هوایی";
                case ShipmentModeLand: return "زمینی";
                default: return "—";
            }
        }

        /// <summary>
        /// Any status outside 0 to 6 shows a dash.
        /// </summary>
        public static string OrderStatusName(int status)
        {
            switch (status)
            {
                case OrderStatusDraft: return "پیش‌نویس";
                case OrderStatusSent: return "در انتظار بررسی فروشنده";
                case OrderStatusConfirmed: return "تایید شده";
                case OrderStatusShipped: return "ارسال شده";
                case OrderStatusPartiallyArrived: return "بخشی دریافت شده";
                case OrderStatusCompleted: return "تکمیل شده";
                case OrderStatusCancelled: return "لغو شده";
                default: return "—";
            }
        }

        /// <summary>
        /// Any code other than Edge and StockoutBeforeArrival, including UrgencyCovered and unknown
        /// values, gets the sufficient-coverage text.
        /// </summary>
        public static string UrgencyName(int urgency)
        {
            switch (urgency)
            {
                case UrgencyEdge: return "در آستانه نقطه سفارش";
                case UrgencyStockoutBeforeArrival: return "خطر کسری پیش از رسیدن";
                default: return "پوشش کافی در دوره پیش‌رو";
            }
        }

        /// <summary>
        /// Pending and any unknown code share the waiting text.
        /// </summary>
        public static string DecisionName(int decision)
        {
            switch (decision)
            {
                case DecisionAccepted: return "پذیرفته شد";
                case DecisionPostponed: return "به تعویق افتاد";
                case DecisionRejected: return "رد شد";
                default: return "در انتظار";
            }
        }

        /// <summary>
        /// Linear scan of OnOrderStatuses; for example, 4 returns true, while 0 or 6 returns false.
        /// </summary>
        public static bool IsOnOrderStatus(int status)
        {
            for (int i = 0; i < OnOrderStatuses.Length; i++)
            {
                if (OnOrderStatuses[i] == status) return true;
            }
            return false;
        }

        /// <summary>
        /// Settings key holding the store-wide default lead time (days) for a given
        /// shipment mode.
        /// </summary>
        public static string DefaultLeadTimeSettingKey(int shipmentMode)
        {
            // Air and Land have their own keys; any other value, including unknown modes, gets the
            // sea key. These keys come from UiStrings rather than from SettingsKeys.
            if (shipmentMode == ShipmentModeAir) return UiStrings.AirLeadTimeSettingKey();
            if (shipmentMode == ShipmentModeLand) return UiStrings.LandLeadTimeSettingKey();
            return UiStrings.SeaLeadTimeSettingKey();
        }
    }
}
