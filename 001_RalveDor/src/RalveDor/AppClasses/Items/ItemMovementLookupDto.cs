/*
 * Defines the data passed between the item movement service and its screen: item rows, store and
 * category options, the bundle of lookups, and the load request.
 */
using System;
using System.Collections.Generic;
using ProjectReports;

namespace RalveDor.AppClasses.Items
{
    public sealed class ItemMovementLookupDto
    {
        public int Id { get; set; }
        public int ItemId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Barcode { get; set; }
        public string UnitName { get; set; }
        public string Display
        {
            // Joins code, name and unit with " - " and skips blank parts, so code "A1", an empty
            // name and unit "Box" give "A1 - Box".
            get { return string.Join(" - ", new[] { Code, Name, UnitName }.WhereNotBlank()); }
        }

    }

    public sealed class ItemMovementLookupOption
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Returns an empty string for a null Name, so list controls that call ToString show a
        /// blank entry.
        /// </summary>
        public override string ToString() { return Name ?? string.Empty; }
    }

    public sealed class ItemMovementLookupsDto
    {
        public IReadOnlyList<ItemMovementLookupDto> Items { get; set; }
        public IReadOnlyList<ItemMovementLookupOption> Stores { get; set; }
        public IReadOnlyList<ItemMovementLookupOption> Categories { get; set; }
    }

    public sealed class ItemMovementRequest
    {
        public int ItemUnitId { get; set; }
        public int ItemId { get; set; }
        /// <summary>
        /// LoadAsync sends a StoreId or CategoryId of zero or less to the reports as null, which
        /// matches the Id 0 "all" option.
        /// </summary>
        public int StoreId { get; set; }
        public int CategoryId { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public int ExpiryAlertDays { get; set; } = 30;
    }
}
