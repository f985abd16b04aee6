/*
 * Shows one ready-mix concrete dispatch as a printable delivery ticket, looked up by the dispatch
 * id given to the constructor. The constructor sets window properties and then calls BuildUi,
 * which lays out a bottom action bar and a scrolling area, and asks ConcreteDispatchService for
 * the dispatch row. If a row is found, BuildTicketCard turns its columns into a card of labelled
 * sections: header, customer and site, product, mix, times, notes and signatures. The card is kept
 * in _ticketCard so the print handler can send exactly that visual to the printer. If the row is
 * missing, a message is shown instead and printing does nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App;
using RalveDor.AppClasses.Workshop;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Workshop
{
    /// <summary>
    /// A right-to-left dialog built entirely in code. All content is created once, when the dialog
    /// is constructed, and is not refreshed afterwards.
    /// </summary>
    public sealed class ConcreteDeliveryTicketDialog : Window
    {
        /// <summary>
        /// Key of the dispatch record to display. It is fixed for the dialog's lifetime and read
        /// only by BuildUi.
        /// </summary>
        private readonly long _dispatchId;
        /// <summary>
        /// Each dialog creates its own service instance, which is used for the single lookup in
        /// BuildUi.
        /// </summary>
        private readonly ConcreteDispatchService _service = new ConcreteDispatchService();
        /// <summary>
        /// Set only when the dispatch row is found. It stays null otherwise, and OnPrintClick
        /// checks for that before printing.
        /// </summary>
        private Border _ticketCard;

        /// <summary>
        /// Window properties are set before BuildUi so that the font, background and flow direction
        /// are already in place when the child controls are created and inherit them.
        /// </summary>
        public ConcreteDeliveryTicketDialog(long dispatchId)
        {
            _dispatchId = dispatchId;
            Title = "بطاقة تسليم الخرسانة الجاهزة";
            Width = 840;
            Height = 720;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();

            // Builds the whole visual tree, including the database lookup, synchronously in the
            // constructor.
            BuildUi();
        }

        private void BuildUi()
        {
            // The DockPanel becomes the window's only content. The bottom bar is docked first, and
            // the scroll viewer added last fills the remaining space.
            var host = new DockPanel { Margin = new Thickness(16) };
            Content = host;

            var actionsBar = new Border
            {
                Background = FormKit.SurfaceBrush(),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 12, 0, 0)
            };
            // Docking to the bottom must be set before the bar is added to host. The bar has to be
            // added before the scroll viewer so that the scroll viewer, as the last child, gets
            // the leftover area.
            DockPanel.SetDock(actionsBar, Dock.Bottom);

            var actionsPanel = new DockPanel();
            actionsBar.Child = actionsPanel;

            // أزرار الإجراء
            var btnPrint = FormKit.PrimaryButton("طباعة البطاقة", 0);
            btnPrint.Padding = new Thickness(24, 8, 24, 8);
            btnPrint.Click += OnPrintClick;
            // The two buttons are docked to opposite sides of the bar. Because the window flows
            // right to left, the panel's layout is mirrored.
            DockPanel.SetDock(btnPrint, Dock.Right);
            actionsPanel.Children.Add(btnPrint);

            var btnClose = FormKit.GhostButton("إغلاق", 0);
            btnClose.Click += OnClose;
            DockPanel.SetDock(btnClose, Dock.Left);
            actionsPanel.Children.Add(btnClose);

            // Added before the scroll viewer. Reordering these two Add calls would make the action
            // bar the filling child.
            host.Children.Add(actionsBar);

            // Horizontal scrolling is disabled so the card is measured against the window width
            // and wraps, while tall tickets scroll vertically.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            host.Children.Add(scroll);

            // One lookup per dialog. The returned DataRow supplies every field read by
            // BuildTicketCard, by column name.
            var row = _service.GetDispatchById(_dispatchId);
            // No matching dispatch: the scroll area shows an error text instead of a card.
            if (row == null)
            {
                scroll.Content = new TextBlock
                {
                    Text = "لم يتم العثور على بطاقة التسليم.",
                    Foreground = FormKit.DangerBrush(),
                    FontSize = 14,
                    Margin = new Thickness(20)
                };
                // Returning here leaves _ticketCard null, so the print button remains clickable
                // but prints nothing.
                return;
            }

            // The same Border instance is both displayed and printed, so what is printed matches
            // what is on screen.
            _ticketCard = BuildTicketCard(row);
            scroll.Content = _ticketCard;
        }

        /// <summary>
        /// Reads the dispatch row column by column and stacks the ticket's sections top to bottom
        /// in one StackPanel. Nullable database columns are checked against DBNull before
        /// conversion. Text columns go through Convert.ToString, which turns DBNull into an empty
        /// string that the cell helpers then show as a dash.
        /// </summary>
        private Border BuildTicketCard(System.Data.DataRow row)
        {
            // MaxWidth caps the card at 760 inside the 840-wide window, so widening the window
            // does not stretch the printed ticket.
            var ticketCard = new Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(24),
                Margin = new Thickness(8),
                MaxWidth = 760
            };

            var cardContent = new StackPanel();
            ticketCard.Child = cardContent;

            // رأس البطاقة
            var header = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            // The company block takes all remaining width (star column), and the ticket-number box
            // sizes to its own content (auto column).
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // معلومات الشركة
            var companyInfo = new StackPanel();
            // Uses the configured company name when the settings object and its value are present,
            // otherwise the fixed Arabic fallback.
            companyInfo.Children.Add(new TextBlock
            {
                Text = AppSettings2.Default?.ComName ?? "شركة الخرسانة الجاهزة",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.TextBrush()
            });
            companyInfo.Children.Add(new TextBlock
            {
                Text = "بطاقة تحميل خرسانة",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = FormKit.PrimaryBrush(),
                Margin = new Thickness(0, 4, 0, 0)
            });
            Grid.SetColumn(companyInfo, 0);
            header.Children.Add(companyInfo);

            // رقم البطاقة
            var ticketNumberPanel = new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 244, 248)),
                BorderBrush = FormKit.PrimaryBrush(),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 6, 12, 6)
            };
            var ticketNumberContent = new StackPanel();
            // The ticket number and dispatch serial are shown as raw strings. A DBNull value
            // produces an empty string, so only the label prefix appears.
            ticketNumberContent.Children.Add(new TextBlock
            {
                Text = "رقم البطاقة: " + Convert.ToString(row["ticket_number"]),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = FormKit.PrimaryBrush()
            });
            ticketNumberContent.Children.Add(new TextBlock
            {
                Text = "سجل التوقيت: " + Convert.ToString(row["dispatch_serial"]),
                FontSize = 11,
                Foreground = FormKit.MutedBrush(),
                Margin = new Thickness(0, 2, 0, 0)
            });
            ticketNumberPanel.Child = ticketNumberContent;
            Grid.SetColumn(ticketNumberPanel, 1);
            header.Children.Add(ticketNumberPanel);

            cardContent.Children.Add(header);

            // فاصل
            cardContent.Children.Add(new Separator { Margin = new Thickness(0, 0, 0, 16), Background = FormKit.LineBrush() });

            // معلومات العميل والموقع
            var customerSection = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            // A two-column by three-row grid. Each AddInfoCell call passes the column first and
            // the row second.
            customerSection.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            customerSection.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            customerSection.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            customerSection.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            customerSection.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            AddInfoCell(customerSection, 0, 0, "العميل", Convert.ToString(row["customer_name"]));
            AddInfoCell(customerSection, 1, 0, "الهاتف", Convert.ToString(row["customer_phone"]));

            AddInfoCell(customerSection, 0, 1, "الموقع", Convert.ToString(row["site_name"]));
            // Example: a stored 2024-03-05 14:30 renders as "2024-03-05 02:30 PM", with the AM/PM
            // designator taken from the current culture. A null value shows a dash.
            string reqTime = row["requested_delivery_at"] != DBNull.Value ? Convert.ToDateTime(row["requested_delivery_at"]).ToString("yyyy-MM-dd hh:mm tt") : "—";
            AddInfoCell(customerSection, 1, 1, "وقت التسليم", reqTime);

            string siteAddr = Convert.ToString(row["site_address"]);
            string siteNotes = Convert.ToString(row["site_notes"]);
            // Notes are appended only when non-empty. Example: address "Block 4" and notes "gate
            // B" give "Block 4 — gate B". If both are empty the cell shows a dash.
            string fullAddr = string.IsNullOrEmpty(siteNotes) ? siteAddr : siteAddr + " — " + siteNotes;
            AddInfoCell(customerSection, 0, 2, "العنوان", string.IsNullOrWhiteSpace(fullAddr) ? "—" : fullAddr);
            // The driver cell shows whatever WorkshopCodeNames.Arabic returns for the
            // driver_user_id text, not the raw id.
            AddInfoCell(customerSection, 1, 2, "السائق", WorkshopCodeNames.Arabic(Convert.ToString(row["driver_user_id"])));
            cardContent.Children.Add(customerSection);

            // المنتج والكمية
            var productSection = new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 250, 252)),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 16)
            };
            var productGrid = new Grid();
            // Relative widths 1.4, 1.0, 1.0 and 1.2 sum to 4.6, so the product name column gets
            // about 30% of the row and the code column about 22%.
            productGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
            productGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            productGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            productGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });

            AddProductCell(productGrid, 0, "المنتج", Convert.ToString(row["product_name"]), FormKit.TextBrush(), 13);
            AddProductCell(productGrid, 1, "الكود", Convert.ToString(row["product_code"]), FormKit.PrimaryBrush(), 14);

            // A null volume is shown as zero. Example: 7.5 formats with N2 as "7.50 م³", and null
            // gives "0.00 م³".
            decimal volume = row["delivery_volume"] != DBNull.Value ? Convert.ToDecimal(row["delivery_volume"]) : 0m;
            AddProductCell(productGrid, 2, "الكمية", string.Format("{0:N2} م³", volume), new SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 149, 106)), 16);

            // Example: 12.50 with "#.##" renders as "12.5 سم". A null value shows a dash.
            string slump = row["slump_cm"] != DBNull.Value ? Convert.ToDecimal(row["slump_cm"]).ToString("#.##") + " سم" : "—";
            AddProductCell(productGrid, 3, "السلامة", slump, FormKit.TextBrush(), 13);

            productSection.Child = productGrid;
            cardContent.Children.Add(productSection);

            // نسبة الخلط
            var mixSection = new Border
            {
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 16)
            };
            var mixGrid = new Grid();
            mixGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            mixGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            mixGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The cement and sand ratio columns are joined with a colon, for example 1 and 3 give
            // "1:3", and mix_notes is appended after a dash when present.
            string mixRatio = Convert.ToString(row["cement_ratio"]) + ":" + Convert.ToString(row["sand_ratio"]);
            string mixNotes = Convert.ToString(row["mix_notes"]);
            if (!string.IsNullOrEmpty(mixNotes))
            {
                mixRatio = mixRatio + " — " + mixNotes;
            }
            AddInfoCell(mixGrid, 0, 0, "نسبة الخلط", mixRatio);
            AddInfoCell(mixGrid, 1, 0, "النوع", Convert.ToString(row["mix_type"]));
            decimal water = row["additional_water"] != DBNull.Value ? Convert.ToDecimal(row["additional_water"]) : 0m;
            // Water is shown only when it is greater than zero. Zero, negative or null values all
            // display a dash.
            AddInfoCell(mixGrid, 2, 0, "مياه إضافية", water > 0 ? string.Format("{0:N2} لتر", water) : "—");

            mixSection.Child = mixGrid;
            cardContent.Children.Add(mixSection);

            // الأوقات
            var timesSection = new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(252, 252, 253)),
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 16)
            };
            var timesGrid = new Grid();
            timesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            timesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            timesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The three timestamps show only the time of day in 12-hour form. A timestamp that is
            // not yet set shows "--:--".
            string loadTime = row["load_started_at"] != DBNull.Value ? Convert.ToDateTime(row["load_started_at"]).ToString("hh:mm tt") : "--:--";
            string departTime = row["departed_at"] != DBNull.Value ? Convert.ToDateTime(row["departed_at"]).ToString("hh:mm tt") : "--:--";
            string deliveryTime = row["delivered_at"] != DBNull.Value ? Convert.ToDateTime(row["delivered_at"]).ToString("hh:mm tt") : "--:--";

            AddInfoCell(timesGrid, 0, 0, "بدء التحميل", loadTime);
            AddInfoCell(timesGrid, 1, 0, "المغادرة", departTime);
            AddInfoCell(timesGrid, 2, 0, "وصول الموقع", deliveryTime);

            timesSection.Child = timesGrid;
            cardContent.Children.Add(timesSection);

            // ملاحظات التسليم
            string deliveryNotes = Convert.ToString(row["delivery_notes"]);
            // The notes line is added only when there is visible text, so the card has no empty
            // gap otherwise.
            if (!string.IsNullOrWhiteSpace(deliveryNotes))
            {
                var notesText = new TextBlock
                {
                    Text = "ملاحظات التسليم: " + deliveryNotes,
                    Foreground = FormKit.MutedBrush(),
                    FontSize = 11,
                    Margin = new Thickness(0, 0, 0, 16)
                };
                cardContent.Children.Add(notesText);
            }

            // التوقيعات
            var signaturesSection = new Grid
            {
                Margin = new Thickness(0, 10, 0, 0)
            };
            signaturesSection.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            signaturesSection.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            signaturesSection.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Three equal-width signature blocks, each with a label, a blank line to sign on and a
            // caption.
            AddSignatureColumn(signaturesSection, 0, "توقيع العميل");
            AddSignatureColumn(signaturesSection, 1, "توقيع السائق");
            AddSignatureColumn(signaturesSection, 2, "توقيع المشرف");

            cardContent.Children.Add(signaturesSection);

            return ticketCard;
        }

        /// <summary>
        /// Adds a label and value pair stacked vertically into the given grid cell. Whitespace or
        /// empty values are replaced by a dash so a cell never looks blank. The caller must already
        /// have defined enough columns and rows, or WPF places the cell in the last one.
        /// </summary>
        private static void AddInfoCell(Grid panel, int col, int row, string label, string value)
        {
            var cell = new StackPanel { Margin = new Thickness(4, 4, 4, 4) };
            cell.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = FormKit.MutedBrush() });
            cell.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(value) ? "—" : value,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = FormKit.TextBrush(),
                Margin = new Thickness(0, 2, 0, 0)
            });
            Grid.SetColumn(cell, col);
            Grid.SetRow(cell, row);
            panel.Children.Add(cell);
        }

        /// <summary>
        /// Variant for the single-row product strip. It sets only the column, so every cell sits in
        /// row 0. It lets the caller choose colour and font size so the volume can stand out.
        /// </summary>
        private static void AddProductCell(Grid panel, int col, string label, string value, System.Windows.Media.Brush foreground, double fontSize)
        {
            var cell = new StackPanel { Margin = new Thickness(6, 2, 6, 2) };
            cell.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = FormKit.MutedBrush() });
            cell.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(value) ? "—" : value,
                FontSize = fontSize,
                FontWeight = FontWeights.Bold,
                Foreground = foreground,
                Margin = new Thickness(0, 3, 0, 0)
            });
            Grid.SetColumn(cell, col);
            panel.Children.Add(cell);
        }

        private static void AddSignatureColumn(Grid panel, int col, string label)
        {
            var container = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(10, 0, 10, 0)
            };
            container.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = FormKit.TextBrush(),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            container.Children.Add(new Border
            {
                BorderBrush = FormKit.LineBrush(),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Width = 140,
                Height = 35,
                Margin = new Thickness(0, 15, 0, 0)
            });
            container.Children.Add(new TextBlock
            {
                Text = "( التوقيع )",
                FontSize = 10,
                Foreground = FormKit.MutedBrush(),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0)
            });
            Grid.SetColumn(container, col);
            panel.Children.Add(container);
        }

        /// <summary>
        /// Opens the system print dialog and prints the displayed card. Any exception is logged and
        /// then reported to the user, so a printing failure does not close the dialog.
        /// </summary>
        private void OnPrintClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var printDlg = new System.Windows.Controls.PrintDialog();
                // ShowDialog returns a nullable bool. Comparing with true treats both cancel
                // (false) and null as "do not print".
                if (printDlg.ShowDialog() == true && _ticketCard != null)
                {
                    // PrintVisual renders the card's current on-screen visual. It is not re-laid
                    // out for the page size.
                    printDlg.PrintVisual(_ticketCard, "بطاقة تسليم الخرسانة الجاهزة");
                }
            }
            catch (Exception ex)
            {
                // The failure is logged first, then shown in an error dialog owned by this window.
                Models.DaqiqErrorHandling.TryLogException(ex, Models.DaqiqErrorCategory.Ui, "ConcreteDeliveryTicketDialog-Print", "Printing concrete delivery ticket failed.", null, "طباعة البطاقة", null, null, null, Models.DaqiqErrorSeverity.Error);
                MelroliaDialogs.ErrorFromException(this, "Melrolia", "طباعة البطاقة", "حدث خطأ أثناء طباعة البطاقة.", ex);
            }
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            // The dialog holds no state that needs saving, so closing only dismisses the window.
            Close();
        }
    }
}
