/*
 * Carries lookup choices for report filters and reads them back out of a ReportQuery.
 * ReportLookupItem is one entry, and ReportLookupResult wraps either a loaded list or a failure
 * message. ReportFilterKeys names the query keys as id/name pairs, and the ReportQueryLookups
 * extensions turn those keys into a positive id or a name, with 0 and an empty string meaning no
 * choice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using RalveDor.Models;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>
    /// An Id of 0 or below marks the all entry. ToString returns Name, which is the text a ComboBox
    /// shows when no item template applies.
    /// </summary>
    public sealed class ReportLookupItem
    {
        public ReportLookupItem(int id, string name, string detail)
        {
            Id = id;
            // Name and Detail are trimmed and never null, so a trigger comparing Detail with an
            // empty string also catches a missing detail.
            Name = (name ?? string.Empty).Trim();
            Detail = (detail ?? string.Empty).Trim();
        }

        public int Id { get; }
        public string Name { get; }
        public string Detail { get; }
        public bool IsAll { get { return Id <= 0; } }
        public override string ToString() { return Name; }
    }

    public sealed class ReportLookupResult
    {
        /// <summary>
        /// A shared instance with no items, no error and an empty reason; IsFailed is false for it.
        /// </summary>
        private static readonly ReportLookupResult _empty =
            new ReportLookupResult(new List<ReportLookupItem>(), null, null);

        private ReportLookupResult(IReadOnlyList<ReportLookupItem> items, string error, string reason)
        {
            // Null items become an empty list, so Items is never null.
            Items = items ?? new List<ReportLookupItem>();
            Error = error;
            Reason = reason ?? string.Empty;
        }

        public static ReportLookupResult Empty { get { return _empty; } }

        public static ReportLookupResult Loaded(IReadOnlyList<ReportLookupItem> items)
        {
            return new ReportLookupResult(items, null, null);
        }

        public static ReportLookupResult Failed(string message, string reason)
        {
            // A blank message is replaced by a default text, which keeps Error non-empty so
            // IsFailed is true for every Failed result.
            return new ReportLookupResult(
                new List<ReportLookupItem>(),
                string.IsNullOrWhiteSpace(message) ? "تعذر تحميل القائمة." : message.Trim(),
                reason);
        }

        public IReadOnlyList<ReportLookupItem> Items { get; }
        public string Error { get; }
        public string Reason { get; }
        public bool IsFailed { get { return !string.IsNullOrEmpty(Error); } }
    }

    /// <summary>
    /// Each filter is stored under an id key and a paired .name key holding its display text.
    /// </summary>
    public static class ReportFilterKeys
    {
        public const string Store = "store";
        public const string StoreName = "store.name";
        public const string ItemCategory = "itemcat";
        public const string ItemCategoryName = "itemcat.name";
        public const string User = "user";
        public const string UserName = "user.name";
        public const string Item = "item";
        public const string ItemName = "item.name";
        public const string CashBox = "cashbox";
        public const string CashBoxName = "cashbox.name";

        /// <summary>
        /// Trims the key and compares it case-insensitively against all ten keys; null or blank
        /// returns false. For example, " Store.Name " counts as reserved.
        /// </summary>
        public static bool IsReserved(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }
            var value = key.Trim();
            return string.Equals(value, RalveDor.AppForms.WpfNative.Reports.ReportFilterKeys.Store, StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, RalveDor.AppForms.WpfNative.Reports.ReportFilterKeys.StoreName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, RalveDor.AppForms.WpfNative.Reports.ReportFilterKeys.ItemCategory, StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, RalveDor.AppForms.WpfNative.Reports.ReportFilterKeys.ItemCategoryName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, RalveDor.AppForms.WpfNative.Reports.ReportFilterKeys.User, StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, RalveDor.AppForms.WpfNative.Reports.ReportFilterKeys.UserName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, RalveDor.AppForms.WpfNative.Reports.ReportFilterKeys.Item, StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, RalveDor.AppForms.WpfNative.Reports.ReportFilterKeys.ItemName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, RalveDor.AppForms.WpfNative.Reports.ReportFilterKeys.CashBox, StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, RalveDor.AppForms.WpfNative.Reports.ReportFilterKeys.CashBoxName, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class ReportQueryLookups
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static int StoreId(this ReportQuery query)
        {
            return query.LookupId(RalveDor.AppForms.WpfNative.Reports.ReportFilterKeys.Store);
        }

        public static string StoreName(this ReportQuery query)
        {
            return query.LookupName(RalveDor.AppForms.WpfNative.Reports.ReportFilterKeys.StoreName);
        }

        public static int ItemCategoryId(this ReportQuery query)
        {
            return query.LookupId(RalveDor.AppForms.WpfNative.Reports.ReportFilterKeys.ItemCategory);
        }

        public static string ItemCategoryName(this ReportQuery query)
        {
            return query.LookupName(RalveDor.AppForms.WpfNative.Reports.ReportFilterKeys.ItemCategoryName);
        }

        public static int UserId(this ReportQuery query)
        {
            return query.LookupId(RalveDor.AppForms.WpfNative.Reports.ReportFilterKeys.User);
        }

        public static string UserName(this ReportQuery query)
        {
            return query.LookupName(RalveDor.AppForms.WpfNative.Reports.ReportFilterKeys.UserName);
        }

        /// <summary>
        /// Reads the Item key.
        /// </summary>
        public static int ItemUnitId(this ReportQuery query)
        {
            return query.LookupId(RalveDor.AppForms.WpfNative.Reports.ReportFilterKeys.Item);
        }

        public static string ItemName(this ReportQuery query)
        {
            return query.LookupName(RalveDor.AppForms.WpfNative.Reports.ReportFilterKeys.ItemName);
        }

        public static int CashBoxAccountId(this ReportQuery query)
        {
            return query.LookupId(RalveDor.AppForms.WpfNative.Reports.ReportFilterKeys.CashBox);
        }

        public static string CashBoxName(this ReportQuery query)
        {
            return query.LookupName(RalveDor.AppForms.WpfNative.Reports.ReportFilterKeys.CashBoxName);
        }

        /// <summary>
        /// A missing value, a value that is not an invariant-culture integer, zero, a negative
        /// number or one beyond int range all yield 0, the value ReportLookupItem treats as all.
        /// NumberStyles.Integer allows surrounding spaces and a sign, so " 12" gives 12 and "-3"
        /// gives 0.
        /// </summary>
        public static int LookupId(this ReportQuery query, string key)
        {
            if (query == null || string.IsNullOrWhiteSpace(key))
            {
                return 0;
            }
            int value;
            return int.TryParse(query.Choice(key, null), NumberStyles.Integer, Inv, out value) && value > 0 ? value : 0;
        }

        public static string LookupName(this ReportQuery query, string key)
        {
            if (query == null || string.IsNullOrWhiteSpace(key))
            {
                return string.Empty;
            }
            // A choice can still come back null, and it is mapped to an empty string.
            return query.Choice(key, string.Empty) ?? string.Empty;
        }
    }
}
