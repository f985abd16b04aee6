/*
 * Decides light or dark from the active DevExpress skin and paints invoice forms and their
 * controls from two fixed palettes. DetectDarkMode yields the bool that the other Apply methods
 * take; the two recursive methods walk every control beneath the root they are given. Most Apply
 * methods return early for a null or disposed control.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;

namespace RalveDor.Classes
{
    /// <summary>
    /// Light and dark colours for the invoice screens and their popups, applied to forms, panels,
    /// labels, editors, buttons and grids.
    /// </summary>
    public static class MelroliaInvoiceThemeService
    {
        /// <summary>
        /// These are the dark and light palettes. Light form, editor and row backgrounds use
        /// Color.White rather than a field here.
        /// </summary>
        private static readonly Color DarkPanel = Color.FromArgb(37, 37, 38);
        private static readonly Color DarkForm = Color.FromArgb(30, 30, 30);
        private static readonly Color DarkEditor = Color.FromArgb(51, 51, 55);
        private static readonly Color DarkText = Color.FromArgb(241, 241, 241);
        private static readonly Color DarkMuted = Color.FromArgb(160, 160, 160);
        private static readonly Color LightPanel = Color.FromArgb(248, 250, 252);
        private static readonly Color LightText = Color.FromArgb(15, 23, 42);
        private static readonly Color LightMuted = Color.FromArgb(100, 116, 139);
        private static readonly Color Accent = Color.FromArgb(37, 99, 235);
        private static readonly Color AccentDark = Color.FromArgb(96, 165, 250);

        /// <summary>
        /// The active skin decides: a name containing "Dark", "Black" or "Night" is dark. With no
        /// skin name the fallback is returned.
        /// </summary>
        public static bool DetectDarkMode(Control owner, bool fallback)
        {
            // The null-conditional read gives null when there is no default look and feel, which
            // leads to the fallback. Matching is case-insensitive and anywhere in the name, so a
            // skin called Midnight Blue counts as dark through "night".
            string skin = UserLookAndFeel.Default?.ActiveSkinName;
            if (string.IsNullOrWhiteSpace(skin)) return fallback;
            return skin.IndexOf("Dark", StringComparison.OrdinalIgnoreCase) >= 0
                || skin.IndexOf("Black", StringComparison.OrdinalIgnoreCase) >= 0
                || skin.IndexOf("Night", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static Color PanelColor(bool dark) => dark ? DarkPanel : LightPanel;

        public static Color TextColor(bool dark) => dark ? DarkText : LightText;

        public static void ApplyFormTheme(Form form, bool dark)
        {
            if (form == null || form.IsDisposed) return;
            form.BackColor = dark ? DarkForm : Color.White;
            form.ForeColor = TextColor(dark);
        }

        /// <summary>Panels and group boxes under the control take the panel colours.</summary>
        public static void ApplyRecursiveTheme(Control root, bool dark)
        {
            if (root == null || root.IsDisposed) return;
            foreach (Control child in root.Controls)
            {
                // Only the root's descendants are painted, not the root itself. Recursion goes
                // into every child, not just panels, so panels nested inside other controls are
                // reached too.
                if (child is Panel || child is GroupBox || child is TableLayoutPanel) ApplyPanelTheme(child, dark);
                ApplyRecursiveTheme(child, dark);
            }
        }

        public static void ApplyPanelTheme(Control panel, bool dark)
        {
            if (panel == null || panel.IsDisposed) return;
            panel.BackColor = PanelColor(dark);
            panel.ForeColor = TextColor(dark);
        }

        public static void ApplyLabelTheme(Control label, bool dark, DaqiqThemeLabelTone tone)
        {
            if (label == null || label.IsDisposed) return;
            Color color;
            switch (tone)
            {
                // Accent and Value share the accent colour. Title and any other tone use the plain
                // text colour; Title differs only by the bold font set below.
                case DaqiqThemeLabelTone.Muted: color = dark ? DarkMuted : LightMuted; break;
                case DaqiqThemeLabelTone.Accent:
                case DaqiqThemeLabelTone.Value: color = dark ? AccentDark : Accent; break;
                default: color = TextColor(dark); break;
            }
            label.ForeColor = color;
            // ForeColor is set on every control. For a LabelControl it is also set on its
            // Appearance with UseForeColor on, so the skin's own label colour does not win.
            if (label is LabelControl lc)
            {
                lc.Appearance.ForeColor = color;
                lc.Appearance.Options.UseForeColor = true;
                if (tone == DaqiqThemeLabelTone.Title) lc.Appearance.Font = new Font(lc.Appearance.Font, FontStyle.Bold);
            }
        }

        public static void ApplyEditorTheme(BaseEdit editor, bool dark)
        {
            if (editor == null || editor.IsDisposed) return;
            editor.Properties.Appearance.BackColor = dark ? DarkEditor : Color.White;
            editor.Properties.Appearance.ForeColor = TextColor(dark);
            // The Use flags make the editor apply these appearance colours instead of the skin's.
            editor.Properties.Appearance.Options.UseBackColor = true;
            editor.Properties.Appearance.Options.UseForeColor = true;
        }

        public static void ApplyButtonTheme(SimpleButton button, bool dark, bool primary)
        {
            if (button == null || button.IsDisposed) return;
            // Primary buttons get the accent background with white text in both modes. Other
            // buttons get the editor grey in dark mode or the light panel colour in light mode.
            button.Appearance.BackColor = primary ? (dark ? AccentDark : Accent) : (dark ? DarkEditor : LightPanel);
            button.Appearance.ForeColor = primary ? Color.White : TextColor(dark);
            button.Appearance.Options.UseBackColor = true;
            button.Appearance.Options.UseForeColor = true;
        }

        public static void ApplyGridTheme(GridControl grid, GridView view, bool dark)
        {
            // The grid and the view are checked separately, so the view is still styled when its
            // grid is null or disposed.
            if (grid != null && !grid.IsDisposed) grid.BackColor = PanelColor(dark);
            if (view == null) return;
            view.Appearance.Row.BackColor = dark ? DarkEditor : Color.White;
            view.Appearance.Row.ForeColor = TextColor(dark);
            view.Appearance.HeaderPanel.BackColor = PanelColor(dark);
            view.Appearance.HeaderPanel.ForeColor = TextColor(dark);
        }

        /// <summary>Buttons and text editors anywhere on the form take the light theme.</summary>
        public static void ApplyModernButtonsAndFields(Control root)
        {
            if (root == null || root.IsDisposed) return;
            foreach (Control child in root.Controls)
            {
                // Buttons and editors here always get the light colours, whatever the skin. A
                // button or editor child is still searched for nested controls.
                if (child is SimpleButton button) ApplyButtonTheme(button, false, false);
                else if (child is BaseEdit editor) ApplyEditorTheme(editor, false);
                ApplyModernButtonsAndFields(child);
            }
        }
    }
}
