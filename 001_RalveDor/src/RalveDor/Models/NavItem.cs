/*
 * Models navigation entries and the groups that hold them: each item carries display text, a
 * permission key, a kind, search keywords and visibility flags, while a group owns a list of child
 * items.
 */
using System.Collections.Generic;

namespace RalveDor.Models
{
    public sealed class NavItem
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public string PermissionKey { get; set; }
        public NavItemKind Kind { get; set; }
        public string Keywords { get; set; }
        public bool Hidden { get; set; }
        public bool DeveloperTool { get; set; }
        public bool SearchOnly { get; set; }
        public string ShortTitle { get; set; }
        public string Glyph { get; set; }

        /// <summary>
        /// Falls back to Title when ShortTitle is null, empty or whitespace, so a ShortTitle of "
        /// " shows Title.
        /// </summary>
        public string DisplayShortTitle => string.IsNullOrWhiteSpace(ShortTitle) ? Title : ShortTitle;

        /// <summary>
        /// These normalized text fields start as null and, being internal fields, stay out of the
        /// public surface.
        /// </summary>
        internal string NormalizedTitle;
        internal string NormalizedKeywords;
        internal string NormalizedItemText;
    }

    public sealed class NavGroup
    {
        public string Key { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Starts as an empty list so items can be added to a new group at once, though the setter
        /// can still replace it.
        /// </summary>
        public List<NavItem> Children { get; set; } = new List<NavItem>();
    }
}
