/*
 * Supplies one of two fixed color sets for the transfers views, chosen by a single flag. Callers
 * read the struct's public fields instead of hard-coding colors. Both sets use the same accent and
 * status colors (Accent, Success, Danger, Purple, Cyan, Orange). They differ only in surfaces,
 * border, text, muted text and hover.
 */
using System.Drawing;

namespace App.Transfers.Views
{
    /// <summary>
    /// As a struct, every PaletteFor call returns its own value, so assigning a field on one copy
    /// leaves other copies and later calls unchanged.
    /// </summary>
    internal struct ThemePalette
    {
        public Color Background;
        public Color Card;
        public Color CardSoft;
        public Color Border;
        public Color Text;
        public Color Muted;
        public Color Accent;
        public Color Hover;
        public Color Success;
        public Color Danger;
        public Color Purple;
        public Color Cyan;
        public Color Orange;

        /// <summary>
        /// True returns the dark set; false falls through to the light set, so there are exactly
        /// two outcomes.
        /// </summary>
        public static ThemePalette PaletteFor(bool isDark)
        {
            if (isDark)
            {
                return new ThemePalette()
                {
                    Background = Color.FromArgb(7, 24, 39),
                    Card = Color.FromArgb(11, 34, 56),
                    CardSoft = Color.FromArgb(13, 42, 70),
                    Border = Color.FromArgb(30, 58, 95),
                    Text = Color.FromArgb(248, 250, 252),
                    Muted = Color.FromArgb(203, 213, 225),
                    Accent = Color.FromArgb(92, 107, 250),
                    Hover = Color.FromArgb(18, 53, 86),
                    Success = Color.FromArgb(34, 197, 94),
                    Danger = Color.FromArgb(239, 68, 68),
                    Purple = Color.FromArgb(139, 92, 246),
                    Cyan = Color.FromArgb(6, 182, 212),
                    Orange = Color.FromArgb(249, 115, 22)
                };
            }

            // The three-argument FromArgb calls produce fully opaque colors, matching Color.White
            // used for Card here.
            return new ThemePalette()
            {
                Background = Color.FromArgb(246, 247, 251),
                Card = Color.White,
                CardSoft = Color.FromArgb(248, 250, 255),
                Border = Color.FromArgb(230, 233, 241),
                Text = Color.FromArgb(30, 42, 68),
                Muted = Color.FromArgb(100, 116, 139),
                Accent = Color.FromArgb(92, 107, 250),
                Hover = Color.FromArgb(242, 245, 255),
                Success = Color.FromArgb(34, 197, 94),
                Danger = Color.FromArgb(239, 68, 68),
                Purple = Color.FromArgb(139, 92, 246),
                Cyan = Color.FromArgb(6, 182, 212),
                Orange = Color.FromArgb(249, 115, 22)
            };
        }
    }
}
