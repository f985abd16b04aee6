/*
 * Holds a restaurant table's setup together with its current session; the session fields matter
 * only while OpenSessionID is positive.
 */
using System;

namespace RalveDor.AppClasses.Restaurant
{
    public sealed class RestaurantTableInfo
    {
        public int TableID { get; set; }
        public string TableName { get; set; } = string.Empty;
        public string Zone { get; set; } = string.Empty;
        public int Seats { get; set; } = 4;
        public bool IsActive { get; set; } = true;
        public int SortOrder { get; set; }
        public string Notes { get; set; } = string.Empty;

        public long OpenSessionID { get; set; }
        /// <summary>
        /// Occupied means an open session ID above zero; zero or negative reads as free.
        /// </summary>
        public bool IsOccupied => OpenSessionID > 0;
        public DateTime? OpenedAt { get; set; }
        public int GuestsCount { get; set; }
        public string SessionNotes { get; set; } = string.Empty;
    }
}
