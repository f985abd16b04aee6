using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// Plainest form of the screens' WPF surfaces that the first commit lacks: a read-only grid of
    /// what the service beside the screen returns, and a status line for its errors.
    /// </summary>
    public class PlainRowsSurface : UserControl
    {
        protected readonly DataGrid Grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = true };
        protected readonly TextBlock Status = new TextBlock { Margin = new Thickness(6) };

        public PlainRowsSurface()
        {
            FlowDirection = FlowDirection.RightToLeft;
            var panel = new DockPanel();
            DockPanel.SetDock(Status, Dock.Bottom);
            panel.Children.Add(Status);
            panel.Children.Add(Grid);
            Content = panel;
        }

        protected void ShowRows(Func<IEnumerable> load)
        {
            try
            {
                IEnumerable rows = load();
                Grid.ItemsSource = rows;
                Status.Text = string.Empty;
            }
            catch (Exception ex)
            {
                Status.Text = ex.Message;
            }
        }
    }
}
