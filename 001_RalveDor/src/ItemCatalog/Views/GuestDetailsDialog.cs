/*
 * Collects a guest count and free-text notes for a reservation in a modal right-to-left window.
 * The constructor builds the layout in code. Save parses and trims both inputs, sets Guests and
 * Notes, and closes with DialogResult true. Cancel closes with false and leaves both properties
 * unset, so callers should read them only after ShowDialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using RalveDor.AppClasses.Restaurant;
using RalveDor.AppForms.WpfNative;
using Localization2;
using MessageBox = RalveDor.MessageBox;

namespace ItemCatalog.Views
{
    internal sealed class GuestDetailsDialog : System.Windows.Window
    {
        public int Guests { get; private set; }
        public string Notes { get; private set; }
        private readonly System.Windows.Controls.TextBox _guests = new System.Windows.Controls.TextBox { Text = UiStrings.RP(), FontSize = 14, Padding = new System.Windows.Thickness(8, 6, 8, 6), TextAlignment = System.Windows.TextAlignment.Center };
        private readonly System.Windows.Controls.TextBox _notes = new System.Windows.Controls.TextBox { FontSize = 14, Padding = new System.Windows.Thickness(8, 6, 8, 6) };

        public GuestDetailsDialog(string reservationNo)
        {
            Title = UiStrings.iHg() + reservationNo;
            Width = 380; SizeToContent = System.Windows.SizeToContent.Height;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            Background = System.Windows.Media.Brushes.White; ShowInTaskbar = false;
            System.Windows.Documents.TextElement.SetFontFamily(this, FormKit.UiFont());
            var root = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20) };
            root.Children.Add(Caption(UiStrings.iHH())); root.Children.Add(_guests);
            // Overrides Caption's default margin to put 12 units of space above the notes caption,
            // separating it from the guests box.
            var notesCaption = Caption(UiStrings.iHh()); notesCaption.Margin = new System.Windows.Thickness(0, 12, 0, 4);
            root.Children.Add(notesCaption); root.Children.Add(_notes);
            var btnPanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new System.Windows.Thickness(0, 18, 0, 0) };
            var cancel = FormKit.OutlineActionButton(UiStrings.aI(), 92, false); cancel.Click += (s, e) => { DialogResult = false; Close(); };
            var save = FormKit.ActionButton(UiStrings.EUz(), FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 100);
            save.Margin = new System.Windows.Thickness(8, 0, 0, 0);
            // Parsing is lenient: TryParse leaves g at 0 when the trimmed text is not an integer,
            // and Math.Max clamps negatives. So "abc" and "-3" both give Guests = 0, while " 5 "
            // gives 5. A null Text falls back to EmptyValueText before Trim is called.
            save.Click += (s, e) => { int.TryParse((_guests.Text ?? UiStrings.EmptyValueText()).Trim(), out int g); Guests = Math.Max(0, g); Notes = (_notes.Text ?? UiStrings.EmptyValueText()).Trim(); DialogResult = true; Close(); };
            btnPanel.Children.Add(cancel); btnPanel.Children.Add(save); root.Children.Add(btnPanel);
            Content = root;
            // Deferred to Loaded so the box is part of the displayed window when it takes focus;
            // SelectAll lets typing replace the prefilled text.
            Loaded += (s, e) => { _guests.Focus(); _guests.SelectAll(); };
        }

        private static System.Windows.Controls.TextBlock Caption(string t) => new System.Windows.Controls.TextBlock { Text = t, FontSize = 12.5, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = FormKit.MutedBrush(), Margin = new System.Windows.Thickness(0, 0, 0, 4) };
    }
}
