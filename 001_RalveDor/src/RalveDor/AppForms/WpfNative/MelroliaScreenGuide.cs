global using DaqiqScreenGuide = RalveDor.AppForms.WpfNative.MelroliaScreenGuide;
global using DaqiqScreenGuideSection = RalveDor.AppForms.WpfNative.MelroliaScreenGuideSection;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// A block of guidance in a screen guide: a title, a tone and its lines.
    /// Blank lines are dropped and the rest are trimmed.
    /// </summary>
    public sealed class MelroliaScreenGuideSection
    {
        /// <summary>Section title.</summary>
        public string Title { get; set; }

        public MelroliaGuideSectionTone Tone { get; set; }

        /// <summary>The section's lines, one string per line.</summary>
        public IReadOnlyList<string> Bullets { get; set; }

        /// <summary>
        /// Only this constructor filters and trims; values assigned later through Bullets or Title
        /// are kept as given.
        /// </summary>
        public MelroliaScreenGuideSection(string title, MelroliaGuideSectionTone tone, params string[] bullets)
        {
            // A null title is stored as empty, so Title is never null right after construction.
            Title = title ?? string.Empty;
            Tone = tone;
            // Null bullets give an empty list; for example { " a ", "", null } becomes { "a" }.
            Bullets = (bullets ?? Array.Empty<string>()).Where(b => !string.IsNullOrWhiteSpace(b)).Select(b => b.Trim()).ToArray();
        }
    }

    /// <summary>
    /// What a screen's help guide should say.
    /// </summary>
    public sealed class MelroliaScreenGuide
    {
        /// <summary>Identifier of the screen.</summary>
        public string Key { get; set; }

        /// <summary>
        /// Icon and CategoryBadge defaults come from localized strings, read again for each new
        /// instance.
        /// </summary>
        public string Icon { get; set; } = Localization2.UiStrings.aqT();

        /// <summary>Short badge text shown with <see cref="MenuPath"/>.</summary>
        public string CategoryBadge { get; set; } = Localization2.UiStrings.IPX();

        /// <summary>Screen name.</summary>
        public string Title { get; set; } = string.Empty;

        /// <summary>One-line description of what the screen is for.</summary>
        public string Subtitle { get; set; } = string.Empty;

        /// <summary>How to reach the screen.</summary>
        public string MenuPath { get; set; } = string.Empty;

        /// <summary>
        /// The blocks of guidance.
        /// </summary>
        public List<MelroliaScreenGuideSection> Sections { get; set; } = new List<MelroliaScreenGuideSection>();
    }
}
