/*
 * Defines the numeric item-type codes and maps them to display text, both in C# and in SQL.
 * GetDisplayName looks the code up in a fixed dictionary. The Is... predicates either compare
 * against a constant or delegate to Item, so their results follow Item's rules. The two SQL
 * builders splice the given column expression into a CASE or an IN expression, so queries can
 * label or filter rows by type inside the database.
 */
using System;
using System.Collections.Generic;

namespace RalveDor
{
    public static class ItemTypePolicy
    {
        public const int Stock = 0;
        public const int Service = 1;
        public const int Recipe = 2;
        public const int RawMaterial = 3;
        public const int ExpiryStock = 4;
        public const int WeightedStock = 5;

        /// <summary>
        /// Holds one label for each constant; a type outside 0 to 5 falls through to the fallback
        /// in GetDisplayName.
        /// </summary>
        private static readonly Dictionary<int, string> DisplayNames = new Dictionary<int, string>
        {
            { Stock, "عادي" },
            { Service, "خدمة" },
            { Recipe, "وصفة تصنيع" },
            { RawMaterial, "خامة أولية" },
            { ExpiryStock, "صلاحية" },
            { WeightedStock, "موزون" }
        };

        /// <summary>
        /// An unknown code gets a composed label made of a fixed prefix, the number and then a
        /// fixed suffix, so 9 yields the prefix followed by 9 and the suffix.
        /// </summary>
        public static string GetDisplayName(int itemType)
        {
            return DisplayNames.TryGetValue(itemType, out string code)
                ? code
                : "نوع" + itemType + "\u063A\u064A\u0631_\u0645\u0639\u0631\u0648\u0641";
        }

        public static bool IsStockTracked(int itemType)
        {
            return Item.IsStockTrackedItemType(itemType);
        }

        public static bool IsService(int itemType)
        {
            return Item.IsServiceItemType(itemType);
        }

        /// <summary>
        /// Unlike the predicates around it, this one compares against Recipe directly instead of
        /// delegating to Item.
        /// </summary>
        public static bool IsRecipeProduct(int itemType)
        {
            return itemType == Recipe;
        }

        public static bool IsRawMaterial(int itemType)
        {
            return Item.IsRawMaterialItemType(itemType);
        }

        public static bool IsExpiryTracked(int itemType)
        {
            return Item.IsExpiryTrackedItemType(itemType);
        }

        public static bool IsWeightedStock(int itemType)
        {
            return Item.IsWeightedStockItemType(itemType);
        }

        /// <summary>
        /// A null or blank input throws ArgumentException. Otherwise the expression is inserted as
        /// written, so it must already be valid SQL, and any code outside the six constants takes
        /// the ELSE label.
        /// </summary>
        public static string BuildSqlDisplayCase(string columnExpression)
        {
            if (string.IsNullOrWhiteSpace(columnExpression)) throw new ArgumentException("\u0627\u0644\u062A\u0639\u0628\u064A\u0631 \u0641\u0627\u0631\u063A", nameof(columnExpression));
            return "CASE " + columnExpression +
                   " WHEN " + Stock + " THEN '\u0639\u0627\u062F\u064A' " +
                   "WHEN " + Service + " THEN '\u062E\u062F\u0645\u0629' " +
                   "WHEN " + Recipe + " THEN '\u0648\u0635\u0641\u0629 \u062A\u0635\u0646\u064A\u0639' " +
                   "WHEN " + RawMaterial + " THEN '\u062E\u0627\u0645\u0629 \u0623\u0648\u0644\u064A\u0629' " +
                   "WHEN " + ExpiryStock + " THEN '\u0635\u0644\u0627\u062D\u064A\u0629' " +
                   "WHEN " + WeightedStock + " THEN '\u0645\u0648\u0632\u0648\u0646' " +
                   "ELSE '\u063A\u064A\u0631_\u0645\u0639\u0631\u0648\u0641' END";
        }

        /// <summary>
        /// For "i.ItemType" this returns "(i.ItemType IN (0, 3, 4, 5))"; the outer parentheses keep
        /// it intact when it is joined with other conditions by AND or OR.
        /// </summary>
        public static string BuildSqlStockTrackedFilter(string columnExpression)
        {
            if (string.IsNullOrWhiteSpace(columnExpression)) throw new ArgumentException("\u0627\u0644\u062A\u0639\u0628\u064A\u0631 \u0641\u0627\u0631\u063A", nameof(columnExpression));
            return "(" + columnExpression + " IN (" +
                   Stock + ", " + RawMaterial + ", " + ExpiryStock + ", " + WeightedStock +
                   "))";
        }
    }
}
