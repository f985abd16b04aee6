/*
 * Holds the data for one discount plan and the checks that decide whether the plan applies to an
 * invoice line by category, store and date. It also holds the input line that those checks read
 * and the per-line result that records which plan applied and its discount amount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalveDor.Classes;
using MySql.Data.MySqlClient;

namespace RalveDor.Models
{
    /// <summary>تعريف خطة خصم عرض مبسّطة مستخرجة من جدول DiscountPlans.</summary>
    public sealed class DiscountPlanDef
    {
        public int PlanID;
        public string PlanName = string.Empty;
        public string PlanType = CDataAccess.DISCOUNT_TYPE_PERCENT;
        public decimal Percent;
        public decimal BuyQty;
        public decimal FreeQty;
        public string ScopeMode = CDataAccess.DISCOUNT_SCOPE_CATEGORIES;
        public HashSet<int> CategoryIds = new HashSet<int>();
        public DateTime DateFrom;
        public DateTime DateTo;
        public int StoreID;
        public string Status = CDataAccess.DISCOUNT_STATUS_ACTIVE;

        public bool CoversCategory(int categoryId)
        {
            // In include mode, only the listed categories are covered. In exclude mode, every
            // category except the listed ones is covered. Any other ScopeMode value covers all
            // categories.
            if (string.Equals(ScopeMode, CDataAccess.DISCOUNT_SCOPE_CATEGORIES, StringComparison.OrdinalIgnoreCase))
                return CategoryIds.Contains(categoryId);
            if (string.Equals(ScopeMode, CDataAccess.DISCOUNT_SCOPE_EXCLUDE, StringComparison.OrdinalIgnoreCase))
                return !CategoryIds.Contains(categoryId);
            return true;
        }

        /// <summary>
        /// A StoreID of zero or less makes the plan apply to every store.
        /// </summary>
        public bool CoversStore(int lineStoreId)
            => StoreID <= 0 || StoreID == lineStoreId;

        public bool CoversDate(DateTime invoiceDate)
        {
            DateTime d = invoiceDate.Date;
            // Only date parts are compared, and the end bound is the day after DateTo, so DateTo
            // is inclusive. For example, with DateTo on the 10th, an invoice at 23:00 on the 10th
            // has date 10th < 11th and is covered.
            return d >= DateFrom.Date && d < DateTo.Date.AddDays(1);
        }
    }

    public sealed class DiscountPlanLineInput
    {
        public int Index;
        public int CategoryId;
        public int StoreId;
        public decimal Quantity;
        public decimal UnitPriceBC;
        public decimal ManualDiscountBC;
        public bool IsGift;
    }

    public sealed class DiscountPlanLineResult
    {
        public int Index;
        public decimal PlanDiscountBC;
        public int PlanID;
        public string PlanName = string.Empty;
    }
}
