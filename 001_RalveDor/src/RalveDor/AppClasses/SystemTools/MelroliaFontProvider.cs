/*
 * Picks the font family name once and keeps it in a static field. ResolvedFamily calls Initialize
 * on every read, and Initialize returns at once after its first run.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;

namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>
    /// The program's font family: Cairo when it is installed, else the system's default UI family.
    /// Resolved once, on the first call.
    /// </summary>
    public static class MelroliaFontProvider
    {
        private const string PreferredFamily = "Cairo";
        private static string _resolvedFamily;

        public static string ResolvedFamily
        {
            get
            {
                Initialize();
                return _resolvedFamily;
            }
        }

        public static void Initialize()
        {
            // There is no lock, so two threads on the first call may both list the fonts, and the
            // later write wins.
            if (_resolvedFamily != null) return;
            try
            {
                using (var installed = new InstalledFontCollection())
                {
                    // The match ignores case, so an installed family listed as "CAIRO" still
                    // yields "Cairo" exactly as written here.
                    _resolvedFamily = installed.Families.Any(f => string.Equals(f.Name, PreferredFamily, StringComparison.OrdinalIgnoreCase))
                        ? PreferredFamily
                        : SystemFonts.DefaultFont.FontFamily.Name;
                }
            }
            catch (Exception)
            {
                _resolvedFamily = SystemFonts.DefaultFont.FontFamily.Name;
            }
        }
    }
}
