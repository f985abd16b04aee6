using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace AiTopicModels
{
    /// <summary>
    /// The scan-options panel hosted by FrmDocumentScanOptions: device, output file and storage
    /// choices. It raises requests and holds values; the form does the checks and the scan.
    /// Captions are the request names, as no caption text ships with the repo.
    /// </summary>
    internal sealed class ExportView : UserControl
    {
        private readonly TextBlock _subtitle = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 10) };
        private readonly ComboBox _devices = new ComboBox { MinWidth = 260 };
        private readonly TextBlock _deviceStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 6) };
        private readonly TextBox _fileName = new TextBox();
        private readonly ComboBox _outputType = new ComboBox { ItemsSource = new[] { "PDF", "JPG" } };
        private readonly TextBox _dpi = new TextBox();
        private readonly ComboBox _colorMode = new ComboBox { ItemsSource = new[] { "Color", "Grayscale" } };
        private readonly CheckBox _storeInSystem = new CheckBox { Content = nameof(StoreInSystem), Margin = new Thickness(0, 6, 0, 0) };
        private readonly CheckBox _saveExtraCopy = new CheckBox { Content = nameof(SaveExtraCopy), Margin = new Thickness(0, 6, 0, 0) };
        private readonly TextBox _extraCopyPath = new TextBox();
        private readonly TextBlock _error = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        private readonly Button _start = new Button { Content = nameof(StartRequested), MinWidth = 110, Margin = new Thickness(0, 0, 8, 0) };
        private readonly Button _cancel = new Button { Content = nameof(CancelRequested), MinWidth = 90 };
        private readonly Button _browse = new Button { Content = nameof(BrowseRequested), Margin = new Thickness(6, 0, 0, 0) };
        private readonly Button _refresh = new Button { Content = nameof(RefreshDevicesRequested), Margin = new Thickness(6, 0, 0, 0) };

        public ExportView()
        {
            FlowDirection = FlowDirection.RightToLeft;
            var header = new Border { Background = Brushes.WhiteSmoke, Padding = new Thickness(12, 8, 12, 8), Cursor = Cursors.SizeAll };
            header.MouseLeftButtonDown += (s, e) => DragRequested?.Invoke();

            var stack = new StackPanel { Margin = new Thickness(16) };
            stack.Children.Add(_subtitle);
            stack.Children.Add(Row(_devices, _refresh));
            stack.Children.Add(_deviceStatus);
            stack.Children.Add(_fileName);
            stack.Children.Add(Row(_outputType, _colorMode));
            stack.Children.Add(_dpi);
            stack.Children.Add(_storeInSystem);
            stack.Children.Add(_saveExtraCopy);
            stack.Children.Add(Row(_extraCopyPath, _browse));
            stack.Children.Add(_error);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            actions.Children.Add(_start);
            actions.Children.Add(_cancel);
            stack.Children.Add(actions);

            var root = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
            root.Children.Add(stack);
            Content = root;

            _start.Click += (s, e) => StartRequested?.Invoke();
            _cancel.Click += (s, e) => CancelRequested?.Invoke();
            _browse.Click += (s, e) => BrowseRequested?.Invoke();
            _refresh.Click += (s, e) => RefreshDevicesRequested?.Invoke();
            _devices.SelectionChanged += (s, e) => OnInputChanged();
            _fileName.TextChanged += (s, e) => OnInputChanged();
            _dpi.TextChanged += (s, e) => OnInputChanged();
            _extraCopyPath.TextChanged += (s, e) => OnInputChanged();
            _storeInSystem.Click += (s, e) => OnInputChanged();
            _saveExtraCopy.Click += (s, e) => OnInputChanged();
        }

        public event Action StartRequested;
        public event Action CancelRequested;
        public event Action BrowseRequested;
        public event Action RefreshDevicesRequested;
        public event Action InputChanged;
        public event Action DragRequested;

        public string Subtitle { get => _subtitle.Text; set => _subtitle.Text = value ?? string.Empty; }
        public string DeviceName => _devices.SelectedItem as string ?? string.Empty;
        public string FileName { get => _fileName.Text.Trim(); set => _fileName.Text = value ?? string.Empty; }
        public string OutputType { get => _outputType.SelectedItem as string ?? string.Empty; set => _outputType.SelectedItem = value; }
        public string DpiText { get => _dpi.Text.Trim(); set => _dpi.Text = value ?? string.Empty; }
        public string ColorMode { get => _colorMode.SelectedItem as string ?? string.Empty; set => _colorMode.SelectedItem = value; }
        public bool StoreInSystem { get => _storeInSystem.IsChecked == true; set => _storeInSystem.IsChecked = value; }
        public bool SaveExtraCopy
        {
            get => _saveExtraCopy.IsChecked == true;
            set { _saveExtraCopy.IsChecked = value; _extraCopyPath.IsEnabled = value; _browse.IsEnabled = value; }
        }
        public string ExtraCopyPath { get => _extraCopyPath.Text.Trim(); set => _extraCopyPath.Text = value ?? string.Empty; }
        public bool StartEnabled { get => _start.IsEnabled; set => _start.IsEnabled = value; }

        public void SetCommandsEnabled(bool enabled)
        {
            _start.IsEnabled = enabled;
            _refresh.IsEnabled = enabled;
            _browse.IsEnabled = enabled && SaveExtraCopy;
        }

        public void QueueFocus() =>
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => _devices.Focus()));

        /// <summary>Keeps the selected device when it is still listed, else selects the first.</summary>
        public void UpdateDevices(List<string> devices, string status, bool noDevice)
        {
            string current = DeviceName;
            _devices.ItemsSource = devices ?? new List<string>();
            if (devices != null && devices.Count > 0)
                _devices.SelectedItem = devices.Contains(current) ? current : devices[0];
            _deviceStatus.Text = status ?? string.Empty;
            _deviceStatus.Foreground = noDevice ? Brushes.Firebrick : Brushes.Gray;
        }

        public void SetDeviceError(string message) => ShowError(message, _devices);
        public void SetFileNameError(string message) => ShowError(message, _fileName);
        public void SetDpiError(string message) => ShowError(message, _dpi);
        public void ShowStorageError(string message) => ShowError(message, _storeInSystem);
        public void SetExtraPathError(string message) => ShowError(message, _extraCopyPath);

        private void ShowError(string message, Control focus)
        {
            _error.Text = message ?? string.Empty;
            focus?.Focus();
        }

        private void OnInputChanged()
        {
            _error.Text = string.Empty;
            _extraCopyPath.IsEnabled = SaveExtraCopy;
            InputChanged?.Invoke();
        }

        private static UIElement Row(FrameworkElement main, FrameworkElement side)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(side, Dock.Right);
            row.Children.Add(side);
            row.Children.Add(main);
            return row;
        }
    }
}
