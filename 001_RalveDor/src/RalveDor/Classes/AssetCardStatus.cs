/*
 * Maps loosely typed status text to one of four canonical spellings and to a display caption.
 * Normalize is the single gate that Caption and FixedAssetCard's status flags go through.
 */
using System;

namespace RalveDor.Classes
{
    public static class AssetCardStatus
    {
        public const string Active = "Active";
        public const string Idle = "Idle";
        public const string HeldForSale = "HeldForSale";
        public const string Disposed = "Disposed";

        public static string Normalize(string status)
        {
            // Blank input counts as Active. Unrecognised text comes back trimmed but otherwise
            // unchanged: " idle " gives "Idle", while "Lost" stays "Lost".
            if (string.IsNullOrWhiteSpace(status)) return Active;
            string s = status.Trim();
            string[] all = { Active, Idle, HeldForSale, Disposed };
            foreach (string v in all)
                if (string.Equals(s, v, StringComparison.OrdinalIgnoreCase)) return v;
            return s;
        }

        public static string Caption(string status)
        {
            string s = Normalize(status);
            if (s == Idle) return "معطّل / خارج الخدمة";
            if (s == HeldForSale) return "محتفظ به للبيع (IFRS 5)";
            if (s == Disposed) return "مُستبعد";
            // Active and every unrecognised status share this caption.
            return "نشط";
        }
    }
}
