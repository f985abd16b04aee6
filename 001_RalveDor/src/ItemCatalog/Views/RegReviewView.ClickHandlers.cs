/*
 * Routes the review view's button clicks to its actions on the selected row: toggling details,
 * opening, printing, showing attachments and copying its code. It also builds the label and value
 * rows shown in the details header panel.
 */
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;

namespace ItemCatalog.Views;

 internal sealed partial class RegReviewView : System.Windows.Controls.UserControl
 {
     private void OnCloseDetailsClicked(object? sender, RoutedEventArgs e)
     {
         ToggleDetailsVisibility();
     }

     private void OnOpenRegClicked(object? sender, RoutedEventArgs e)
     {
         OpenSelectedReg();
     }

     private void OnPrintClicked(object? sender, RoutedEventArgs e)
     {
         PrintSelectedReg();
     }

     private void OnDetailsAttachmentsClicked(object? sender, RoutedEventArgs e)
     {
         OpenSelectedAttachments();
     }

     private void OnCopyRegHeadCodeClicked(object? sender, RoutedEventArgs e)
     {
         // With no row selected, the `?.` passes null as the text.
         CopyTextToClipboard(SelectedRow?.RegHeadCode, Localization2.UiStrings.FFM());
     }

     private void AddDetailRow(string label, string? value)
     {
         // Null, empty or blank values add no row, so no label appears without a value.
         if (string.IsNullOrWhiteSpace(value))
             return;

         var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
         // The fixed 100-unit label width lines values up in one column across rows.
         row.Children.Add(new System.Windows.Controls.TextBlock
         {
             Text = label,
             Foreground = FormKit.MutedBrush(),
             Width = 100,
             FontSize = 12,
         });
         // As the DockPanel's last child, the value fills the remaining width and wraps within it.
         row.Children.Add(new System.Windows.Controls.TextBlock
         {
             Text = value,
             Foreground = FormKit.TextBrush(),
             FontSize = 12,
             TextWrapping = TextWrapping.Wrap,
         });
         // Rows stack in the order the calls are made.
         _detailsHeaderPanel.Children.Add(row);
     }
 }
