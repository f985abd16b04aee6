using System.Drawing;

namespace RalveDor.UI
{
    /// <summary>Shared WinForms colours of the main window's badges; the neutral pair matches the modern shell's hover and muted tones.</summary>
    public static class DaqiqUi
    {
        public static class Colors
        {
            public static readonly Color BadgeNeutralBg = Color.FromArgb(241, 245, 249);
            public static readonly Color BadgeNeutralFg = Color.FromArgb(100, 116, 139);
        }
    }
}
