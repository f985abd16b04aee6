// Stands in for DevExpress.LookAndFeel, DevExpress.Skins and DevExpress.UserSkins (DevExpress WinForms suite; no package registry here serves it).
using System;
using System.Collections.Generic;
using System.Drawing;

namespace DevExpress.LookAndFeel
{

    public class UserLookAndFeel
    {
        public static UserLookAndFeel Default { get; } = new UserLookAndFeel();
        public string SkinName { get; set; } = "Basic";
        public string ActiveSkinName => SkinName;
        public string ActiveSvgPaletteName { get; set; } = "";
        public bool UseDefaultLookAndFeel { get; set; } = true;
        /// <summary>
        /// Only records the name; the DevExpress call also repaints controls and raises a
        /// style-changed event.
        /// </summary>
        public void SetSkinStyle(string skinName) => SkinName = skinName;
    }

    public static class DXSkinColors
    {
        /// <summary>
        /// Fixed colors here; DevExpress reads them from the active skin.
        /// </summary>
        public static class FillColors
        {
            public static Color Primary => Color.FromArgb(0x1F, 0x6F, 0xD0);
            public static Color Question => Color.FromArgb(0x3D, 0x9B, 0xE9);
            public static Color Success => Color.FromArgb(0x2E, 0x9D, 0x4F);
            public static Color Warning => Color.FromArgb(0xE8, 0xA2, 0x02);
            public static Color Danger => Color.FromArgb(0xD6, 0x3B, 0x3B);
        }
    }
}

namespace DevExpress.Skins
{
    public class SkinContainer
    {
        public SkinContainer(string name) { SkinName = name; }
        public string SkinName { get; }
    }

    public class SkinManager
    {
        public static SkinManager Default { get; } = new SkinManager();
        public List<SkinContainer> Skins { get; } = new List<SkinContainer> { new SkinContainer("Basic") };
    }
}

namespace DevExpress.UserSkins { /* imported by the code; none of its types is called */ public static class ImportedNamespace { } }
