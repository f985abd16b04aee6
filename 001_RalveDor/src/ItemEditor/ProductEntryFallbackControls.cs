/*
 * Holds plain data types, two fixed colour palettes and boolean preference helpers. CatalogItem
 * and CategoryOption are bare property bags. ThemePalette2 builds a System.Drawing palette and
 * takes its primary and danger button colours from FormKit's WPF brushes. SettingsStore answers
 * each preference from UserDocumentPrintPreferenceStore first and reads key-value lines from a
 * file under the common application data folder only when that store holds no non-blank value.
 * ItemQuantityEventArgs carries a DataRow and a quantity through an event.
 */
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor;
using Localization2;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ItemEditor {
    /// <summary>
    /// A settable property bag for one catalogue entry; nothing here validates or links its fields,
    /// so the pairing of IDs, names and SourceRow depends entirely on whoever fills it.
    /// </summary>
    internal sealed class CatalogItem {
        public int ItemID { get; set; }
        public int ItemUnitID { get; set; }
        public int CompositionID { get; set; }
        public int CompositionType { get; set; }
        public int PickerSelectionMode { get; set; }
        public int ItemType { get; set; }
        public bool HasBundle { get; set; }
        public bool HasRecipe { get; set; }
        public int CategoryID { get; set; }
        public string CategoryName { get; set; }
        public string ItemName { get; set; }
        public string Barcode { get; set; }
        public string UnitName { get; set; }
        public decimal Price { get; set; }
        public string CurrencyDisplay { get; set; }
        public decimal AvailableQty { get; set; }
        public int StoreID { get; set; }
        public string CatalogKey { get; set; }
        public System.Data.DataRow SourceRow { get; set; }
    }

    /// <summary>
    /// Key, caption and sort position for one category choice, with no checks on any of them.
    /// </summary>
    internal sealed class CategoryOption {
        public string Key { get; set; }
        public string Caption { get; set; }
        public int Sort { get; set; }
    }

    /// <summary>
    /// Every colour has a private setter, so a palette can only be filled through the object
    /// initialisers in CreateTheme and cannot change afterwards.
    /// </summary>
    internal sealed class ThemePalette2 {
        public System.Drawing.Color RootBack { get; private set; }
        public System.Drawing.Color HeaderBack { get; private set; }
        public System.Drawing.Color PanelBack { get; private set; }
        public System.Drawing.Color CardBack { get; private set; }
        public System.Drawing.Color CardBorder { get; private set; }
        public System.Drawing.Color Text { get; private set; }
        public System.Drawing.Color MutedText { get; private set; }
        public System.Drawing.Color Accent { get; private set; }
        public System.Drawing.Color ButtonBack { get; private set; }
        public System.Drawing.Color InputBack { get; private set; }
        public System.Drawing.Color Danger { get; private set; }
        public System.Drawing.Color BadgeBack { get; private set; }
        public System.Drawing.Color BadgeText { get; private set; }
        public System.Drawing.Color ButtonPrimary { get; private set; }
        public System.Drawing.Color ButtonDanger { get; private set; }

        /// <summary>
        /// Copies the four channel bytes unchanged, so a WPF colour of A=255, R=245, G=158, B=22
        /// becomes Color.FromArgb(255, 245, 158, 22); the brush's own Opacity is not carried over.
        /// </summary>
        private static System.Drawing.Color ToDrawingColor(System.Windows.Media.SolidColorBrush brush) {
            System.Windows.Media.Color color = brush.Color;
            return System.Drawing.Color.FromArgb((int)color.A, (int)color.R, (int)color.G, (int)color.B);
        }

        /// <summary>
        /// Accent and BadgeText are the same in both palettes, and both take ButtonPrimary and
        /// ButtonDanger from FormKit. The casts throw InvalidCastException if FormKit returns a
        /// brush that is not a SolidColorBrush.
        /// </summary>
        public static ThemePalette2 CreateTheme(bool dark) {
            if (dark) {
                return new ThemePalette2() {
                    RootBack = System.Drawing.Color.FromArgb(18, 22, 25),
                    HeaderBack = System.Drawing.Color.FromArgb(24, 28, 31),
                    PanelBack = System.Drawing.Color.FromArgb(25, 30, 33),
                    CardBack = System.Drawing.Color.FromArgb(31, 36, 40),
                    CardBorder = System.Drawing.Color.FromArgb(55, 62, 68),
                    Text = System.Drawing.Color.FromArgb(235, 239, 244),
                    MutedText = System.Drawing.Color.FromArgb(155, 164, 174),
                    Accent = System.Drawing.Color.FromArgb(245, 158, 22),
                    ButtonBack = System.Drawing.Color.FromArgb(44, 50, 55),
                    InputBack = System.Drawing.Color.FromArgb(35, 40, 44),
                    Danger = System.Drawing.Color.FromArgb(210, 73, 73),
                    BadgeBack = System.Drawing.Color.FromArgb(84, 191, 42),
                    BadgeText = System.Drawing.Color.White,
                    ButtonPrimary = ToDrawingColor((System.Windows.Media.SolidColorBrush)FormKit.PrimaryBrush()),
                    ButtonDanger = ToDrawingColor((System.Windows.Media.SolidColorBrush)FormKit.DangerBrush())
                };
            }

            // Light palette, returned whenever dark is false.
            return new ThemePalette2() {
                RootBack = System.Drawing.Color.FromArgb(244, 247, 250),
                HeaderBack = System.Drawing.Color.White,
                PanelBack = System.Drawing.Color.White,
                CardBack = System.Drawing.Color.White,
                CardBorder = System.Drawing.Color.FromArgb(218, 226, 235),
                Text = System.Drawing.Color.FromArgb(34, 40, 47),
                MutedText = System.Drawing.Color.FromArgb(104, 116, 128),
                Accent = System.Drawing.Color.FromArgb(245, 158, 22),
                ButtonBack = System.Drawing.Color.FromArgb(234, 239, 245),
                InputBack = System.Drawing.Color.FromArgb(238, 242, 246),
                Danger = System.Drawing.Color.FromArgb(211, 72, 72),
                BadgeBack = System.Drawing.Color.FromArgb(61, 166, 49),
                BadgeText = System.Drawing.Color.White,
                ButtonPrimary = ToDrawingColor((System.Windows.Media.SolidColorBrush)FormKit.PrimaryBrush()),
                ButtonDanger = ToDrawingColor((System.Windows.Media.SolidColorBrush)FormKit.DangerBrush())
            };
        }
    }

    /// <summary>
    /// Each setter writes only to UserDocumentPrintPreferenceStore, and each getter falls back to
    /// the settings file when that store has nothing non-blank. As a result, a value in the file
    /// can be read but is never replaced by these setters.
    /// </summary>
    internal static class SettingsStore {
        private const string UserPrefThemeKey = "pos.ui.theme";
        private const string UserPrefPrintAfterSaveKey = "pos.ui.print_after_save";
        private const string UserPrefQuickCashKey = "pos.ui.quick_cash_denominations";

        /// <summary>
        /// Each read of this property rebuilds the path and creates the folder if it is missing, so
        /// even a lookup can touch the disk. Directory errors propagate to the caller; the getters
        /// below reach this property inside their try blocks.
        /// </summary>
        private static string SettingsFile {
            get {
                string folder = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), Localization2.UiStrings.PW(), Localization2.UiStrings.Pw());
                if (!System.IO.Directory.Exists(folder)) {
                    System.IO.Directory.CreateDirectory(folder);
                }
                return System.IO.Path.Combine(folder, Localization2.UiStrings.HPk());
            }
        }

        /// <summary>
        /// A non-blank stored value takes precedence. The result is true only when that value,
        /// trimmed, equals UiStrings.HPl() ignoring case.
        /// </summary>
        public static bool IsPrintAfterSaveEnabled() {
            string stored = UserDocumentPrintPreferenceStore.Get(Localization2.UiStrings.HPL(), null);
            if (!string.IsNullOrWhiteSpace(stored)) {
                return string.Equals(stored.Trim(), Localization2.UiStrings.HPl(), System.StringComparison.OrdinalIgnoreCase);
            }
            try {
                // With nothing stored and no file, print-after-save defaults to off.
                if (!System.IO.File.Exists(SettingsFile)) {
                    return false;
                }
                // Only the first line starting with HPM() counts, and the text after its first '='
                // is compared. A line with no '=' makes IndexOf return -1, so the whole line is
                // compared.
                foreach (string line in System.IO.File.ReadAllLines(SettingsFile)) {
                    if (line.Trim().StartsWith(Localization2.UiStrings.HPM(), System.StringComparison.OrdinalIgnoreCase)) {
                        return string.Equals(line.Substring(line.IndexOf('=') + 1).Trim(), Localization2.UiStrings.HPl(), System.StringComparison.OrdinalIgnoreCase);
                    }
                }
            } catch (System.IO.IOException) {
            } catch (System.UnauthorizedAccessException) {
            } catch (System.Security.SecurityException) {
            } catch (System.NotSupportedException) {
            }
            // Also reached after a caught IO, access, security or path-format failure, so all of
            // these read as off instead of propagating.
            return false;
        }

        public static void SetPrintAfterSaveEnabled(bool enabled) {
            // Writes HPl() or HPm(); the getter treats any value other than HPl() as off.
            UserDocumentPrintPreferenceStore.Set(Localization2.UiStrings.HPL(), enabled ? Localization2.UiStrings.HPl() : Localization2.UiStrings.HPm());
        }

        /// <summary>
        /// Unlike print-after-save, this flag defaults to on. Any non-blank value other than RP()
        /// or HPn() counts as enabled, and with nothing stored and nothing in the file the result
        /// is true.
        /// </summary>
        public static bool IsPrimaryFlagEnabled() {
            string stored = UserDocumentPrintPreferenceStore.Get(Localization2.UiStrings.HPN(), null);
            if (!string.IsNullOrWhiteSpace(stored)) {
                return !string.Equals(stored.Trim(), Localization2.UiStrings.RP(), System.StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(stored.Trim(), Localization2.UiStrings.HPn(), System.StringComparison.OrdinalIgnoreCase);
            }
            // The file key HPO() differs from the store key HPN(), so the two sources are looked
            // up under separate names.
            string fileValue = ReadSetting(Localization2.UiStrings.HPO());
            if (string.IsNullOrWhiteSpace(fileValue)) {
                return true;
            }
            return !string.Equals(fileValue.Trim(), Localization2.UiStrings.RP(), System.StringComparison.OrdinalIgnoreCase)
                && !string.Equals(fileValue.Trim(), Localization2.UiStrings.HPn(), System.StringComparison.OrdinalIgnoreCase);
        }

        public static void SetPrimaryFlagEnabled(bool enabled) {
            // Writes Ro() for on and RP() for off; RP() is one of the two values the getter reads
            // as off.
            UserDocumentPrintPreferenceStore.Set(Localization2.UiStrings.HPN(), enabled ? Localization2.UiStrings.Ro() : Localization2.UiStrings.RP());
        }

        /// <summary>
        /// Follows the same rules as IsPrimaryFlagEnabled, using HPo() as the store key and HPP()
        /// as the file key.
        /// </summary>
        public static bool IsSecondaryFlagEnabled() {
            string stored = UserDocumentPrintPreferenceStore.Get(Localization2.UiStrings.HPo(), null);
            if (!string.IsNullOrWhiteSpace(stored)) {
                return !string.Equals(stored.Trim(), Localization2.UiStrings.RP(), System.StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(stored.Trim(), Localization2.UiStrings.HPn(), System.StringComparison.OrdinalIgnoreCase);
            }
            string fileValue = ReadSetting(Localization2.UiStrings.HPP());
            if (string.IsNullOrWhiteSpace(fileValue)) {
                return true;
            }
            return !string.Equals(fileValue.Trim(), Localization2.UiStrings.RP(), System.StringComparison.OrdinalIgnoreCase)
                && !string.Equals(fileValue.Trim(), Localization2.UiStrings.HPn(), System.StringComparison.OrdinalIgnoreCase);
        }

        public static void SetSecondaryFlagEnabled(bool enabled) {
            UserDocumentPrintPreferenceStore.Set(Localization2.UiStrings.HPo(), enabled ? Localization2.UiStrings.Ro() : Localization2.UiStrings.RP());
        }

        /// <summary>
        /// Returns the trimmed text after the first '=' on the first trimmed line that starts with
        /// key followed by bPE(), compared ignoring case. Returns null when the file is absent,
        /// when no line matches, or when a caught exception occurs.
        /// </summary>
        private static string ReadSetting(string key) {
            try {
                if (!System.IO.File.Exists(SettingsFile)) {
                    return null;
                }
                foreach (string rawLine in System.IO.File.ReadAllLines(SettingsFile)) {
                    string line = rawLine.Trim();
                    if (line.StartsWith(key + Localization2.UiStrings.bPE(), System.StringComparison.OrdinalIgnoreCase)) {
                        return line.Substring(line.IndexOf('=') + 1).Trim();
                    }
                }
            } catch (System.IO.IOException) {
            } catch (System.UnauthorizedAccessException) {
            } catch (System.Security.SecurityException) {
            } catch (System.NotSupportedException) {
            }
            return null;
        }

        /// <summary>
        /// Rewrites the whole file. It loads every line, replaces only the first line whose trimmed
        /// text starts with key plus bPE(), and appends a new line if none does.
        /// </summary>
        private static void WriteSetting(string key, string value) {
            try {
                System.Collections.Generic.List<string> lines = System.IO.File.Exists(SettingsFile)
                    ? new System.Collections.Generic.List<string>(System.IO.File.ReadAllLines(SettingsFile))
                    : new System.Collections.Generic.List<string>();
                bool found = false;
                for (int index = 0; index < lines.Count; index++) {
                    if (lines[index].Trim().StartsWith(key + Localization2.UiStrings.bPE(), System.StringComparison.OrdinalIgnoreCase)) {
                        // The replacement drops any leading whitespace the old line had, and any
                        // later lines for the same key are left unchanged.
                        lines[index] = key + Localization2.UiStrings.bPE() + value;
                        found = true;
                        break;
                    }
                }
                if (!found) {
                    lines.Add(key + Localization2.UiStrings.bPE() + value);
                }
                // Caught failures are swallowed, so the caller gets no sign when the value was not
                // saved.
                System.IO.File.WriteAllLines(SettingsFile, lines);
            } catch (System.IO.IOException) {
            } catch (System.UnauthorizedAccessException) {
            } catch (System.Security.SecurityException) {
            } catch (System.NotSupportedException) {
            }
        }
    }

    /// <summary>
    /// Immutable after construction; the constructor accepts any row, including null, and any
    /// quantity without checks.
    /// </summary>
    internal sealed class ItemQuantityEventArgs : System.EventArgs {
        public ItemQuantityEventArgs(System.Data.DataRow row, decimal quantity) {
            Row = row;
            Quantity = quantity;
        }

        public System.Data.DataRow Row { get; private set; }
        public decimal Quantity { get; private set; }
    }
}
