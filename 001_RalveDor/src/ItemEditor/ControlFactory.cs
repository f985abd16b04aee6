/*
 * Builds the WPF pieces that the item editor's settings pages are assembled from: header rows,
 * cards, notice and action bars, labeled fields, combo boxes, toggle switches, tab toggles,
 * segmented pickers and small drawn previews of print templates. Most public methods return a
 * freshly built element tree styled with FormKit brushes and buttons, and they wire the callbacks
 * they are given to click handlers. CreateSettingRowWithToggle combines CreateToggleSwitch with
 * CreateSettingRow, and CreateSettingRow adds CreateScopeBadge when a scope is passed. Besides the
 * frozen brushes at the end of the class, the only state kept between calls is the toggle-switch
 * template, which is built on first use. Callers that need to read or drive a control later get it
 * back through an out parameter or, for the segmented control, a setter delegate.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using RalveDor.AppForms.Home.Modern;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using Localization2;

namespace ItemEditor
{
    internal static class ControlFactory
    {
        /// <summary>
        /// Holds the switch template once GetToggleSwitchTemplate has built it. It is null until
        /// then, and every switch from CreateToggleSwitch reuses this one instance.
        /// </summary>
        private static ControlTemplate _toggleSwitchTemplate;

        /// <summary>
        /// Lays out a header as three columns: a fixed 46×46 icon tile in an Auto column, the title
        /// and description stacked in the Star column that takes the remaining width, and the
        /// optional trailing element in the last Auto column. When trailing is null the third
        /// column stays in the grid with no child and so takes no width.
        /// </summary>
        public static Grid CreateIconHeaderRow(string icon, string title, string description, UIElement trailing = null)
        {
            Grid row = new Grid()
            {
                Margin = new Thickness(0, 0, 0, 12)
            };
            row.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = GridLength.Auto
            });
            row.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(1d, GridUnitType.Star)
            });
            row.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = GridLength.Auto
            });
            Border iconBox = new Border()
            {
                Width = 46,
                Height = 46,
                CornerRadius = new CornerRadius(12),
                Background = FormKit.SoftInfoBrush(),
                BorderBrush = FormKit.SoftInfoBorderBrush(),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock()
                {
                    Text = icon,
                    FontSize = 22,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            Grid.SetColumn(iconBox, 0);
            row.Children.Add(iconBox);
            StackPanel texts = new StackPanel()
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            texts.Children.Add(
                new TextBlock()
                {
                    Text = title,
                    FontSize = 19,
                    FontWeight = FontWeights.Bold,
                    Foreground = FormKit.TextBrush()
                }
            );
            texts.Children.Add(
                new TextBlock()
                {
                    Text = description,
                    FontSize = 12,
                    Foreground = FormKit.MutedBrush(),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0)
                }
            );
            Grid.SetColumn(texts, 1);
            row.Children.Add(texts);
            if (trailing != null)
            {
                // The trailing element is wrapped in a non-focusable ContentControl so the host
                // adds no extra stop to keyboard navigation. The element it hosts keeps its own
                // focus behaviour.
                ContentControl trailingHost = new ContentControl()
                {
                    Content = trailing,
                    VerticalAlignment = VerticalAlignment.Top,
                    Focusable = false
                };
                Grid.SetColumn(trailingHost, 2);
                row.Children.Add(trailingHost);
            }
            return row;
        }

        /// <summary>
        /// Builds a card whose header holds the icon tile, the title with an optional description
        /// and, only when reset is non-null, a button that calls reset on click. Any content is
        /// stacked beneath the header, and the whole body is wrapped by FormKit.Card.
        /// </summary>
        public static Border CreateResettableCard(string icon, string title, string description, UIElement content, Action reset, bool enabled = true)
        {
            StackPanel body = new StackPanel();
            Grid header = new Grid()
            {
                Margin = new Thickness(0, 0, 0, 10)
            };
            header.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = GridLength.Auto
            });
            header.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(1d, GridUnitType.Star)
            });
            header.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = GridLength.Auto
            });
            Border iconBox = new Border()
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(10),
                Background = FormKit.SoftInfoBrush(),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock()
                {
                    Text = icon,
                    FontSize = 16,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            Grid.SetColumn(iconBox, 0);
            header.Children.Add(iconBox);
            StackPanel texts = new StackPanel()
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            texts.Children.Add(
                new TextBlock()
                {
                    Text = title,
                    FontSize = 14.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = FormKit.PrimaryBrush(),
                    TextWrapping = TextWrapping.Wrap
                }
            );
            // A blank or whitespace description adds no second line, so the title alone centers
            // against the icon.
            if (!string.IsNullOrWhiteSpace(description))
            {
                texts.Children.Add(
                    new TextBlock()
                    {
                        Text = description,
                        FontSize = 11.5,
                        Foreground = FormKit.MutedBrush(),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 2, 0, 0)
                    }
                );
            }
            Grid.SetColumn(texts, 1);
            header.Children.Add(texts);
            // Without a reset action the header's third Auto column holds nothing and takes no
            // width.
            if (reset != null)
            {
                Button resetButton = FormKit.SecondaryButton(UiStrings.hSl(), 0);
                resetButton.FontSize = 11.5;
                resetButton.Height = 30;
                resetButton.Padding = new Thickness(10, 0, 10, 0);
                resetButton.Margin = new Thickness(8, 0, 0, 0);
                resetButton.VerticalAlignment = VerticalAlignment.Top;
                // The enabled flag reaches both this reset button and the content below, so a
                // disabled card still shows its settings but none of them can be changed or reset.
                resetButton.IsEnabled = enabled;
                resetButton.ToolTip = UiStrings.Icm();
                resetButton.Click += (sender, e) => reset();
                Grid.SetColumn(resetButton, 2);
                header.Children.Add(resetButton);
            }
            body.Children.Add(header);
            if (content != null)
            {
                // Content is only ever switched off here, never on: passing enabled true leaves
                // whatever IsEnabled state the caller already gave it.
                if (!enabled)
                {
                    content.IsEnabled = false;
                }
                body.Children.Add(content);
            }
            return FormKit.Card(new Thickness(12, 10, 12, 10), 10, body);
        }

        /// <summary>
        /// Builds an info strip whose message, prefixed with UiStrings.IcN(), fills the Star
        /// column. A button appears in the Auto column only when both open and a non-blank
        /// actionText are given; otherwise the message takes the full width.
        /// </summary>
        public static Border CreateNoticeBar(string text, string actionText = null, Action open = null)
        {
            Grid layout = new Grid();
            layout.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(1d, GridUnitType.Star)
            });
            layout.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = GridLength.Auto
            });
            TextBlock message = new TextBlock()
            {
                Text = UiStrings.IcN() + text,
                FontSize = 11.8,
                Foreground = FormKit.TextBrush(),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(message, 0);
            layout.Children.Add(message);
            if (open != null && !string.IsNullOrWhiteSpace(actionText))
            {
                Button actionButton = FormKit.SecondaryButton(actionText, 0);
                actionButton.FontSize = 11.5;
                actionButton.Height = 28;
                actionButton.Padding = new Thickness(10, 0, 10, 0);
                actionButton.Margin = new Thickness(8, 0, 0, 0);
                actionButton.Click += (sender, e) => open();
                Grid.SetColumn(actionButton, 1);
                layout.Children.Add(actionButton);
            }
            return new Border()
            {
                Background = FormKit.SoftInfoBrush(),
                BorderBrush = FormKit.SoftInfoBorderBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 4, 0, 8),
                Child = layout
            };
        }

        /// <summary>
        /// Small muted wrapping text with 8 units below it, placed as a note under a field or
        /// section.
        /// </summary>
        public static TextBlock CreateHintText(string text)
        {
            return new TextBlock()
            {
                Text = text,
                FontSize = 11,
                Foreground = FormKit.MutedBrush(),
                Margin = new Thickness(2, 0, 2, 8),
                TextWrapping = TextWrapping.Wrap
            };
        }

        public static TextBlock CreateSectionHeading(string text)
        {
            return new TextBlock()
            {
                Text = text,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = FormKit.TextBrush(),
                Margin = new Thickness(0, 6, 0, 6)
            };
        }

        /// <summary>
        /// Wraps FormKit.Check with vertical spacing and the initial checked state. The caller
        /// attaches its own handlers for changes on the returned box.
        /// </summary>
        public static CheckBox CreateCheckBox(string text, bool isChecked)
        {
            CheckBox checkBox = FormKit.Check(text);
            checkBox.Margin = new Thickness(0, 4, 0, 4);
            checkBox.IsChecked = isChecked;
            return checkBox;
        }

        /// <summary>
        /// Returns an empty combo box styled to match the form. Items that carry a value are added
        /// with CreateComboBoxItem and read back with GetComboBoxValue.
        /// </summary>
        public static ComboBox CreateComboBox()
        {
            return new ComboBox()
            {
                Height = 32,
                FontFamily = FormKit.UiFont(),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                Padding = new Thickness(6, 2, 6, 2),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// The visible text goes in Content and the stored value in Tag, with null stored as an
        /// empty string so the lookups below never compare against null. For example, an item made
        /// with value null is later found by SelectComboBoxValue(box, null).
        /// </summary>
        public static ComboBoxItem CreateComboBoxItem(string text, string value)
        {
            return new ComboBoxItem()
            {
                Content = text,
                Tag = value ?? string.Empty
            };
        }

        /// <summary>
        /// Returns the selected item's Tag as a string, or an empty string when the box is null,
        /// nothing is selected, or the selection is not a ComboBoxItem.
        /// </summary>
        public static string GetComboBoxValue(ComboBox comboBox)
        {
            ComboBoxItem item = comboBox?.SelectedItem as ComboBoxItem;
            if (item == null)
            {
                return string.Empty;
            }
            return Convert.ToString(item.Tag) ?? string.Empty;
        }

        /// <summary>
        /// Selects the first item whose Tag matches value, ignoring case and treating null as an
        /// empty string. When nothing matches, the box falls back to its first item, or to no
        /// selection (index -1) when it has no items, instead of keeping the previous selection.
        /// Example: with tags "a" and "B", value "b" selects the second item and value "c" selects
        /// the first.
        /// </summary>
        public static void SelectComboBoxValue(ComboBox comboBox, string value)
        {
            foreach (object entry in comboBox.Items)
            {
                ComboBoxItem item = entry as ComboBoxItem;
                if (item != null && string.Equals(Convert.ToString(item.Tag), value ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }
            comboBox.SelectedIndex = comboBox.Items.Count > 0 ? 0 : -1;
        }

        /// <summary>
        /// Lays out one form line: the label in a fixed-width column (170 by default), the field
        /// stretching across the Star column, and an optional trailing element in the Auto column
        /// after it.
        /// </summary>
        public static Grid CreateLabeledField(string label, UIElement field, double labelWidth = 170d, UIElement trailing = null)
        {
            Grid row = new Grid()
            {
                Margin = new Thickness(0, 3, 0, 3)
            };
            row.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(labelWidth)
            });
            row.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(1d, GridUnitType.Star)
            });
            row.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = GridLength.Auto
            });
            TextBlock labelText = new TextBlock()
            {
                Text = label,
                FontSize = 12.2,
                Foreground = FormKit.TextBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(labelText, 0);
            row.Children.Add(labelText);
            // Only a FrameworkElement has VerticalAlignment; any other UIElement is placed as
            // given and keeps its own alignment.
            FrameworkElement fieldElement = field as FrameworkElement;
            if (fieldElement != null)
            {
                fieldElement.VerticalAlignment = VerticalAlignment.Center;
            }
            Grid.SetColumn(field, 1);
            row.Children.Add(field);
            if (trailing != null)
            {
                Grid.SetColumn(trailing, 2);
                row.Children.Add(trailing);
            }
            return row;
        }

        /// <summary>
        /// The cast sends the call to the UIElement overload below. Without it, overload resolution
        /// would pick this same method and it would recurse.
        /// </summary>
        public static ScrollViewer WrapInScrollViewer(ColumnFlowPanel panel)
        {
            return WrapInScrollViewer((UIElement)panel);
        }

        /// <summary>
        /// Vertical scrolling appears only when the content is taller than the viewport. Horizontal
        /// scrolling is disabled, so the ScrollViewer passes its own width down to the content and
        /// wrapping panels and text wrap instead of running off to the right. The right padding
        /// leaves 4 units between the content and the vertical scroll bar.
        /// </summary>
        public static ScrollViewer WrapInScrollViewer(UIElement content)
        {
            return new ScrollViewer()
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = content,
                Padding = new Thickness(0, 0, 4, 0)
            };
        }

        /// <summary>
        /// Draws a small schematic preview of a print template on a Canvas. The canvas size comes
        /// from the report size resolved for the key, and the drawing comes from the key itself.
        /// The two choices are made separately, so, for example, a branded key gets the branded
        /// drawing on whatever size its report size gives. The preview gets a shadow, is centered
        /// in a fixed 58×54 box and shows the template's display name as a tooltip.
        /// </summary>
        public static FrameworkElement CreatePrintTemplateThumbnail(string templateKey)
        {
            // A null key becomes empty, and surrounding spaces are removed so the key comparisons
            // below match even when the key is padded.
            string key = (templateKey ?? string.Empty).Trim();
            string reportSize = MelroliaPrintCenterService.ResolveReportSizeFromTemplate(key);
            bool isLabelSheet = string.Equals(reportSize, UiStrings.BLd(), StringComparison.OrdinalIgnoreCase);
            bool isPortraitPage = string.Equals(reportSize, UiStrings.OQ(), StringComparison.OrdinalIgnoreCase) && !isLabelSheet;
            bool isLandscapePage = string.Equals(reportSize, UiStrings.Oq(), StringComparison.OrdinalIgnoreCase);
            // Logo layouts are recognised when the key contains the UiStrings.BmN() text, ignoring
            // case, so longer keys that include it also count.
            bool isLogoTemplate = key.IndexOf(UiStrings.BmN(), StringComparison.OrdinalIgnoreCase) >= 0 || string.Equals(key, UiStrings.BmN(), StringComparison.OrdinalIgnoreCase);
            bool isBrandedTemplate = string.Equals(key, UiStrings.Yt(), StringComparison.OrdinalIgnoreCase);
            bool isListTemplate = string.Equals(key, UiStrings.BLC(), StringComparison.OrdinalIgnoreCase);
            // A key equal to UiStrings.BmN() is both a logo and a wide template, so it gets the
            // landscape-sized canvas with the logo drawing.
            bool isWideTemplate = string.Equals(key, UiStrings.BMq(), StringComparison.OrdinalIgnoreCase) || string.Equals(key, UiStrings.BmN(), StringComparison.OrdinalIgnoreCase);
            // Size precedence: a label sheet gives 50×34, then landscape or wide gives 54×38, then
            // portrait gives 36×50, and anything else, including an empty key, gives a narrow
            // 22×50 strip. All four sizes fit inside the 58×54 outer box.
            double width, height;
            if (isLabelSheet)
            {
                width = 50;
                height = 34;
            }
            else if (isLandscapePage | isWideTemplate)
            {
                width = 54;
                height = 38;
            }
            else if (isPortraitPage)
            {
                width = 36;
                height = 50;
            }
            else
            {
                width = 22;
                height = 50;
            }
            // Left-to-right flow stops the drawing from being mirrored in a right-to-left layout,
            // where Canvas coordinates would otherwise flip. The clip uses 2-unit corner radii,
            // the same as the outline added at the end, so bars are trimmed at the rounded
            // corners.
            Canvas canvas = new Canvas()
            {
                Width = width,
                Height = height,
                FlowDirection = FlowDirection.LeftToRight,
                Background = Brushes.White,
                Clip = new RectangleGeometry(new Rect(0, 0, width, height), 2, 2)
            };
            if (isLabelSheet)
            {
                // Draws a 3×3 grid of faint cells, each with a dark line inside. Steps of 15.5
                // across and 10.5 down put the last cell at left 34 and top 24, so its right edge
                // (34 + 13 = 47) and its bottom (24 + 8.5 = 32.5) stay inside the 50×34 sheet.
                for (int row = 0; row < 3; row++)
                {
                    for (int column = 0; column < 3; column++)
                    {
                        AddBar(canvas, 3 + column * 15.5, 3 + row * 10.5, 13, 8.5, ThumbFaint);
                        AddBar(canvas, 5 + column * 15.5, 6 + row * 10.5, 9, 1.2, ThumbInk);
                    }
                }
            }
            else if (isBrandedTemplate)
            {
                // Branded layout: a full-width band in the primary brush on top with a white mark
                // at its right end, six text lines starting at top 12 and 4.6 apart (the first in
                // the primary brush), a small block near the foot and a matching band along the
                // bottom edge. Positions are computed from width and height, so the layout adapts
                // to whichever size was chosen above.
                AddBar(canvas, 0, 0, width, 7, FormKit.PrimaryBrush());
                AddBar(canvas, width - 14, 2.5, 11, 1.6, Brushes.White);
                for (int line = 0; line < 6; line++)
                {
                    AddBar(canvas, 3, 12 + line * 4.6, width - 6, 1.6, line == 0 ? FormKit.PrimaryBrush() : ThumbLine);
                }
                AddBar(canvas, 3, height - 9, 14, 5, FrozenBrush(147, 197, 253));
                AddBar(canvas, 0, height - 3, width, 3, FormKit.PrimaryBrush());
            }
            else if (isListTemplate)
            {
                // List layout: a title mark at the top right, a faint block at the top left, then
                // five line pairs 6.5 apart starting at top 11 (the last at 11 + 4 × 6.5 = 37).
                // Each line has a thinner indented bar 2.6 below it, and a short number mark sits
                // 6 units above the bottom.
                AddBar(canvas, width - 15, 3, 12, 2, ThumbInk);
                AddBar(canvas, 3, 3, 9, 4, ThumbFaint);
                for (int line = 0; line < 5; line++)
                {
                    double top = 11 + line * 6.5;
                    AddBar(canvas, 3, top, width - 6, 1.7, ThumbLine);
                    AddBar(canvas, 8, top + 2.6, width - 11, 0.9, FrozenBrush(22, 163, 74));
                }
                AddBar(canvas, 3, height - 6, 12, 1.6, ThumbNumber);
            }
            else if (isLogoTemplate)
            {
                // Logo layout: a 6-unit dot centered at the top (left = width / 2 − 3), a centered
                // title bar 16 wide, two thin rules, and then four rows, each with a number bar on
                // the left and a text bar starting at 45% of the width.
                Ellipse logo = new Ellipse()
                {
                    Width = 6,
                    Height = 6,
                    Fill = ThumbInk
                };
                Canvas.SetLeft(logo, width / 2 - 3);
                Canvas.SetTop(logo, 3);
                canvas.Children.Add(logo);
                AddBar(canvas, width / 2 - 8, 10.5, 16, 1.6, ThumbInk);
                AddBar(canvas, 3, 14, width - 6, 0.7, ThumbInk);
                AddBar(canvas, 3, 15.6, width - 6, 0.5, ThumbInk);
                for (int line = 0; line < 4; line++)
                {
                    // Row spacing follows the canvas height. On a 50-high canvas the rows are 5.4
                    // apart (tops 19 to 35.2); on the 38-high canvas they are 3.6 apart (tops 19
                    // to 29.8), so the last row stays above the bottom edge.
                    double top = 19 + line * (height > 40 ? 5.4 : 3.6);
                    AddBar(canvas, width * 0.45, top, width * 0.5, 1.4, ThumbLine);
                    AddBar(canvas, 3, top, width * 0.3, 1.4, ThumbNumber);
                }
            }
            else if (isPortraitPage | isLandscapePage | isWideTemplate)
            {
                // Generic page layout for portrait, landscape and wide sizes: a header with a
                // title mark and a faint block, a tinted strip at top 9, rows of number and text
                // bars, and a faint footer bar 6 units above the bottom.
                AddBar(canvas, width - 14, 3, 11, 2, ThumbInk);
                AddBar(canvas, 3, 3, 8, 4, ThumbFaint);
                AddBar(canvas, 3, 9, width - 6, 3, FrozenBrush(219, 234, 254));
                // A portrait page has room for six rows 4.6 apart (the last at top 37 of 50). The
                // 38-high canvas gets four rows 4 apart (the last at top 26), which keeps them
                // clear of the footer at 32.
                int lineCount = isPortraitPage ? 6 : 4;
                for (int line = 0; line < lineCount; line++)
                {
                    double top = 14 + line * (isPortraitPage ? 4.6 : 4);
                    AddBar(canvas, width * 0.4, top, width * 0.55, 1.4, ThumbLine);
                    AddBar(canvas, 3, top, width * 0.28, 1.4, ThumbNumber);
                }
                AddBar(canvas, 3, height - 6, width - 6, 2.4, ThumbFaint);
            }
            else
            {
                // Narrow strip layout for every other case: a title bar, seven rows 4.2 apart
                // starting at top 9 (the last at 34.2), then two footer bars at height − 8 and
                // height − 4.5, which on the 50-high strip are 42 and 45.5.
                AddBar(canvas, 5, 3, 12, 2, ThumbInk);
                for (int line = 0; line < 7; line++)
                {
                    AddBar(canvas, 9, 9 + line * 4.2, 10, 1.3, ThumbLine);
                    AddBar(canvas, 3, 9 + line * 4.2, 4, 1.3, ThumbNumber);
                }
                AddBar(canvas, 3, height - 8, 16, 1.6, ThumbInk);
                AddBar(canvas, 6, height - 4.5, 10, 2.5, ThumbFaint);
            }
            // The outline is added last, so in Canvas child order it is drawn over every bar and
            // frames the clipped corners.
            canvas.Children.Add(new Rectangle()
            {
                Width = width,
                Height = height,
                RadiusX = 2,
                RadiusY = 2,
                Stroke = ThumbLine,
                StrokeThickness = 1
            });
            // The fixed outer size gives every preview the same footprint whatever its canvas
            // size. The inner Border shrinks to fit the canvas, so the drop shadow follows the
            // page shape rather than the outer box.
            return new Border()
            {
                Width = 58,
                Height = 54,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new Border()
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = canvas,
                    Effect = new DropShadowEffect()
                    {
                        BlurRadius = 6,
                        ShadowDepth = 1,
                        Direction = 270,
                        Opacity = 0.14,
                        Color = Colors.Black
                    }
                },
                ToolTip = MelroliaPrintTemplateCatalog.GetDisplayName(key)
            };
        }

        /// <summary>
        /// Places one filled, rounded rectangle at the given Canvas position. Width is raised to at
        /// least 0.5, so a computed width such as width − 11 never reaches zero or below. The
        /// corner radius is capped at half the height so thin bars stay valid: a 0.9-high bar gets
        /// radius 0.45, and an 8.5-high bar gets 1.
        /// </summary>
        private static void AddBar(Canvas canvas, double left, double top, double width, double height, Brush fill)
        {
            Rectangle bar = new Rectangle()
            {
                Width = Math.Max(0.5, width),
                Height = height,
                Fill = fill,
                RadiusX = Math.Min(1, height / 2),
                RadiusY = Math.Min(1, height / 2)
            };
            Canvas.SetLeft(bar, left);
            Canvas.SetTop(bar, top);
            canvas.Children.Add(bar);
        }

        /// <summary>
        /// Builds the switch template once and caches it in _toggleSwitchTemplate. The visual tree
        /// is a fixed 44×24 grid holding a rounded track and an 18-unit white knob. The track and
        /// knob factories are named with UiStrings.Icn() and UiStrings.IcO(), and the trigger
        /// setters target those same names, so the names must stay identical for the setters to
        /// find their elements.
        /// </summary>
        private static ControlTemplate GetToggleSwitchTemplate()
        {
            if (_toggleSwitchTemplate != null)
            {
                return _toggleSwitchTemplate;
            }
            ControlTemplate template = new ControlTemplate(typeof(ToggleButton));
            FrameworkElementFactory root = new FrameworkElementFactory(typeof(Grid));
            root.SetValue(FrameworkElement.WidthProperty, 44d);
            root.SetValue(FrameworkElement.HeightProperty, 24d);
            // Left-to-right flow keeps the knob on the left when off and on the right when on,
            // even inside right-to-left layouts.
            root.SetValue(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight);
            FrameworkElementFactory track = new FrameworkElementFactory(typeof(Border), UiStrings.Icn());
            track.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
            track.SetValue(Border.BackgroundProperty, SwitchOffTrackBrush);
            track.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            track.SetValue(Border.BorderBrushProperty, Brushes.Transparent);
            FrameworkElementFactory knob = new FrameworkElementFactory(typeof(Border), UiStrings.IcO());
            knob.SetValue(FrameworkElement.WidthProperty, 18d);
            knob.SetValue(FrameworkElement.HeightProperty, 18d);
            knob.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
            knob.SetValue(Border.BackgroundProperty, Brushes.White);
            knob.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            knob.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // In the off position the knob sits 3 units from the left. The checked trigger aligns
            // it right with 3 units on that side, so the knob moves from x = 3 to x = 44 − 3 − 18
            // = 23.
            knob.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 0, 0, 0));
            root.AppendChild(track);
            root.AppendChild(knob);
            template.VisualTree = root;
            // When triggers in one collection set the same property, the later one wins. The
            // on-hover trigger is added after this one, so it overrides the checked track color
            // while the pointer is over the switch.
            Trigger checkedTrigger = new Trigger()
            {
                Property = ToggleButton.IsCheckedProperty,
                Value = true
            };
            checkedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, FormKit.PrimaryBrush(), UiStrings.Icn()));
            checkedTrigger.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right, UiStrings.IcO()));
            checkedTrigger.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 3, 0), UiStrings.IcO()));
            template.Triggers.Add(checkedTrigger);
            MultiTrigger offHoverTrigger = new MultiTrigger();
            offHoverTrigger.Conditions.Add(new Condition(UIElement.IsMouseOverProperty, true));
            offHoverTrigger.Conditions.Add(new Condition(ToggleButton.IsCheckedProperty, false));
            offHoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, SwitchOffHoverBrush, UiStrings.Icn()));
            template.Triggers.Add(offHoverTrigger);
            MultiTrigger onHoverTrigger = new MultiTrigger();
            onHoverTrigger.Conditions.Add(new Condition(UIElement.IsMouseOverProperty, true));
            onHoverTrigger.Conditions.Add(new Condition(ToggleButton.IsCheckedProperty, true));
            onHoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, ModernShellTheme.PrimaryHover, UiStrings.Icn()));
            template.Triggers.Add(onHoverTrigger);
            // Toggles built with this template have FocusVisualStyle cleared, so this border color
            // on the track is their only keyboard-focus cue.
            Trigger focusTrigger = new Trigger()
            {
                Property = UIElement.IsKeyboardFocusedProperty,
                Value = true
            };
            focusTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, ModernShellTheme.Navy, UiStrings.Icn()));
            template.Triggers.Add(focusTrigger);
            Trigger disabledTrigger = new Trigger()
            {
                Property = UIElement.IsEnabledProperty,
                Value = false
            };
            // This setter has no target name, so it applies to the templated ToggleButton itself
            // and dims the whole switch to half opacity.
            disabledTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5));
            template.Triggers.Add(disabledTrigger);
            _toggleSwitchTemplate = template;
            return template;
        }

        /// <summary>
        /// Chooses the badge brushes and text by scope. Machine and User each have their own set,
        /// and every other value, including any value not named here, falls through to the Company
        /// brushes and the UiStrings.Icp() text.
        /// </summary>
        public static Border CreateScopeBadge(AppearanceLayout scope)
        {
            Brush background, border, foreground;
            string text;
            switch (scope)
            {
                case AppearanceLayout.Machine:
                    background = ScopeMachineBg;
                    border = ScopeMachineBorder;
                    foreground = ScopeMachineText;
                    text = UiStrings.Ico();
                    break;
                case AppearanceLayout.User:
                    background = ScopeUserBg;
                    border = ScopeUserBorder;
                    foreground = ScopeUserText;
                    text = UiStrings.IcP();
                    break;
                default:
                    background = ScopeCompanyBg;
                    border = ScopeCompanyBorder;
                    foreground = ScopeCompanyText;
                    text = UiStrings.Icp();
                    break;
            }
            return new Border()
            {
                Background = background,
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(7, 1.5, 7, 1.5),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock()
                {
                    Text = text,
                    FontSize = 10.2,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = foreground
                }
            };
        }

        /// <summary>
        /// Creates a switch with the cached template and the given initial state. onToggled is
        /// called from Click, which a ToggleButton raises after flipping IsChecked, so the callback
        /// receives the new state. Setting IsChecked from code does not raise Click and so never
        /// calls the callback.
        /// </summary>
        public static ToggleButton CreateToggleSwitch(bool isChecked, Action<bool> onToggled = null, bool enabled = true, string toolTip = null)
        {
            ToggleButton toggle = new ToggleButton()
            {
                IsChecked = isChecked,
                IsEnabled = enabled,
                Cursor = enabled ? Cursors.Hand : Cursors.Arrow,
                Template = GetToggleSwitchTemplate(),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                FocusVisualStyle = null,
                ToolTip = toolTip
            };
            if (onToggled != null)
            {
                toggle.Click += (sender, e) =>
                {
                    // If the toggle reports itself disabled when Click arrives, the flip is undone
                    // and onToggled is not called, so the shown state does not change.
                    if (!toggle.IsEnabled)
                    {
                        toggle.IsChecked = !toggle.IsChecked.GetValueOrDefault();
                        return;
                    }
                    onToggled(toggle.IsChecked.GetValueOrDefault());
                };
            }
            return toggle;
        }

        /// <summary>
        /// Pairs a switch with a clickable label and hands the switch back through toggle so the
        /// caller can read or watch it. No onToggled callback is attached here.
        /// </summary>
        public static StackPanel CreateToggleWithLabel(string text, bool isChecked, out ToggleButton toggle, bool enabled = true)
        {
            ToggleButton switchButton = CreateToggleSwitch(isChecked, null, enabled, null);
            toggle = switchButton;
            TextBlock label = new TextBlock()
            {
                Text = text,
                FontSize = 12.2,
                FontWeight = FontWeights.SemiBold,
                Foreground = FormKit.TextBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                Cursor = enabled ? Cursors.Hand : Cursors.Arrow
            };
            // Clicking the label flips IsChecked directly when the switch is enabled. That raises
            // the switch's Checked or Unchecked event but not Click, so a caller sees label-driven
            // changes only by watching those events.
            label.MouseLeftButtonUp += (sender, e) =>
            {
                if (switchButton.IsEnabled)
                {
                    switchButton.IsChecked = !switchButton.IsChecked.GetValueOrDefault();
                }
            };
            return new StackPanel()
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { switchButton, label }
            };
        }

        /// <summary>
        /// Builds a tab-style toggle with its own template, which is built again for each tab
        /// rather than cached. A checked tab fills with the primary brush and white text, and an
        /// unchecked tab shows a soft look under the pointer. Each tab toggles independently of any
        /// other tab built here.
        /// </summary>
        public static ToggleButton CreateTabToggle(string text)
        {
            ToggleButton tab = new ToggleButton()
            {
                Content = text,
                MinWidth = 132,
                Height = 34,
                Margin = new Thickness(0, 2, 6, 2),
                Padding = new Thickness(14, 0, 14, 0),
                FontFamily = FormKit.UiFont(),
                FontSize = 12.2,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(1),
                FocusVisualStyle = null
            };
            FrameworkElementFactory chrome = new FrameworkElementFactory(typeof(Border), UiStrings.HeW());
            chrome.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            chrome.SetValue(Border.BackgroundProperty, Brushes.White);
            chrome.SetValue(Border.BorderBrushProperty, FormKit.LineBrush());
            chrome.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            // The chrome's padding is bound to the toggle's Padding (14 on each side), so changing
            // tab.Padding after creation still changes the inset.
            chrome.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            chrome.AppendChild(presenter);
            ControlTemplate template = new ControlTemplate(typeof(ToggleButton))
            {
                VisualTree = chrome
            };
            Trigger checkedTrigger = new Trigger()
            {
                Property = ToggleButton.IsCheckedProperty,
                Value = true
            };
            checkedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, FormKit.PrimaryBrush(), UiStrings.HeW()));
            checkedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, FormKit.PrimaryBrush(), UiStrings.HeW()));
            // Foreground set on the chrome Border is inherited by the ContentPresenter's text. A
            // checked tab's caption therefore turns white even though the toggle's own Foreground,
            // set below, stays as it is.
            checkedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White, UiStrings.HeW()));
            template.Triggers.Add(checkedTrigger);
            MultiTrigger hoverTrigger = new MultiTrigger();
            hoverTrigger.Conditions.Add(new Condition(UIElement.IsMouseOverProperty, true));
            // Hover styling applies only while the tab is unchecked, so a selected tab keeps its
            // primary fill under the pointer.
            hoverTrigger.Conditions.Add(new Condition(ToggleButton.IsCheckedProperty, false));
            hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, FormKit.SoftInfoBrush(), UiStrings.HeW()));
            hoverTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, FormKit.SoftInfoBorderBrush(), UiStrings.HeW()));
            template.Triggers.Add(hoverTrigger);
            tab.Foreground = FormKit.TextBrush();
            tab.Template = template;
            return tab;
        }

        /// <summary>
        /// Lays out one setting as a bordered row. A ToggleButton control sits in an Auto column to
        /// the right of the text; any other control goes on a second row under the text, aligned
        /// left; a null control adds nothing. An optional icon tile takes a leading column, and a
        /// scope badge follows the title when a scope is given.
        /// </summary>
        public static Border CreateSettingRow(string title, string description, UIElement control, AppearanceLayout? scope = null, bool showDivider = true, string icon = null)
        {
            // Example: with an icon and a combo box, the columns are [icon Auto][text Star] and
            // there are two rows, with the combo box in row 1, column 1. With an icon and a
            // switch, the columns are [icon][text][switch] in a single row.
            bool controlBelow = control != null && !(control is ToggleButton);
            Grid layout = new Grid()
            {
                Margin = new Thickness(0)
            };
            if (!string.IsNullOrWhiteSpace(icon))
            {
                layout.ColumnDefinitions.Add(new ColumnDefinition()
                {
                    Width = GridLength.Auto
                });
            }
            layout.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(1d, GridUnitType.Star)
            });
            if (!controlBelow)
            {
                layout.ColumnDefinitions.Add(new ColumnDefinition()
                {
                    Width = GridLength.Auto
                });
            }
            layout.RowDefinitions.Add(new RowDefinition()
            {
                Height = GridLength.Auto
            });
            if (controlBelow)
            {
                layout.RowDefinitions.Add(new RowDefinition()
                {
                    Height = GridLength.Auto
                });
            }
            // column tracks the text column: it is 0 without an icon and becomes 1 once the icon
            // has taken column 0. The control is placed relative to it.
            int column = 0;
            if (!string.IsNullOrWhiteSpace(icon))
            {
                Border iconBox = new Border()
                {
                    Width = 32,
                    Height = 32,
                    CornerRadius = new CornerRadius(8),
                    Background = FormKit.SoftInfoBrush(),
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock()
                    {
                        Text = icon,
                        FontSize = 14.5,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                Grid.SetColumn(iconBox, column++);
                Grid.SetRow(iconBox, 0);
                layout.Children.Add(iconBox);
            }
            // The right margin of 12 only separates the text from a switch placed beside it. With
            // the control below, nothing sits to the right of the text.
            StackPanel texts = new StackPanel()
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = controlBelow ? new Thickness(0) : new Thickness(0, 0, 12, 0)
            };
            // A WrapPanel lets the scope badge move under a long title instead of overlapping it.
            WrapPanel titleLine = new WrapPanel()
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            titleLine.Children.Add(
                new TextBlock()
                {
                    Text = title,
                    FontSize = 12.6,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = FormKit.TextBrush(),
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                }
            );
            if (scope.HasValue)
            {
                titleLine.Children.Add(CreateScopeBadge(scope.Value));
            }
            texts.Children.Add(titleLine);
            if (!string.IsNullOrWhiteSpace(description))
            {
                texts.Children.Add(
                    new TextBlock()
                    {
                        Text = description,
                        FontSize = 11.2,
                        Foreground = FormKit.MutedBrush(),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 2, 0, 0)
                    }
                );
            }
            Grid.SetColumn(texts, column);
            Grid.SetRow(texts, 0);
            layout.Children.Add(texts);
            if (control != null)
            {
                FrameworkElement controlElement = control as FrameworkElement;
                if (controlBelow)
                {
                    if (controlElement != null)
                    {
                        // A control placed below is aligned left and given new top and bottom
                        // spacing, which replaces any HorizontalAlignment and Margin the caller
                        // set.
                        controlElement.HorizontalAlignment = HorizontalAlignment.Left;
                        controlElement.Margin = new Thickness(0, 7, 0, 2);
                    }
                    Grid.SetColumn(control, column);
                    Grid.SetRow(control, 1);
                    layout.Children.Add(control);
                }
                else
                {
                    if (controlElement != null)
                    {
                        controlElement.VerticalAlignment = VerticalAlignment.Center;
                    }
                    Grid.SetColumn(control, column + 1);
                    Grid.SetRow(control, 0);
                    layout.Children.Add(control);
                }
            }
            // A transparent background, rather than null, makes the whole row respond to the
            // pointer, including its empty space, so the hover color can show. Rows with a divider
            // stay square so the bottom line runs edge to edge; rows without one get 6-unit
            // rounded corners.
            Border rowBorder = new Border()
            {
                Background = Brushes.Transparent,
                BorderBrush = showDivider ? FormKit.LineBrush() : Brushes.Transparent,
                BorderThickness = new Thickness(0, 0, 0, showDivider ? 1 : 0),
                Padding = new Thickness(6, 8, 6, 8),
                CornerRadius = showDivider ? new CornerRadius(0) : new CornerRadius(6),
                Child = layout
            };
            // Hover only swaps this row's background, and leaving always restores transparent, not
            // any background a caller may have set.
            rowBorder.MouseEnter += (sender, e) => rowBorder.Background = RowHoverBg;
            rowBorder.MouseLeave += (sender, e) => rowBorder.Background = Brushes.Transparent;
            return rowBorder;
        }

        /// <summary>
        /// Creates a switch wired to onToggled and puts it in a setting row. Because the control is
        /// a ToggleButton, CreateSettingRow places it on the right. The switch is also returned
        /// through toggle.
        /// </summary>
        public static Border CreateSettingRowWithToggle(string title, string description, bool isChecked, Action<bool> onToggled, out ToggleButton toggle, AppearanceLayout? scope = null, bool enabled = true, bool showDivider = true, string icon = null)
        {
            toggle = CreateToggleSwitch(isChecked, onToggled, enabled, null);
            return CreateSettingRow(title, description, toggle, scope, showDivider, icon);
        }

        /// <summary>
        /// Builds a pill-style picker in which each option's Key is the button text and its Value
        /// is the tag used as the selection. The buttons, the current value and the suppress flag
        /// live in this method's closures and are shared by every click handler and by setCurrent.
        /// setCurrent lets the caller change the shown selection later without raising onChanged.
        /// </summary>
        public static Border CreateSegmentedControl(IList<KeyValuePair<string, string>> options, string selectedValue, Action<string> onChanged, out Action<string> setCurrent, bool enabled = true)
        {
            List<Button> buttons = new List<Button>();
            WrapPanel panel = new WrapPanel()
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            // current is compared against the tags ignoring case. If selectedValue matches none of
            // them, no segment appears selected until a click or a call to setCurrent.
            string current = selectedValue ?? string.Empty;
            bool suppress = false;

            // Restyles every segment from current alone, so it can be called any number of times.
            // The matching segment gets a white fill, primary text and a border; all others are
            // transparent.
            void RefreshSegments()
            {
                foreach (Button segment in buttons)
                {
                    bool isSelected = string.Equals(Convert.ToString(segment.Tag), current, StringComparison.OrdinalIgnoreCase);
                    segment.Background = isSelected ? Brushes.White : Brushes.Transparent;
                    segment.Foreground = isSelected ? FormKit.PrimaryBrush() : FormKit.TextBrush();
                    segment.BorderBrush = isSelected ? FormKit.SoftInfoBorderBrush() : Brushes.Transparent;
                    segment.FontWeight = isSelected ? FontWeights.Bold : FontWeights.Medium;
                }
            }

            if (options != null)
            {
                foreach (KeyValuePair<string, string> option in options)
                {
                    Button button = new Button()
                    {
                        Content = option.Key,
                        Tag = option.Value ?? string.Empty,
                        Height = 30,
                        Padding = new Thickness(12, 0, 12, 0),
                        Margin = new Thickness(2),
                        FontSize = 11.6,
                        BorderThickness = new Thickness(1),
                        Cursor = enabled ? Cursors.Hand : Cursors.Arrow,
                        IsEnabled = enabled,
                        Template = FormKit.RoundedButtonTemplate()
                    };
                    button.Click += (sender, e) =>
                    {
                        // Clicks are ignored while setCurrent is running and when the segment is
                        // disabled.
                        if (suppress || !button.IsEnabled)
                        {
                            return;
                        }
                        string value = Convert.ToString(button.Tag) ?? string.Empty;
                        // Clicking the segment that is already selected, in any letter case, does
                        // nothing, so onChanged fires only on a real change.
                        if (string.Equals(current, value, StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }
                        current = value;
                        RefreshSegments();
                        onChanged?.Invoke(value);
                    };
                    buttons.Add(button);
                    panel.Children.Add(button);
                }
            }
            // Applies the initial selection once all buttons exist; until then no segment shows as
            // selected.
            RefreshSegments();
            // The flag is cleared in finally, so an exception in RefreshSegments cannot leave
            // every later click ignored.
            setCurrent = value =>
            {
                suppress = true;
                try
                {
                    current = value ?? string.Empty;
                    RefreshSegments();
                }
                finally
                {
                    suppress = false;
                }
            };
            return new Border()
            {
                Background = SegmentTrackBg,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(2),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = panel
            };
        }

        /// <summary>
        /// Wraps content in an Expander inside a FormKit card. The header uses the same layout of
        /// icon, title and optional description, and expanded sets whether the content starts open.
        /// The content is padded by an extra Border inside the Expander.
        /// </summary>
        public static Border CreateExpanderCard(string icon, string title, string description, UIElement content, bool expanded = false)
        {
            Grid header = new Grid()
            {
                Margin = new Thickness(4, 2, 4, 2)
            };
            header.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = GridLength.Auto
            });
            header.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(1d, GridUnitType.Star)
            });
            Border iconBox = new Border()
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(8),
                Background = FormKit.SoftInfoBrush(),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock()
                {
                    Text = icon,
                    FontSize = 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            Grid.SetColumn(iconBox, 0);
            header.Children.Add(iconBox);
            StackPanel texts = new StackPanel()
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            texts.Children.Add(
                new TextBlock()
                {
                    Text = title,
                    FontSize = 13.2,
                    FontWeight = FontWeights.Bold,
                    Foreground = FormKit.TextBrush(),
                    TextWrapping = TextWrapping.Wrap
                }
            );
            if (!string.IsNullOrWhiteSpace(description))
            {
                texts.Children.Add(
                    new TextBlock()
                    {
                        Text = description,
                        FontSize = 11.2,
                        Foreground = FormKit.MutedBrush(),
                        TextWrapping = TextWrapping.Wrap
                    }
                );
            }
            Grid.SetColumn(texts, 1);
            header.Children.Add(texts);
            Expander expander = new Expander()
            {
                IsExpanded = expanded,
                Header = header,
                Content = new Border()
                {
                    Padding = new Thickness(4, 10, 4, 2),
                    Child = content
                }
            };
            return FormKit.Card(new Thickness(12, 8, 12, 8), 12, expander);
        }

        /// <summary>
        /// Builds a bar with a wrapping message on the left and action buttons on the right. The
        /// secondary button appears only when both onSecondary and a non-blank secondaryText are
        /// given. The save button appears whenever onSave is given, captioned with UiStrings.IcQ()
        /// when saveText is null. enabled applies to both buttons.
        /// </summary>
        public static Border CreateStickyActionBar(string message, string saveText, Action onSave, Action onSecondary = null, string secondaryText = null, bool enabled = true)
        {
            Grid layout = new Grid();
            layout.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(1d, GridUnitType.Star)
            });
            layout.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = GridLength.Auto
            });
            TextBlock messageText = new TextBlock()
            {
                Text = message ?? string.Empty,
                FontSize = 11.8,
                FontWeight = FontWeights.Medium,
                Foreground = FormKit.TextBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 12, 0)
            };
            Grid.SetColumn(messageText, 0);
            layout.Children.Add(messageText);
            // Buttons are added in order, secondary first, so the save button ends up rightmost.
            WrapPanel actions = new WrapPanel()
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            if (onSecondary != null && !string.IsNullOrWhiteSpace(secondaryText))
            {
                Button secondaryButton = FormKit.SecondaryButton(secondaryText, 0);
                secondaryButton.Height = 34;
                secondaryButton.Margin = new Thickness(0, 0, 8, 0);
                secondaryButton.IsEnabled = enabled;
                secondaryButton.Click += (sender, e) => onSecondary();
                actions.Children.Add(secondaryButton);
            }
            if (onSave != null)
            {
                Button saveButton = FormKit.GradientPrimaryButton(saveText ?? UiStrings.IcQ(), double.NaN);
                saveButton.Height = 34;
                saveButton.IsEnabled = enabled;
                saveButton.Click += (sender, e) => onSave();
                actions.Children.Add(saveButton);
            }
            Grid.SetColumn(actions, 1);
            layout.Children.Add(actions);
            return new Border()
            {
                Background = StickyBarBg,
                BorderBrush = StickyBarBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 8, 0, 0),
                Child = layout
            };
        }

        /// <summary>
        /// Creates a solid brush and freezes it. A frozen brush is read-only, so one instance can
        /// be shared by every control built here and used from any thread.
        /// </summary>
        private static SolidColorBrush FrozenBrush(byte red, byte green, byte blue)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// These shared brushes are initialised when the class is first used, before any factory
        /// method runs, so GetToggleSwitchTemplate and the builders can use them directly. Each one
        /// is frozen, and any attempt to change it throws.
        /// </summary>
        private static readonly SolidColorBrush ThumbInk = FrozenBrush(51, 65, 85);
        private static readonly SolidColorBrush ThumbLine = FrozenBrush(203, 213, 225);
        private static readonly SolidColorBrush ThumbFaint = FrozenBrush(226, 232, 240);
        private static readonly SolidColorBrush ThumbNumber = FrozenBrush(148, 163, 184);
        /// <summary>
        /// Track colors for a switch that is off and for an off switch under the pointer. The on
        /// colors come from FormKit.PrimaryBrush and ModernShellTheme.PrimaryHover in the template
        /// triggers.
        /// </summary>
        private static readonly SolidColorBrush SwitchOffTrackBrush = FrozenBrush(203, 213, 225);
        private static readonly SolidColorBrush SwitchOffHoverBrush = FrozenBrush(148, 163, 184);
        /// <summary>
        /// One background, border and text brush for each scope shown by CreateScopeBadge. The
        /// Company set is also used for any scope value other than Machine or User.
        /// </summary>
        private static readonly SolidColorBrush ScopeCompanyBg = FrozenBrush(239, 246, 255);
        private static readonly SolidColorBrush ScopeCompanyBorder = FrozenBrush(191, 219, 254);
        private static readonly SolidColorBrush ScopeCompanyText = FrozenBrush(29, 78, 216);
        private static readonly SolidColorBrush ScopeMachineBg = FrozenBrush(240, 253, 244);
        private static readonly SolidColorBrush ScopeMachineBorder = FrozenBrush(187, 247, 208);
        private static readonly SolidColorBrush ScopeMachineText = FrozenBrush(21, 128, 61);
        private static readonly SolidColorBrush ScopeUserBg = FrozenBrush(245, 243, 255);
        private static readonly SolidColorBrush ScopeUserBorder = FrozenBrush(221, 214, 254);
        private static readonly SolidColorBrush ScopeUserText = FrozenBrush(109, 40, 217);
        private static readonly SolidColorBrush SegmentTrackBg = FrozenBrush(241, 245, 249);
        private static readonly SolidColorBrush RowHoverBg = FrozenBrush(248, 250, 252);
        private static readonly SolidColorBrush StickyBarBg = FrozenBrush(255, 251, 235);
        private static readonly SolidColorBrush StickyBarBorder = FrozenBrush(252, 211, 77);
    }
}
