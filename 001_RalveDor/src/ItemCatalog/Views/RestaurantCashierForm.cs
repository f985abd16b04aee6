/*
 * Small modal WPF dialogs for a restaurant cashier screen, each building its controls in code
 * inside its constructor with right-to-left layout and the shared FormKit styling. A caller opens
 * one with ShowDialog and, when it returns true, reads the result properties the dialog filled
 * just before closing. TableSelectionWindow picks a table (and its open session),
 * CustomerInfoWindow gathers customer details, DiscountWindow returns a discount kind and value,
 * and NoteWindow returns a trimmed note. ErrorDialogHelper routes exceptions either to a warning,
 * to a logged error dialog, or to OpenShiftWindow, which creates a cashier shift itself instead of
 * returning a value. SalesSummary is a passive bag of report figures and tables.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ItemCatalog.Views;
using App;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using RalveDor.AppClasses.Restaurant;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models.AccApp;
using RalveDor.Models;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = RalveDor.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridCell = System.Windows.Controls.DataGridCell;
using TextBox = System.Windows.Controls.TextBox;

namespace ItemCatalog.Views
{
    /// <summary>
    /// Shows every table that passes the filter as a clickable card, coloured by occupancy.
    /// Clicking a card records that table and closes with DialogResult true. Escape closes with
    /// false. Both paths set DialogResult, so the window must be opened with ShowDialog: WPF throws
    /// when DialogResult is set on a window shown modelessly.
    /// </summary>
    internal sealed class TableSelectionWindow : System.Windows.Window
    {
        /// <summary>
        /// Stays 0 unless a card was clicked, so callers should check the ShowDialog result before
        /// using it.
        /// </summary>
        public int SelectedTableId { get; private set; }
        /// <summary>
        /// Copied from the clicked table's OpenSessionID at click time. It is not re-read later.
        /// </summary>
        public long SelectedSessionId { get; private set; }

        /// <summary>
        /// excludedTableId removes one table from the list, for example the table an order is being
        /// moved away from. A null title falls back to the localized default.
        /// </summary>
        public TableSelectionWindow(AvailabilityFilter filter = AvailabilityFilter.Any, int excludedTableId = 0, string title = null)
        {
            Title = title ?? Localization2.UiStrings.iII();
            Width = 520;
            Height = 420;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            Background = FormKit.SoftBackgroundBrush();
            ShowInTaskbar = false;
            TextElement.SetFontFamily(this, FormKit.UiFont());

            System.Windows.Controls.WrapPanel wrap = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(16) };
            try
            {
                // Tables are read once, at construction. Occupancy changes made while the dialog
                // is open are not reflected in the cards.
                foreach (RestaurantTableInfo tableInfo in MelroliaRestaurantTableService.GetTables(false))
                {
                    // A table is shown only if all three tests pass. With FreeOnly, an occupied
                    // table fails the second test. With BusyOnly, a free table fails the third.
                    // With Any, only the excluded id is dropped.
                    if (tableInfo.TableID != excludedTableId && (filter != AvailabilityFilter.FreeOnly || !tableInfo.IsOccupied) && (filter != AvailabilityFilter.BusyOnly || tableInfo.IsOccupied))
                    {
                        // The click handler below captures this local, so each card reports its
                        // own table's id and session.
                        RestaurantTableInfo restaurantTableInfo = tableInfo;
                        System.Windows.Controls.StackPanel stackPanel = new System.Windows.Controls.StackPanel();
                        stackPanel.Children.Add(new System.Windows.Controls.TextBlock
                        {
                            Text = restaurantTableInfo.TableName,
                            FontSize = 14.0,
                            FontWeight = System.Windows.FontWeights.Bold,
                            Foreground = FormKit.TextBrush()
                        });
                        // Status line: occupied tables get the busy text in amber, free tables get
                        // the free text in the success colour.
                        stackPanel.Children.Add(new System.Windows.Controls.TextBlock
                        {
                            Text = restaurantTableInfo.IsOccupied ? Localization2.UiStrings.iIi() : Localization2.UiStrings.hsA(),
                            FontSize = 11.5,
                            FontWeight = System.Windows.FontWeights.SemiBold,
                            Foreground = restaurantTableInfo.IsOccupied ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 83, 9)) : FormKit.SuccessBrush(),
                            Margin = new System.Windows.Thickness(0.0, 3.0, 0.0, 0.0)
                        });
                        // Fixed 110-wide card whose fill and border colours follow the same
                        // occupied/free split as the status text.
                        System.Windows.Controls.Border border = new System.Windows.Controls.Border
                        {
                            Width = 110.0,
                            CornerRadius = new System.Windows.CornerRadius(10.0),
                            Background = restaurantTableInfo.IsOccupied ? (System.Windows.Media.Brush)new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 251, 235)) : (System.Windows.Media.Brush)new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 253, 244)),
                            BorderBrush = restaurantTableInfo.IsOccupied ? (System.Windows.Media.Brush)new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(253, 230, 138)) : (System.Windows.Media.Brush)new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(187, 247, 208)),
                            BorderThickness = new System.Windows.Thickness(1.2),
                            Padding = new System.Windows.Thickness(10.0, 8.0, 10.0, 8.0),
                            Margin = new System.Windows.Thickness(0.0, 0.0, 8.0, 8.0),
                            Cursor = System.Windows.Input.Cursors.Hand,
                            Child = stackPanel
                        };
                        // Reacts on mouse-up, not mouse-down, so a press that is dragged off the
                        // card does not select it.
                        border.MouseLeftButtonUp += (sender, _) =>
                        {
                            SelectedTableId = restaurantTableInfo.TableID;
                            SelectedSessionId = restaurantTableInfo.OpenSessionID;
                            // Assigning DialogResult on a modal window already closes it. The
                            // explicit Close keeps the two exit paths uniform.
                            DialogResult = true;
                            Close();
                        };
                        wrap.Children.Add(border);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while loading or building the cards is logged under the UI category
                // instead of propagating. The dialog still opens, with an error message in place
                // of the cards.
                string logReference = MelroliaErrorHandling.LogException(ex, MelroliaErrorCategory.Ui, Localization2.UiStrings.iIJ(), Localization2.UiStrings.iHw(), null, Localization2.UiStrings.iIj());
                string newValue = MelroliaErrorHandling.ToUserFriendlyMessage(ex, Localization2.UiStrings.iIK(), MelroliaErrorCategory.Ui);
                wrap.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(logReference) ? newValue : newValue + Environment.NewLine + Localization2.UiStrings.oU() + logReference,
                    Foreground = FormKit.DangerBrush(),
                    TextWrapping = System.Windows.TextWrapping.Wrap
                });
            }
            // The wrap panel grows downward with the table count. The scroll viewer shows a
            // vertical bar only when the cards overflow the 420-high window.
            Content = new System.Windows.Controls.ScrollViewer
            {
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                Content = wrap
            };
            // Handled at the preview (tunnelling) stage so Escape reaches the window before any
            // child control can consume it.
            PreviewKeyDown += OnPreviewKeyDown;
        }

        /// <summary>
        /// Only Escape is acted on. Every other key passes through untouched.
        /// </summary>
        private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
                return;
            DialogResult = false;
            Close();
        }
    }

    /// <summary>
    /// Collects customer name, phone and address for an order. The title, labels and required
    /// fields depend on the order kind passed in.
    /// </summary>
    internal sealed class CustomerInfoWindow : System.Windows.Window
    {
        /// <summary>
        /// Kept for Confirm, whose validation rule differs by kind.
        /// </summary>
        private readonly RestaurantOrderKind _kind;
        private readonly TextBox _name = new TextBox
        {
            FontSize = 14.0,
            Padding = new System.Windows.Thickness(8.0, 6.0, 8.0, 6.0)
        };
        private readonly TextBox _phone = new TextBox
        {
            FontSize = 14.0,
            Padding = new System.Windows.Thickness(8.0, 6.0, 8.0, 6.0)
        };
        /// <summary>
        /// Multi-line field: Enter inserts a line break rather than doing anything else, and text
        /// wraps with a scroll bar once it exceeds the minimum height.
        /// </summary>
        private readonly TextBox _address = new TextBox
        {
            FontSize = 14.0,
            Padding = new System.Windows.Thickness(8.0, 6.0, 8.0, 6.0),
            AcceptsReturn = true,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            MinHeight = 52.0,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
        };

        /// <summary>
        /// Null until a successful Confirm, which sets it to the trimmed name.
        /// </summary>
        public string CustomerName { get; private set; }

        public string CustomerPhone { get; private set; }

        public string DeliveryAddress { get; private set; }

        /// <summary>
        /// The three strings prefill the fields. A null input becomes empty text, so the fields
        /// never hold null from this constructor.
        /// </summary>
        public CustomerInfoWindow(RestaurantOrderKind kind, string name, string phone, string address)
        {
            _kind = kind;
            // AppDelivery gets its own title and label set. Every other kind, including Delivery,
            // shares the second set.
            Title = kind == RestaurantOrderKind.AppDelivery ? Localization2.UiStrings.iIL() : Localization2.UiStrings.iIk();
            Width = 400.0;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            Background = System.Windows.Media.Brushes.White;
            ShowInTaskbar = false;
            TextElement.SetFontFamily(this, FormKit.UiFont());
            _name.Text = name ?? string.Empty;
            _phone.Text = phone ?? string.Empty;
            _address.Text = address ?? string.Empty;
            System.Windows.Controls.StackPanel stackPanel = new System.Windows.Controls.StackPanel
            {
                Margin = new System.Windows.Thickness(20.0)
            };
            // The first label has no top margin. The following labels pass 12 to separate them
            // from the field above.
            stackPanel.Children.Add(CreateLabel(kind == RestaurantOrderKind.AppDelivery ? Localization2.UiStrings.iIM() : Localization2.UiStrings.iIl()));
            stackPanel.Children.Add(_name);
            stackPanel.Children.Add(CreateLabel(kind == RestaurantOrderKind.AppDelivery ? Localization2.UiStrings.iIN() : Localization2.UiStrings.iIm(), 12.0));
            stackPanel.Children.Add(_phone);
            stackPanel.Children.Add(CreateLabel(kind == RestaurantOrderKind.AppDelivery ? Localization2.UiStrings.iIO() : Localization2.UiStrings.iIn(), 12.0));
            stackPanel.Children.Add(_address);
            System.Windows.Controls.StackPanel stackPanel2 = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new System.Windows.Thickness(0.0, 18.0, 0.0, 0.0)
            };
            // The button row is left-aligned, which under right-to-left flow places it on the
            // opposite side from the labels' start.
            Button cancelButton = FormKit.OutlineActionButton(Localization2.UiStrings.aI(), 92.0, false);
            cancelButton.Click += OnCancelClick;
            Button okButton = FormKit.ActionButton(Localization2.UiStrings.alC(), FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 100.0);
            okButton.Margin = new System.Windows.Thickness(8.0, 0.0, 0.0, 0.0);
            okButton.Click += OnOkClick;
            stackPanel2.Children.Add(cancelButton);
            stackPanel2.Children.Add(okButton);
            stackPanel.Children.Add(stackPanel2);
            Content = stackPanel;
            Loaded += OnLoaded;
        }

        /// <summary>
        /// A non-blank name is always required. Phone and address are additionally required only
        /// for Delivery, not for AppDelivery. Example: kind Delivery, name "Sam", blank phone →
        /// warning, window stays open. The same input with AppDelivery is accepted.
        /// </summary>
        private void Confirm()
        {
            if (string.IsNullOrWhiteSpace(_name.Text) || _kind == RestaurantOrderKind.Delivery && (string.IsNullOrWhiteSpace(_phone.Text) || string.IsNullOrWhiteSpace(_address.Text)))
            {
                // The warning text names the extra Delivery requirements when that kind is active.
                // Otherwise it asks only for the name.
                MessageBox.Show(_kind == RestaurantOrderKind.Delivery ? Localization2.UiStrings.iIP() : Localization2.UiStrings.iIo(), Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            else
            {
                // Values are trimmed on the way out, so surrounding spaces typed by the user are
                // not stored.
                CustomerName = _name.Text.Trim();
                CustomerPhone = (_phone.Text ?? string.Empty).Trim();
                DeliveryAddress = (_address.Text ?? string.Empty).Trim();
                DialogResult = true;
                Close();
            }
        }

        /// <summary>
        /// Shared label style. top sets the gap above the label, and the fixed 4 below keeps it
        /// close to its field.
        /// </summary>
        private static System.Windows.Controls.TextBlock CreateLabel(string text, double top = 0.0) => new System.Windows.Controls.TextBlock
        {
            Text = text,
            FontSize = 12.5,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = FormKit.MutedBrush(),
            Margin = new System.Windows.Thickness(0.0, top, 0.0, 4.0)
        };

        /// <summary>
        /// DialogResult false leaves the result properties unset, so callers must not read them
        /// after cancel.
        /// </summary>
        private void OnCancelClick(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Clicking OK runs the same validation as Confirm. Nothing is stored unless validation
        /// passes.
        /// </summary>
        private void OnOkClick(object sender, System.Windows.RoutedEventArgs e) => Confirm();

        /// <summary>
        /// Runs after layout so Focus succeeds. Selecting all lets typing replace a prefilled name
        /// at once.
        /// </summary>
        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            _name.Focus();
            _name.SelectAll();
        }
    }

    /// <summary>
    /// Shared exception handling for the cashier dialogs: detection of the open-shift condition,
    /// plus warning or logged-error display.
    /// </summary>
    internal static class ErrorDialogHelper
    {
        /// <summary>
        /// Returns false, showing nothing, when the exception is null or its message lacks the
        /// localized marker text. Otherwise it shows OpenShiftWindow modally and returns true only
        /// if a shift was actually opened (a null or false ShowDialog result becomes false).
        /// </summary>
        public static bool TryOpenShiftPrompt(
          Exception exception,
          System.Windows.DependencyObject source,
          int userId)
        {
            if (exception == null || !(exception.Message ?? string.Empty).Contains(Localization2.UiStrings.iIp()))
                return false;
            OpenShiftWindow window = new OpenShiftWindow(userId);
            // A null source means the shift dialog has no owner and just centres by default.
            System.Windows.Window window1 = source == null ? (System.Windows.Window)null : System.Windows.Window.GetWindow(source);
            // Owner is set only to a window that is already loaded, because WPF rejects an owner
            // that has not been shown.
            if (window1 != null && window1.IsLoaded && window1 != window)
                window.Owner = window1;
            return window.ShowDialog().GetValueOrDefault();
        }

        /// <summary>
        /// Chooses between two displays. A validation exception becomes a plain warning. Anything
        /// else is converted to a friendly message, logged under the Business category with the
        /// given context, and shown as an error dialog.
        /// </summary>
        public static void ShowError(
          Exception exception,
          System.Windows.DependencyObject source,
          string title,
          string fallbackMessage,
          string context)
        {
            if (MelroliaErrorHandling.IsUserFacingValidation(exception))
            {
                // The same marker text that TryOpenShiftPrompt looks for is removed from the
                // message, and the remainder is trimmed before display.
                MelroliaDialogs.Warn(source, title, (exception.Message ?? string.Empty).Replace(Localization2.UiStrings.iIp(), string.Empty).Trim());
            }
            else
            {
                // The friendly message is computed first so it can be stored with the log entry
                // and shown to the user unchanged.
                string friendlyMessage = MelroliaErrorHandling.ToUserFriendlyMessage(exception, fallbackMessage, MelroliaErrorCategory.Business);
                string logReference = MelroliaErrorHandling.LogException(exception, MelroliaErrorCategory.Business, context, Localization2.UiStrings.aJp(), null, friendlyMessage);
                // The log reference is appended only when logging returned a non-blank value. The
                // exception itself is handed to the dialog as well.
                MelroliaDialogs.ErrorFromException(source, title, friendlyMessage + (string.IsNullOrWhiteSpace(logReference) ? string.Empty : Environment.NewLine + Localization2.UiStrings.oU() + logReference), Localization2.UiStrings.iIQ(), exception);
            }
        }
    }

    /// <summary>
    /// Asks for an opening amount and notes, then creates a POS shift for the given user and the
    /// configured cash box. Success closes the window with DialogResult true. There is no result
    /// property; the created shift is the effect.
    /// </summary>
    internal sealed class OpenShiftWindow : System.Windows.Window
    {
        private readonly int _userId;
        /// <summary>
        /// Prefilled with localized default text, which OnLoaded selects so the first keystroke
        /// replaces it.
        /// </summary>
        private readonly TextBox _opening = new TextBox
        {
            Text = Localization2.UiStrings.RP(),
            FontSize = 15.0,
            Padding = new System.Windows.Thickness(9.0, 7.0, 9.0, 7.0),
            TextAlignment = System.Windows.TextAlignment.Center
        };
        private readonly TextBox _notes = new TextBox
        {
            FontSize = 14.0,
            Padding = new System.Windows.Thickness(8.0, 6.0, 8.0, 6.0)
        };

        /// <summary>
        /// userId is stored for OpenShift. The cash box is not passed in; it is read from settings
        /// at the moment of opening.
        /// </summary>
        public OpenShiftWindow(int userId)
        {
            _userId = userId;
            Title = Localization2.UiStrings.iIq();
            Width = 380.0;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            Background = System.Windows.Media.Brushes.White;
            ShowInTaskbar = false;
            TextElement.SetFontFamily(this, FormKit.UiFont());
            System.Windows.Controls.StackPanel stackPanel = new System.Windows.Controls.StackPanel
            {
                Margin = new System.Windows.Thickness(20.0)
            };
            stackPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.iIR(),
                FontSize = 12.5,
                Foreground = FormKit.MutedBrush(),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0.0, 0.0, 0.0, 12.0)
            });
            stackPanel.Children.Add(CreateLabel(Localization2.UiStrings.iIr()));
            stackPanel.Children.Add(_opening);
            stackPanel.Children.Add(CreateLabel(Localization2.UiStrings.iHh(), 12.0));
            stackPanel.Children.Add(_notes);
            System.Windows.Controls.StackPanel stackPanel2 = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new System.Windows.Thickness(0.0, 18.0, 0.0, 0.0)
            };
            Button cancelButton = FormKit.OutlineActionButton(Localization2.UiStrings.aI(), 92.0, false);
            cancelButton.Click += OnCancelClick;
            Button openButton = FormKit.ActionButton(Localization2.UiStrings.HgF(), FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 116.0);
            openButton.Margin = new System.Windows.Thickness(8.0, 0.0, 0.0, 0.0);
            openButton.Click += OnOpenClick;
            stackPanel2.Children.Add(cancelButton);
            stackPanel2.Children.Add(openButton);
            stackPanel.Children.Add(stackPanel2);
            Content = stackPanel;
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Any exception, whether from the negative-amount check or from CreateNewShift, is caught
        /// and shown as a warning. The window stays open so the user can correct the amount and
        /// retry.
        /// </summary>
        private void OpenShift()
        {
            try
            {
                decimal result;
                // Parsing uses the invariant culture with NumberStyles.Any, so "12.50" gives
                // 12.50, but "12,50" treats the comma as a thousands separator and gives 1250.
                // Text that does not parse leaves result at 0, and 0 passes the check below.
                decimal.TryParse((_opening.Text ?? string.Empty).Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out result);
                // Only a strictly negative amount is rejected. Zero is allowed.
                if (result < 0.0M)
                    throw new InvalidOperationException(Localization2.UiStrings.kd());
                // The cash box comes from application settings, so every shift opened here goes to
                // whichever box this installation is configured for.
                int accCashBoxId = AppSettings2.Default.AccCashBoxID;
                // DialogResult is set only after CreateNewShift returns. If it throws, the catch
                // below runs and the window stays open.
                RalveDor.AppForms.Invoice.PosShiftService.CreateNewShift(_userId, accCashBoxId, result, (_notes.Text ?? string.Empty).Trim(), false);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // The button caption doubles as the message box title. The UI-category friendly
                // text replaces the raw exception message.
                MessageBox.Show(MelroliaErrorHandling.ToUserFriendlyMessage(ex, Localization2.UiStrings.igw(), MelroliaErrorCategory.Ui), Localization2.UiStrings.HgF(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private static System.Windows.Controls.TextBlock CreateLabel(string text, double top = 0.0) => new System.Windows.Controls.TextBlock
        {
            Text = text,
            FontSize = 12.5,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = FormKit.MutedBrush(),
            Margin = new System.Windows.Thickness(0.0, top, 0.0, 4.0)
        };

        /// <summary>
        /// A cancel here means TryOpenShiftPrompt returns false to its caller.
        /// </summary>
        private void OnCancelClick(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void OnOpenClick(object sender, System.Windows.RoutedEventArgs e) => OpenShift();

        /// <summary>
        /// Focuses the amount box and selects its default text for direct overtyping.
        /// </summary>
        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            _opening.Focus();
            _opening.SelectAll();
        }
    }

    /// <summary>
    /// Edits an order discount coded as DiscountKind: 0 for none, 1 for percent, 2 for fixed
    /// amount. The Clear button appears only when a discount already exists.
    /// </summary>
    internal sealed class DiscountWindow : System.Windows.Window
    {
        private readonly RadioButton _rbPercent = new RadioButton
        {
            Content = Localization2.UiStrings.iIS(),
            FontSize = 13.5,
            IsChecked = true
        };
        private readonly RadioButton _rbAmount = new RadioButton
        {
            Content = Localization2.UiStrings.aXc(),
            FontSize = 13.5,
            Margin = new System.Windows.Thickness(16.0, 0.0, 0.0, 0.0)
        };
        private readonly TextBox _value = new TextBox
        {
            FontSize = 15.0,
            Padding = new System.Windows.Thickness(9.0, 7.0, 9.0, 7.0),
            TextAlignment = System.Windows.TextAlignment.Center
        };

        /// <summary>
        /// 1 when the percent radio is checked at apply time, otherwise 2. 0 after Clear, and also
        /// the untouched default after cancel.
        /// </summary>
        public int DiscountKind { get; private set; }

        /// <summary>
        /// Always greater than zero after Apply, and zero after Clear.
        /// </summary>
        public decimal DiscountValue { get; private set; }

        /// <summary>
        /// currentKind 2 preselects the amount radio. Any other value leaves percent checked. Any
        /// non-zero kind prefills the box with currentValue, using the localized format string.
        /// </summary>
        public DiscountWindow(
          int currentKind,
          decimal currentValue)
        {
            Title = Localization2.UiStrings.iIs();
            Width = 360.0;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            Background = System.Windows.Media.Brushes.White;
            ShowInTaskbar = false;
            TextElement.SetFontFamily(this, FormKit.UiFont());
            if (currentKind == 2)
                _rbAmount.IsChecked = true;
            if (currentKind != 0)
                _value.Text = currentValue.ToString(Localization2.UiStrings.Ku());
            System.Windows.Controls.StackPanel stackPanel = new System.Windows.Controls.StackPanel
            {
                Margin = new System.Windows.Thickness(20.0)
            };
            System.Windows.Controls.StackPanel stackPanel1 = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal
            };
            stackPanel1.Children.Add(_rbPercent);
            stackPanel1.Children.Add(_rbAmount);
            stackPanel.Children.Add(stackPanel1);
            _value.Margin = new System.Windows.Thickness(0.0, 12.0, 0.0, 0.0);
            stackPanel.Children.Add(_value);
            System.Windows.Controls.StackPanel stackPanel2 = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new System.Windows.Thickness(0.0, 18.0, 0.0, 0.0)
            };
            // With no existing discount there is nothing to clear, so the row starts with Cancel,
            // and Cancel's left margin drops to 0 to match.
            if (currentKind != 0)
            {
                Button button = FormKit.OutlineActionButton(Localization2.UiStrings.iIT(), 104.0, true);
                button.Click += OnClearClick;
                stackPanel2.Children.Add(button);
            }
            Button cancelButton = FormKit.OutlineActionButton(Localization2.UiStrings.aI(), 84.0, false);
            cancelButton.Margin = new System.Windows.Thickness(currentKind != 0 ? 8.0 : 0.0, 0.0, 0.0, 0.0);
            cancelButton.Click += OnCancelClick;
            Button applyButton = FormKit.ActionButton(Localization2.UiStrings.EIS(), FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 96.0);
            applyButton.Margin = new System.Windows.Thickness(8.0, 0.0, 0.0, 0.0);
            applyButton.Click += OnApplyClick;
            stackPanel2.Children.Add(cancelButton);
            stackPanel2.Children.Add(applyButton);
            stackPanel.Children.Add(stackPanel2);
            Content = stackPanel;
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Clear still returns DialogResult true, so callers must read DiscountKind (0) to tell a
        /// removal apart from an applied discount.
        /// </summary>
        private void OnClearClick(object sender, System.Windows.RoutedEventArgs e)
        {
            DiscountKind = 0;
            DiscountValue = 0.0M;
            DialogResult = true;
            Close();
        }

        private void OnCancelClick(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// The value must parse (invariant culture, any number style) and be strictly positive.
        /// Example: "10" with percent checked gives kind 1 and value 10. "0" or "abc" shows a
        /// warning and keeps the window open.
        /// </summary>
        private void OnApplyClick(object sender, System.Windows.RoutedEventArgs e)
        {
            decimal result;
            if (!decimal.TryParse((_value.Text ?? string.Empty).Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out result) || result <= 0.0M)
            {
                MessageBox.Show(Localization2.UiStrings.iIt(), Localization2.UiStrings.ItemNameHeader(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            else
            {
                // IsChecked is a nullable bool. A null value is treated as not checked, which
                // yields kind 2.
                DiscountKind = _rbPercent.IsChecked.GetValueOrDefault() ? 1 : 2;
                DiscountValue = result;
                DialogResult = true;
                Close();
            }
        }

        /// <summary>
        /// Focuses the value box and selects any prefilled value so typing replaces it.
        /// </summary>
        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            _value.Focus();
            _value.SelectAll();
        }
    }

    /// <summary>
    /// Single-line note editor with a caller-supplied title. Save, or Enter, returns the trimmed
    /// text. Cancel, or Escape, returns false.
    /// </summary>
    internal sealed class NoteWindow : System.Windows.Window
    {
        private readonly TextBox _note = new TextBox
        {
            FontSize = 14.0,
            Padding = new System.Windows.Thickness(8.0, 6.0, 8.0, 6.0)
        };

        /// <summary>
        /// Null until saved. After a save it is the trimmed text, possibly empty, which lets a
        /// caller clear a note.
        /// </summary>
        public string NoteText { get; private set; }

        /// <summary>
        /// A null note prefills as empty text.
        /// </summary>
        public NoteWindow(string title, string note)
        {
            Title = title;
            Width = 400.0;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            Background = System.Windows.Media.Brushes.White;
            ShowInTaskbar = false;
            TextElement.SetFontFamily(this, FormKit.UiFont());
            _note.Text = note ?? string.Empty;
            System.Windows.Controls.StackPanel stackPanel = new System.Windows.Controls.StackPanel
            {
                Margin = new System.Windows.Thickness(20.0)
            };
            stackPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = Localization2.UiStrings.iIU(),
                FontSize = 11.5,
                Foreground = FormKit.MutedBrush(),
                Margin = new System.Windows.Thickness(0.0, 0.0, 0.0, 6.0)
            });
            stackPanel.Children.Add(_note);
            System.Windows.Controls.StackPanel stackPanel2 = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new System.Windows.Thickness(0.0, 16.0, 0.0, 0.0)
            };
            Button cancelButton = FormKit.OutlineActionButton(Localization2.UiStrings.aI(), 92.0, false);
            cancelButton.Click += OnCancelClick;
            Button saveButton = FormKit.ActionButton(Localization2.UiStrings.HW(), FormKit.PrimaryBrush(), System.Windows.Media.Brushes.White, 96.0);
            saveButton.Margin = new System.Windows.Thickness(8.0, 0.0, 0.0, 0.0);
            saveButton.Click += OnSaveClick;
            stackPanel2.Children.Add(cancelButton);
            stackPanel2.Children.Add(saveButton);
            stackPanel.Children.Add(stackPanel2);
            Content = stackPanel;
            Loaded += OnLoaded;
            PreviewKeyDown += OnPreviewKeyDown;
        }

        private void OnCancelClick(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Shares its trimming and closing logic with the Enter branch of OnPreviewKeyDown.
        /// </summary>
        private void OnSaveClick(object sender, System.Windows.RoutedEventArgs e)
        {
            NoteText = (_note.Text ?? string.Empty).Trim();
            DialogResult = true;
            Close();
        }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            _note.Focus();
            _note.SelectAll();
        }

        /// <summary>
        /// Runs at the preview stage, before the text box sees the key. Escape closes with false
        /// and Enter saves and closes. An Escape press fails the Return test, so it never falls
        /// into the save branch.
        /// </summary>
        private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
            }
            if (e.Key != Key.Return)
                return;
            NoteText = (_note.Text ?? string.Empty).Trim();
            DialogResult = true;
            Close();
        }
    }

    /// <summary>
    /// Plain container for sales report results: headline totals and counts plus the breakdown
    /// tables and the customer dataset. Nothing here computes or checks values, so callers fill and
    /// read the public fields directly.
    /// </summary>
    internal sealed class SalesSummary
    {
        /// <summary>
        /// Revenue and Average are decimals, while Delivered and Cancelled are whole counts.
        /// </summary>
        public decimal Revenue;
        public int Delivered;
        public int Cancelled;
        public decimal Average;
        public DataTable Kinds;
        public DataTable Items;
        public RestaurantCustomerSalesDataset CustomersDataset;
        public DataTable Recipes;
        public DataTable Tables;
        public DataTable Peak;
    }
}
