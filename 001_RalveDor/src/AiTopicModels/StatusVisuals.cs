/*
 * Builds the small WPF pieces that project screens share: tone-coloured badges, amount runs,
 * progress bars, label/value rows and clickable action cards. It also provides text and brush
 * helpers for money, dates and signs. Each tone maps to a triplet of foreground, background and
 * border colours held in the static fields. BrushForTone and CreateBadge both switch over the
 * tone, and the status and alert badges pick a tone and then defer to CreateBadge. Every call
 * creates fresh brushes and elements, and the two navigation helpers send a screen either into the
 * running main shell or through the host policy.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AiTopicModels
{
    internal static class StatusVisuals
    {
        /// <summary>
        /// Colours are grouped by tone: Fg colours the text, Bg fills the badge and Line draws the
        /// badge border. BrushForTone uses only the Fg colours, and MutedLine also paints the empty
        /// progress track.
        /// </summary>
        public static readonly System.Windows.Media.Color SuccessFg = System.Windows.Media.Color.FromRgb(0x15, 0x80, 0x3D);
        public static readonly System.Windows.Media.Color SuccessBg = System.Windows.Media.Color.FromRgb(0xF0, 0xFD, 0xF4);
        public static readonly System.Windows.Media.Color SuccessLine = System.Windows.Media.Color.FromRgb(0xBB, 0xF7, 0xD0);
        public static readonly System.Windows.Media.Color WarningFg = System.Windows.Media.Color.FromRgb(0xB4, 0x53, 0x09);
        public static readonly System.Windows.Media.Color WarningBg = System.Windows.Media.Color.FromRgb(0xFF, 0xFB, 0xEB);
        public static readonly System.Windows.Media.Color WarningLine = System.Windows.Media.Color.FromRgb(0xFD, 0xE6, 0x8A);
        public static readonly System.Windows.Media.Color DangerFg = System.Windows.Media.Color.FromRgb(0xB9, 0x1C, 0x1C);
        public static readonly System.Windows.Media.Color DangerBg = System.Windows.Media.Color.FromRgb(0xFE, 0xF2, 0xF2);
        public static readonly System.Windows.Media.Color DangerLine = System.Windows.Media.Color.FromRgb(0xFE, 0xCA, 0xCA);
        public static readonly System.Windows.Media.Color MutedFg = System.Windows.Media.Color.FromRgb(0x47, 0x55, 0x69);
        public static readonly System.Windows.Media.Color MutedBg = System.Windows.Media.Color.FromRgb(0xF8, 0xFA, 0xFC);
        public static readonly System.Windows.Media.Color MutedLine = System.Windows.Media.Color.FromRgb(0xE2, 0xE8, 0xF0);
        public static readonly System.Windows.Media.Color InfoFg = System.Windows.Media.Color.FromRgb(0x1D, 0x4E, 0xD8);
        public static readonly System.Windows.Media.Color InfoBg = System.Windows.Media.Color.FromRgb(0xEF, 0xF6, 0xFF);
        public static readonly System.Windows.Media.Color InfoLine = System.Windows.Media.Color.FromRgb(0xBF, 0xDB, 0xFE);
        /// <summary>
        /// Returns a new brush in the tone's foreground colour. Any tone without its own case,
        /// including Muted, falls through to the muted foreground.
        /// </summary>
        public static System.Windows.Media.Brush BrushForTone(StatusTone kind)
        {
            switch (kind)
            {
                case StatusTone.Success:
                    return new System.Windows.Media.SolidColorBrush(SuccessFg);
                case StatusTone.Warning:
                    return new System.Windows.Media.SolidColorBrush(WarningFg);
                case StatusTone.Danger:
                    return new System.Windows.Media.SolidColorBrush(DangerFg);
                case StatusTone.Info:
                    return new System.Windows.Media.SolidColorBrush(InfoFg);
                default:
                    return new System.Windows.Media.SolidColorBrush(MutedFg);
            }
        }

        /// <summary>
        /// Wraps the text in a rounded pill whose fill, border and text colours all come from one
        /// tone. The right and bottom margins leave a gap after and below each badge.
        /// </summary>
        public static Border CreateBadge(string text, StatusTone kind, double fontSize = 11.5)
        {
            System.Windows.Media.Color fg, bg, line;
            switch (kind)
            {
                case StatusTone.Success: fg = SuccessFg; bg = SuccessBg; line = SuccessLine; break;
                case StatusTone.Warning: fg = WarningFg; bg = WarningBg; line = WarningLine; break;
                case StatusTone.Danger: fg = DangerFg; bg = DangerBg; line = DangerLine; break;
                case StatusTone.Info: fg = InfoFg; bg = InfoBg; line = InfoLine; break;
                // Muted and any unlisted tone share this branch, so all three colour variables are
                // assigned before use.
                default: fg = MutedFg; bg = MutedBg; line = MutedLine; break;
            }
            return new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(9, 3, 9, 3),
                Margin = new Thickness(0, 0, 6, 4),
                Background = new System.Windows.Media.SolidColorBrush(bg),
                BorderBrush = new System.Windows.Media.SolidColorBrush(line),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = fontSize,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new System.Windows.Media.SolidColorBrush(fg),
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
        }

        public static Border CreateStatusBadge(string status)
        {
            // The raw status is normalised before it is compared, and the comparisons ignore case.
            string code = RalveDor.AppForms.Projects.ProjectProfileService.NormalizeProjectStatus(status);
            // Approved maps to Success and complete maps to Warning. Every other code, including
            // unrecognised ones, maps to Muted.
            StatusTone kind = code.Equals(RalveDor.Classes.AppLogic.ProjectStatusApproved, StringComparison.OrdinalIgnoreCase)
                ? StatusTone.Success
                : code.Equals(RalveDor.Classes.AppLogic.ProjectStatusComplete, StringComparison.OrdinalIgnoreCase)
                    ? StatusTone.Warning
                    : StatusTone.Muted;
            // The badge label is translated from the raw status argument, not from the normalised
            // code that chose the tone.
            return CreateBadge(RalveDor.AppForms.Projects.ProjectProfileService.ProjectStatusToArabic(status), kind);
        }

        public static Border CreateAlertBadge(RalveDor.AppForms.Projects.ProjectAlert alert)
        {
            // Danger alerts get the danger tone and all other alerts the warning tone. The alert
            // detail is attached as a tooltip, so the chip shows only the title.
            var chip = CreateBadge(alert.Title, alert.IsDanger ? StatusTone.Danger : StatusTone.Warning);
            RalveDor.AppForms.WpfNative.FormKit.Tooltip(chip, alert.Detail);
            return chip;
        }

        public static System.Windows.Documents.Run CreateAmountRun(decimal value, double fontSize = 12, FontWeight? weight = null)
        {
            // The run is forced left to right, so the digits and the currency suffix from
            // FormatDecimal keep their order when placed inside right-to-left text.
            var run = new System.Windows.Documents.Run(FormatDecimal(value))
            {
                FlowDirection = System.Windows.FlowDirection.LeftToRight,
                FontSize = fontSize
            };
            // Without a weight, the run inherits the weight of the text that contains it.
            if (weight.HasValue) run.FontWeight = weight.Value;
            return run;
        }

        public static FrameworkElement CreateProgressRow(string label, decimal pct, System.Windows.Media.Color fill)
        {
            // Clamps the bar value to 0..100. For example, pct 35 gives star columns of 35 and 65,
            // so the fill covers 35% of the track, while pct 130 gives 100 and 0.
            decimal p = Math.Max(0m, Math.Min(100m, pct));
            var stack = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            var caption = new TextBlock { FontSize = 12, Foreground = RalveDor.AppForms.WpfNative.FormKit.MutedBrush(), TextAlignment = TextAlignment.Left };
            caption.Inlines.Add(new System.Windows.Documents.Run(label + " "));
            // The caption uses the same number format as amounts, followed by a percent sign
            // instead of the currency suffix.
            caption.Inlines.Add(new System.Windows.Documents.Run(pct.ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture) + "%")
            {
                FlowDirection = System.Windows.FlowDirection.LeftToRight,
                FontSize = 12,
                FontWeight = FontWeights.Bold
            });
            stack.Children.Add(caption);
            // The track is a two-column star grid: the first column's share equals the clamped
            // percentage and the second takes the rest. Both widths therefore scale with whatever
            // width the row receives.
            var track = new Grid { Height = 8, Margin = new Thickness(0, 3, 0, 0) };
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength((double)p, GridUnitType.Star) });
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength((double)(100m - p), GridUnitType.Star) });
            var background = new Border { Background = new System.Windows.Media.SolidColorBrush(MutedLine), CornerRadius = new CornerRadius(4) };
            // The background spans both columns, so the full track is drawn behind the fill.
            Grid.SetColumnSpan(background, 2);
            track.Children.Add(background);
            // When p is zero no fill is added, and only the empty track shows.
            if (p > 0)
            {
                var filler = new Border { Background = new System.Windows.Media.SolidColorBrush(fill), CornerRadius = new CornerRadius(4) };
                Grid.SetColumn(filler, 0);
                track.Children.Add(filler);
            }
            stack.Children.Add(track);
            return stack;
        }

        public static Grid CreateLabelValueRow(string label, string value, System.Windows.Media.Brush valueBrush = null, double valueFontSize = 13.5)
        {
            // The label takes the remaining width in a star column, while the value sizes to its
            // content in an auto column with a 10-unit gap before it. A null valueBrush falls back
            // to the normal text brush.
            var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var labelText = new TextBlock { Text = label, Foreground = RalveDor.AppForms.WpfNative.FormKit.MutedBrush(), FontSize = 12.5, TextAlignment = TextAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            var valueText = new TextBlock
            {
                Text = value,
                Foreground = valueBrush ?? RalveDor.AppForms.WpfNative.FormKit.TextBrush(),
                FontSize = valueFontSize,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            };
            Grid.SetColumn(labelText, 0);
            Grid.SetColumn(valueText, 1);
            grid.Children.Add(labelText);
            grid.Children.Add(valueText);
            return grid;
        }

        /// <summary>
        /// Builds a clickable card 150 units wide, with the glyph, title and description stacked
        /// and centred.
        /// </summary>
        public static Border CreateActionCard(string accentGlyph, string title, string desc, Action onClick)
        {
            // Declared before the handlers are attached, so the hover lambdas can refer to the
            // card itself when they swap its border brush.
            Border card = null;
            string capturedTitle = title;

            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = accentGlyph, FontSize = 22, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 6)
            });
            stack.Children.Add(new TextBlock
            {
                Text = title, FontSize = 13.5, FontWeight = FontWeights.Bold,
                Foreground = RalveDor.AppForms.WpfNative.FormKit.TextBrush(),
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap
            });
            stack.Children.Add(new TextBlock
            {
                Text = desc, FontSize = 11,
                Foreground = RalveDor.AppForms.WpfNative.FormKit.MutedBrush(),
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0)
            });
            card = RalveDor.AppForms.WpfNative.FormKit.Card(new Thickness(10, 12, 10, 12), 12, stack);
            card.Width = 150;
            card.Margin = new Thickness(0, 0, 10, 10);
            card.Cursor = System.Windows.Input.Cursors.Hand;
            // Hovering swaps the border to the primary brush, and leaving restores the line brush.
            card.MouseEnter += (s, e) => card.BorderBrush = RalveDor.AppForms.WpfNative.FormKit.PrimaryBrush();
            card.MouseLeave += (s, e) => card.BorderBrush = RalveDor.AppForms.WpfNative.FormKit.LineBrush();
            // The click fires on left-button release. Any exception from onClick is caught and
            // reported with the card title added to the message prefix, so a failing action does
            // not escape the WPF event handler.
            card.MouseLeftButtonUp += (s, e) =>
            {
                try { onClick(); }
                catch (Exception ex) { RalveDor.Classes.DaqiqUiGuard.Report(ex, RalveDor.AppForms.WpfNative.DaqiqArabic.WorkflowCardErrorPrefix + capturedTitle, RalveDor.AppForms.WpfNative.DaqiqArabic.WorkflowCardNavigationFailed, null, RalveDor.Models.DaqiqErrorCategory.Ui, RalveDor.Models.DaqiqErrorSeverity.Error); }
            };
            return card;
        }

        public static string FormatMoneyText(decimal value)
        {
            // Negative amounts are shown as their absolute value between the OpenParen and
            // CloseParen markers; for example, -1500 becomes OpenParen + FormatMoney(1500, 0) +
            // CloseParen. Zero and positive amounts are formatted directly.
            if (value < 0m) return RalveDor.AppForms.WpfNative.DaqiqFormats.OpenParen + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatMoney(-value, 0) + RalveDor.AppForms.WpfNative.DaqiqFormats.CloseParen;
            return RalveDor.AppForms.WpfNative.DaqiqFormats.FormatMoney(value, 0);
        }

        public static string FormatDecimal(decimal value)
        {
            // Invariant culture makes the group separator always a comma and the decimal point a
            // dot, with at most two decimals. So 1234.5 gives "1,234.5", 1234.567 rounds to
            // "1,234.57" and 0 gives "0"; the RiyalSpaced suffix is then appended.
            return value.ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture) + RalveDor.AppForms.WpfNative.DaqiqFormats.RiyalSpaced;
        }

        public static string FormatOptionalDate(DateTime? value)
        {
            // A missing date is shown as the Dash placeholder instead of formatted text.
            return value.HasValue ? RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDate(value.Value) : RalveDor.AppForms.WpfNative.DaqiqFormats.Dash;
        }

        public static System.Windows.Media.Brush BrushForAmount(decimal value)
        {
            // Returns the danger brush for negatives, the success brush for positives and the
            // plain text brush for exactly zero.
            if (value < 0m) return RalveDor.AppForms.WpfNative.FormKit.DangerBrush();
            if (value > 0m) return RalveDor.AppForms.WpfNative.FormKit.SuccessBrush();
            return RalveDor.AppForms.WpfNative.FormKit.TextBrush();
        }

        public static void OpenNavigationTarget(System.Windows.Forms.IWin32Window owner, string navKey)
        {
            // If the current main window is the modern shell and has not been disposed, the shell
            // opens the key itself and nothing else runs. Otherwise the router builds a standalone
            // screen for the key.
            var shell = RalveDor.AppForms.Home.MelroliaMainWindow.Current as RalveDor.AppForms.Home.Modern.FrmDaqiqModernMain;
            if (shell != null && !shell.IsDisposed)
            {
                shell.OpenNav(navKey);
                return;
            }
            var form = RalveDor.AppForms.Home.NavigationRouter.CreateScreen(navKey, owner);
            // A key that yields no form ends the call quietly.
            if (form == null) return;
            RalveDor.AppForms.Home.DaqiqScreenHostPolicy.OpenInShellOrShow(form, owner, navKey);
        }

        public static void ShowScreen(System.Windows.Forms.Form form, System.Windows.Forms.IWin32Window owner, string navKey = null)
        {
            // A null form is ignored. Otherwise hosting is left to the same policy that
            // OpenNavigationTarget uses, and navKey is optional.
            if (form == null) return;
            RalveDor.AppForms.Home.DaqiqScreenHostPolicy.OpenInShellOrShow(form, owner, navKey);
        }
    }
}
