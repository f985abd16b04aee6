/*
 * Shows one order's lines in a read-only grid whose columns are generated from whatever GetLines
 * returns, with a button that sends the order to the kitchen. Both the initial load and the button
 * go through Run, which performs the optional action and then reloads the lines.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RalveDor;
using RalveDor.AppClasses.Restaurant;
using RalveDor.AppForms.WpfNative;

namespace ItemEditor
{
    /// <summary>
    /// The table's order, opened from the table map; the first commit lacks it, so this is its
    /// plainest form: the order's lines from <see cref="MelroliaRestaurantOrderService.GetLines"/>
    /// and a send-to-kitchen button.
    /// </summary>
    internal sealed class OrderWindow : Window
    {
        private readonly long _orderId;
        private readonly DataGrid _lines = FormKit.MakeGrid();
        private readonly FormKit.Toast _toast = new FormKit.Toast();

        public OrderWindow(long orderId)
        {
            _orderId = orderId;
            Title = MyStr.s("الطلب", "Order") + " #" + orderId;
            Width = 760;
            Height = 520;
            FlowDirection = FlowDirection.RightToLeft;
            _lines.AutoGenerateColumns = true;
            _lines.IsReadOnly = true;
            Button send = FormKit.PrimaryButton(MyStr.s("إرسال إلى المطبخ", "Send to kitchen"), 150);
            // The send runs before the reload, so a failed send skips the reload and leaves the
            // previous lines showing.
            send.Click += (s, e) => Run(() => MelroliaRestaurantOrderService.SendToKitchen(_orderId));
            var root = new DockPanel { Margin = new Thickness(12) };
            var top = new StackPanel();
            top.Children.Add(_toast.Root);
            top.Children.Add(FormKit.ButtonRow(send));
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            root.Children.Add(_lines);
            Content = root;
            // Passing null makes Run only load the lines once the window is shown.
            Loaded += (s, e) => Run(null);
        }

        private void Run(Action action)
        {
            try
            {
                action?.Invoke();
                _lines.ItemsSource = MelroliaRestaurantOrderService.GetLines(_orderId);
            }
            catch (Exception ex)
            {
                // Any exception, from the action or from loading, surfaces only as its message in
                // the toast, and the window stays open.
                _toast.Show(ex.Message, false);
            }
        }
    }
}
