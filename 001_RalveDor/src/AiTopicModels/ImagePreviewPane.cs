/*
 * Shows one attachment in a right-to-left pane: a details card on one side and, on the other,
 * either a zoomable bitmap or a status message. The host pushes data in through SetMetadata,
 * SetActionsEnabled, ShowPreview and ShowState. It gets requests back through four argument-less
 * events, so the pane itself never touches files. ShowPreview and ShowState switch which of two
 * overlaid hosts is visible and keep _bitmap in step with it. Toolbar buttons, Ctrl+wheel and
 * Ctrl+key shortcuts all go through ZoomIn, ZoomOut, FitToView or ActualSize, which change
 * _fitMode and _zoom and then let UpdateLayoutForZoom apply them.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.AppForms.WpfNative;
using Localization2;
using Geometry = System.Windows.Media.Geometry;
using Size = System.Windows.Size;
using Point = System.Windows.Point;
using Key = System.Windows.Input.Key;
using WpfImage = System.Windows.Controls.Image;
using WpfAttachmentPreviewKind = AiTopicModels.StatusKind;
using WpfFontWeight = System.Windows.FontWeight;
using WpfFontWeights = System.Windows.FontWeights;
using WpfFontStyle = System.Windows.FontStyle;
using WpfFontStyles = System.Windows.FontStyles;
using WpfBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using WpfCursor = System.Windows.Input.Cursor;
using WpfCursors = System.Windows.Input.Cursors;
using WpfTransform = System.Windows.Media.Transform;
using WpfTransformGroup = System.Windows.Media.TransformGroup;
using WpfScaleTransform = System.Windows.Media.ScaleTransform;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfThickness = System.Windows.Thickness;
using WpfVisibility = System.Windows.Visibility;
using WpfSize = System.Windows.Size;
using WpfBrushes = System.Windows.Media.Brushes;
using GlyphRun = System.Windows.Media.GlyphRun;
using Orientation = System.Windows.Controls.Orientation;
using MouseButton = System.Windows.Input.MouseButton;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using Image = System.Windows.Controls.Image;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Globalization;

namespace AiTopicModels
{
    /// <summary>
    /// The whole visual tree is built once in the constructor; the readonly fields keep the
    /// elements that later calls update.
    /// </summary>
    internal sealed class ImagePreviewPane : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Zoom scales the bitmap's pixel size, so the range is 10% to 800%. Each step adds or
        /// subtracts 0.1 (ten percentage points); it does not multiply.
        /// </summary>
        private const double MinZoom = 0.1;
        private const double MaxZoom = 8.0;
        private const double ZoomStep = 0.1;

        /// <summary>
        /// Value lines of the details card, each created by Row under its label and filled by
        /// SetMetadata.
        /// </summary>
        private readonly System.Windows.Controls.TextBlock _name;
        private readonly System.Windows.Controls.TextBlock _type;
        private readonly System.Windows.Controls.TextBlock _size;
        private readonly System.Windows.Controls.TextBlock _createdAt;
        private readonly System.Windows.Controls.TextBlock _createdBy;
        private readonly System.Windows.Controls.TextBlock _source;
        private readonly System.Windows.Controls.TextBlock _previewTitle;
        /// <summary>
        /// Shows the fit label in fit mode and a percentage otherwise; it is emptied whenever there
        /// is no bitmap.
        /// </summary>
        private readonly System.Windows.Controls.TextBlock _zoomText;
        /// <summary>
        /// Shares a grid cell with _stateHost; after ShowPreview or ShowState exactly one of the
        /// two is visible.
        /// </summary>
        private readonly System.Windows.Controls.ScrollViewer _imageHost;
        private readonly System.Windows.Controls.Image _image;
        private readonly EmptyStateView _state;
        private readonly System.Windows.Controls.Border _stateHost;
        private readonly System.Windows.Controls.Button _openExternal;
        private readonly System.Windows.Controls.Button _openFolder;
        private readonly System.Windows.Controls.Button _saveAs;
        private readonly System.Windows.Controls.Button _zoomIn;
        private readonly System.Windows.Controls.Button _zoomOut;
        private readonly System.Windows.Controls.Button _fit;
        private readonly System.Windows.Controls.Button _actualSize;
        private readonly System.Windows.Controls.Button _close;
        /// <summary>
        /// Null while a state message is shown; every zoom path treats null as "nothing to zoom"
        /// and returns early.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapSource _bitmap;
        /// <summary>
        /// While true, the image stretches uniformly into the host and _zoom is ignored; while
        /// false, _image gets an explicit size from _zoom.
        /// </summary>
        private bool _fitMode = true;
        private double _zoom = 1;

        /// <summary>
        /// Lays out a command bar row above a three-column shell: a 290-wide details card, a
        /// 12-wide gap and a star-sized preview card.
        /// </summary>
        public ImagePreviewPane()
        {
            // The pane flows right-to-left, so column 0 and "Left" alignments below appear
            // mirrored on screen; _imageHost opts back into left-to-right.
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            FontSize = 12.5;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            Background = FormKit.SoftBackgroundBrush();

            var root = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(14, 12, 14, 12) };
            root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

            var commandBar = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 0, 0, 10) };
            commandBar.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            commandBar.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

            var actions = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            // Open, Open folder and Save As only raise events. Their enabled state belongs to the
            // host via SetActionsEnabled, while UpdateZoomChrome drives the zoom buttons from
            // _bitmap.
            _openExternal = UiKit.ApplyToolbarButtonStyle(FormKit.PrimaryButton(UiStrings.Open(), 0), UiStrings.OpenInWindowsHint());
            _openFolder = UiKit.ApplyToolbarButtonStyle(FormKit.SecondaryButton(UiStrings.OpenFolder(), 0), UiStrings.OpenContainingFolderHint());
            _saveAs = UiKit.ApplyToolbarButtonStyle(FormKit.SecondaryButton(UiStrings.SaveAs(), 0), UiStrings.SaveAttachmentHint());
            _zoomIn = UiKit.ApplyToolbarButtonStyle(FormKit.SecondaryButton(UiStrings.ZoomIn(), 0), UiStrings.ZoomInHint());
            _zoomOut = UiKit.ApplyToolbarButtonStyle(FormKit.SecondaryButton(UiStrings.ZoomOut(), 0), UiStrings.ZoomOutHint());
            _fit = UiKit.ApplyToolbarButtonStyle(FormKit.SecondaryButton(UiStrings.FitToWindow(), 0), UiStrings.FitToWindowHint());
            _actualSize = UiKit.ApplyToolbarButtonStyle(FormKit.SecondaryButton(UiStrings.ActualSize(), 0), UiStrings.ActualSizeHint());
            _openExternal.Click += OpenExternal_Click;
            _openFolder.Click += OpenFolder_Click;
            _saveAs.Click += SaveAs_Click;
            _zoomIn.Click += ZoomIn_Click;
            _zoomOut.Click += ZoomOut_Click;
            _fit.Click += Fit_Click;
            _actualSize.Click += ActualSize_Click;
            actions.Children.Add(_openExternal);
            actions.Children.Add(_openFolder);
            actions.Children.Add(_saveAs);
            actions.Children.Add(UiKit.CreateVerticalDivider());
            actions.Children.Add(_zoomIn);
            actions.Children.Add(_zoomOut);
            actions.Children.Add(_fit);
            actions.Children.Add(_actualSize);
            // MinWidth keeps the strip from jumping as the text switches between the fit label,
            // percentages and empty.
            _zoomText = UiKit.CreateValueTextBlock(string.Empty, 12.4, true);
            _zoomText.Foreground = FormKit.MutedBrush();
            _zoomText.MinWidth = 56;
            _zoomText.Margin = new System.Windows.Thickness(4, 0, 0, 0);
            actions.Children.Add(_zoomText);
            commandBar.Children.Add(actions);

            // Close sits in the auto-sized second column, so it stays at the far end of the bar
            // however wide the action strip grows.
            _close = UiKit.ApplyToolbarButtonStyle(FormKit.SecondaryButton(UiStrings.Close(), 96), UiStrings.CloseHint());
            _close.Margin = new System.Windows.Thickness(0);
            _close.Click += Close_Click;
            System.Windows.Controls.Grid.SetColumn(_close, 1);
            commandBar.Children.Add(_close);
            root.Children.Add(commandBar);

            var shell = new System.Windows.Controls.Grid();
            shell.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(290) });
            shell.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(12) });
            shell.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            System.Windows.Controls.Grid.SetRow(shell, 1);
            root.Children.Add(shell);

            var details = new System.Windows.Controls.StackPanel();
            details.Children.Add(new System.Windows.Controls.TextBlock { Text = UiStrings.Details(), FontSize = 14, FontWeight = System.Windows.FontWeights.Bold, Foreground = FormKit.TextBrush(), TextAlignment = System.Windows.TextAlignment.Left, Margin = new System.Windows.Thickness(0, 0, 0, 10) });
            // Row appends label then value to details, so the call order here is the on-screen
            // order.
            _name = Row(details, UiStrings.FileName());
            // Name and path wrap rather than trim, so long values appear in full in the narrow
            // column, where horizontal scrolling is disabled.
            _name.TextWrapping = System.Windows.TextWrapping.Wrap;
            _name.TextTrimming = System.Windows.TextTrimming.None;
            _type = Row(details, UiStrings.Type());
            RtlLabel(_type);
            _size = Row(details, UiStrings.Size());
            _createdAt = Row(details, UiStrings.CreatedAt());
            _createdBy = Row(details, UiStrings.CreatedBy());
            RtlLabel(_createdBy);
            _source = Row(details, UiStrings.Path());
            RtlLabel(_source);
            _source.TextWrapping = System.Windows.TextWrapping.Wrap;
            _source.TextTrimming = System.Windows.TextTrimming.None;
            var detailsCard = FormKit.Card(new System.Windows.Thickness(14, 12, 14, 12), 12, new System.Windows.Controls.ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled, Content = details });
            shell.Children.Add(detailsCard);

            var preview = new System.Windows.Controls.Grid();
            preview.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            preview.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            var previewHeader = new System.Windows.Controls.DockPanel { LastChildFill = true, Margin = new System.Windows.Thickness(0, 0, 0, 8) };
            var previewPrefix = UiKit.CreateMutedTextBlock(UiStrings.Preview(), 12.4);
            previewPrefix.Margin = new System.Windows.Thickness(0, 0, 10, 0);
            System.Windows.Controls.DockPanel.SetDock(previewPrefix, System.Windows.Controls.Dock.Left);
            previewHeader.Children.Add(previewPrefix);
            _previewTitle = UiKit.CreateValueTextBlock(string.Empty, 13, true);
            previewHeader.Children.Add(_previewTitle);
            preview.Children.Add(previewHeader);

            // Starts with Uniform stretch to match _fitMode's initial true; UpdateLayoutForZoom
            // later switches between Uniform and Fill.
            _image = new System.Windows.Controls.Image { Stretch = System.Windows.Media.Stretch.Uniform, StretchDirection = System.Windows.Controls.StretchDirection.Both, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, SnapsToDevicePixels = true };
            // The image is usually drawn at a scale other than 1, so high-quality resampling is
            // requested.
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(_image, System.Windows.Media.BitmapScalingMode.HighQuality);
            // Left-to-right so the image and scroll offsets are not mirrored inside the RTL pane;
            // collapsed until ShowPreview.
            _imageHost = new System.Windows.Controls.ScrollViewer { FlowDirection = System.Windows.FlowDirection.LeftToRight, Background = FormKit.SoftBackgroundBrush(), Content = _image, Visibility = System.Windows.Visibility.Collapsed, Focusable = false };
            // Only fit mode depends on the host size; with a manual zoom the explicit size stays
            // put on resize.
            _imageHost.SizeChanged += (sender, args) => { if (_fitMode) UpdateLayoutForZoom(); };
            // A tunnelling handler lets Ctrl+wheel be marked handled before the ScrollViewer
            // scrolls with it.
            _imageHost.PreviewMouseWheel += ImageHost_PreviewMouseWheel;
            _state = new EmptyStateView();
            _stateHost = new System.Windows.Controls.Border { Child = _state.Root };

            // Later children draw on top, but visibility is always toggled so only one host shows.
            var content = new System.Windows.Controls.Grid();
            content.Children.Add(_imageHost);
            content.Children.Add(_stateHost);
            var host = new System.Windows.Controls.Border { BorderBrush = FormKit.LineBrush(), BorderThickness = new System.Windows.Thickness(1), CornerRadius = new System.Windows.CornerRadius(10), ClipToBounds = true, Background = System.Windows.Media.Brushes.White, Child = content };
            System.Windows.Controls.Grid.SetRow(host, 1);
            preview.Children.Add(host);
            var previewCard = FormKit.Card(new System.Windows.Thickness(12), 12, preview);
            System.Windows.Controls.Grid.SetColumn(previewCard, 2);
            shell.Children.Add(previewCard);

            Content = root;
            // PreviewKeyDown on the control sees Escape and Ctrl shortcuts wherever focus is
            // inside the pane, before child buttons get them.
            PreviewKeyDown += Preview_KeyDown;
            // Must run after every field is assigned, since both calls touch them. ShowState
            // leaves the zoom buttons disabled but never touches the file buttons, hence the
            // explicit SetActionsEnabled(false).
            ShowState(null, StatusKind.Neutral, UiStrings.SelectAttachmentToPreview(), null);
            SetActionsEnabled(false);
        }

        /// <summary>
        /// Each value falls back to the empty marker, the same text Row starts with. Values are
        /// shown as given, so formatting sizes and dates is up to the caller.
        /// </summary>
        public void SetMetadata(string name, string type, string size, string createdAt, string createdBy, string source)
        {
            UiKit.SetTextOrDash(_name, name, UiStrings.EmptyMarker());
            UiKit.SetTextOrDash(_type, type, UiStrings.EmptyMarker());
            UiKit.SetTextOrDash(_size, size, UiStrings.EmptyMarker());
            UiKit.SetTextOrDash(_createdAt, createdAt, UiStrings.EmptyMarker());
            UiKit.SetTextOrDash(_createdBy, createdBy, UiStrings.EmptyMarker());
            UiKit.SetTextOrDash(_source, source, UiStrings.EmptyMarker());
        }

        /// <summary>
        /// Covers only the three file actions; zoom buttons follow _bitmap instead.
        /// </summary>
        public void SetActionsEnabled(bool enabled)
        {
            _openExternal.IsEnabled = enabled;
            _openFolder.IsEnabled = enabled;
            _saveAs.IsEnabled = enabled;
        }

        /// <summary>
        /// Resets to fit mode and zoom 1, so zoom from a previous image never carries over.
        /// UpdateLayoutForZoom sets the zoom text, then UpdateZoomChrome enables the zoom buttons.
        /// A null source leaves the image host visible but empty, with zoom disabled.
        /// </summary>
        public void ShowPreview(string title, System.Windows.Media.Imaging.BitmapSource source)
        {
            UiKit.SetTextOrDash(_previewTitle, title, string.Empty);
            _bitmap = source;
            _image.Source = source;
            _imageHost.Visibility = System.Windows.Visibility.Visible;
            _stateHost.Visibility = System.Windows.Visibility.Collapsed;
            _fitMode = true;
            _zoom = 1;
            UpdateLayoutForZoom();
            UpdateZoomChrome();
        }

        /// <summary>
        /// Clearing _bitmap makes every zoom path inert. Only StatusKind.Pdf gets an extra button,
        /// built fresh on each call and wired to the same handler as the toolbar Open, so it raises
        /// OpenExternalRequested. _fitMode, _zoom and the file buttons are left as they were.
        /// </summary>
        public void ShowState(string title, StatusKind kind, string detail, string reason)
        {
            UiKit.SetTextOrDash(_previewTitle, title, string.Empty);
            _bitmap = null;
            _image.Source = null;
            _imageHost.Visibility = System.Windows.Visibility.Collapsed;
            System.Windows.Controls.Button action = null;
            if (kind == StatusKind.Pdf)
            {
                action = FormKit.PrimaryButton(UiStrings.OpenExternally(), 150);
                action.Click += OpenExternal_Click;
            }
            _state.Show(kind, detail, reason, action);
            _stateHost.Visibility = System.Windows.Visibility.Visible;
            UpdateZoomChrome();
        }

        /// <summary>
        /// Deferred to Input priority so it runs after pending work, when the target may have
        /// become visible; FocusContent skips an invisible target.
        /// </summary>
        public void QueueFocusPrimaryAction()
        {
            Dispatcher.BeginInvoke(new Action(() => { FocusContent(); }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// File and close buttons only raise events, and nothing happens when no handler is
        /// attached.
        /// </summary>
        private void OpenExternal_Click(object sender, RoutedEventArgs e) { OpenExternalRequested?.Invoke(); }
        private void OpenFolder_Click(object sender, RoutedEventArgs e) { OpenFolderRequested?.Invoke(); }
        private void SaveAs_Click(object sender, RoutedEventArgs e) { SaveAsRequested?.Invoke(); }
        private void ZoomIn_Click(object sender, RoutedEventArgs e) { ZoomIn(); }
        private void ZoomOut_Click(object sender, RoutedEventArgs e) { ZoomOut(); }
        private void Fit_Click(object sender, RoutedEventArgs e) { FitToView(); }
        private void ActualSize_Click(object sender, RoutedEventArgs e) { ActualSize(); }
        private void Close_Click(object sender, RoutedEventArgs e) { CloseRequested?.Invoke(); }
        /// <summary>
        /// Prefers Open when the host has enabled it, otherwise Close.
        /// </summary>
        private void FocusContent()
        {
            var action = _openExternal.IsEnabled ? _openExternal : _close;
            if (!action.IsVisible) return;
            action.Focus();
        }

        /// <summary>
        /// When leaving fit mode, the step starts from the scale the fit is showing, not from the
        /// stale _zoom. Example: a 2000×1000 bitmap in an 800×600 host fits at min(0.4, 0.6) = 0.4,
        /// so ZoomIn gives 0.5, a 1000×500 image shown as 50%.
        /// </summary>
        private void ZoomIn()
        {
            if (_bitmap == null) return;
            if (_fitMode) _zoom = CurrentFitZoom();
            _fitMode = false;
            _zoom = Math.Min(MaxZoom, _zoom + ZoomStep);
            UpdateLayoutForZoom();
        }

        /// <summary>
        /// Same start as ZoomIn: from that 0.4 fit, ZoomOut gives 0.3. Repeated steps stop at
        /// MinZoom, so 0.15 becomes 0.1, not 0.05.
        /// </summary>
        private void ZoomOut()
        {
            if (_bitmap == null) return;
            if (_fitMode) _zoom = CurrentFitZoom();
            _fitMode = false;
            _zoom = Math.Max(MinZoom, _zoom - ZoomStep);
            UpdateLayoutForZoom();
        }

        /// <summary>
        /// Leaves _zoom as it is; the next ZoomIn or ZoomOut recomputes it from the fit anyway.
        /// </summary>
        private void FitToView()
        {
            if (_bitmap == null) return;
            _fitMode = true;
            UpdateLayoutForZoom();
        }

        /// <summary>
        /// Zoom 1 means one device-independent unit per bitmap pixel, so above 96 DPI the image
        /// covers more screen pixels than it has.
        /// </summary>
        private void ActualSize()
        {
            if (_bitmap == null) return;
            _fitMode = false;
            _zoom = 1;
            UpdateLayoutForZoom();
        }

        /// <summary>
        /// In fit mode, disabled scrollbars make the ScrollViewer offer only its viewport, and
        /// Uniform stretch scales the image into it. Clearing Width and Height removes the size a
        /// manual zoom left behind.
        /// </summary>
        private void UpdateLayoutForZoom()
        {
            if (_bitmap == null)
            {
                _zoomText.Text = string.Empty;
                return;
            }

            if (_fitMode)
            {
                _imageHost.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled;
                _imageHost.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled;
                _image.Stretch = System.Windows.Media.Stretch.Uniform;
                _image.ClearValue(System.Windows.FrameworkElement.WidthProperty);
                _image.ClearValue(System.Windows.FrameworkElement.HeightProperty);
                _zoomText.Text = UiStrings.FitToWindow();
                _zoomText.FlowDirection = System.Windows.FlowDirection.RightToLeft;
                _zoomText.TextAlignment = System.Windows.TextAlignment.Left;
                return;
            }

            // Manual mode: auto scrollbars allow panning. The explicit size already keeps the
            // aspect ratio, so Fill just fills that box.
            _imageHost.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
            _imageHost.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
            _image.Stretch = System.Windows.Media.Stretch.Fill;
            // The floor of 1 keeps a tiny bitmap at a low zoom from getting a zero size.
            _image.Width = Math.Max(1, _bitmap.PixelWidth * _zoom);
            _image.Height = Math.Max(1, _bitmap.PixelHeight * _zoom);
            _zoomText.FlowDirection = System.Windows.FlowDirection.LeftToRight;
            _zoomText.TextAlignment = System.Windows.TextAlignment.Right;
            // Rounds to whole percent, e.g. 0.3000000000000001 becomes 30, so accumulated steps
            // read cleanly. Invariant culture keeps the digits independent of the user's locale.
            _zoomText.Text = Math.Round(_zoom * 100).ToString(UiStrings.ZoomPercentFormat(), CultureInfo.InvariantCulture) + UiStrings.PercentSuffix();
        }

        /// <summary>
        /// Returns the scale Uniform stretch is showing: the smaller of the width and height
        /// ratios, clamped to the zoom range. It falls back to 1 when the bitmap has no pixels or
        /// the host has not been laid out yet (ActualWidth 0).
        /// </summary>
        private double CurrentFitZoom()
        {
            if (_bitmap == null || _bitmap.PixelWidth <= 0 || _bitmap.PixelHeight <= 0) return 1;
            var width = _imageHost.ActualWidth;
            var height = _imageHost.ActualHeight;
            if (width <= 0 || height <= 0) return 1;
            var fit = Math.Min(width / _bitmap.PixelWidth, height / _bitmap.PixelHeight);
            return Math.Max(MinZoom, Math.Min(MaxZoom, fit));
        }

        /// <summary>
        /// Clears the text only when disabling; while a bitmap is shown, UpdateLayoutForZoom owns
        /// the label.
        /// </summary>
        private void UpdateZoomChrome()
        {
            var enabled = _bitmap != null;
            _zoomIn.IsEnabled = enabled;
            _zoomOut.IsEnabled = enabled;
            _fit.IsEnabled = enabled;
            _actualSize.IsEnabled = enabled;
            if (!enabled) _zoomText.Text = string.Empty;
        }

        private void ImageHost_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // Without Ctrl the event passes through, so the plain wheel still scrolls a zoomed
            // image.
            if (_bitmap == null || (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == 0) return;
            e.Handled = true;
            // Each wheel event moves one step, whatever the size of Delta; a positive Delta zooms
            // in.
            if (e.Delta > 0) ZoomIn();
            else ZoomOut();
        }

        /// <summary>
        /// Escape closes even when no bitmap is shown. Ctrl with plus or minus (main or numpad
        /// keys) steps the zoom, and Ctrl+0 returns to fit rather than actual size. Other keys are
        /// left unhandled.
        /// </summary>
        private void Preview_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                CloseRequested?.Invoke();
                return;
            }
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == 0 || _bitmap == null) return;
            if (e.Key == System.Windows.Input.Key.OemPlus || e.Key == System.Windows.Input.Key.Add)
            {
                e.Handled = true;
                ZoomIn();
            }
            else if (e.Key == System.Windows.Input.Key.OemMinus || e.Key == System.Windows.Input.Key.Subtract)
            {
                e.Handled = true;
                ZoomOut();
            }
            else if (e.Key == System.Windows.Input.Key.D0 || e.Key == System.Windows.Input.Key.NumPad0)
            {
                e.Handled = true;
                FitToView();
            }
        }

        /// <summary>
        /// Adds a muted label and a value line that starts with the empty marker, and returns the
        /// value line for the caller to keep.
        /// </summary>
        private static System.Windows.Controls.TextBlock Row(System.Windows.Controls.Panel p, string label)
        {
            p.Children.Add(UiKit.CreateMutedTextBlock(label, 11.8));
            var value = UiKit.CreateValueTextBlock(UiStrings.EmptyMarker(), 13, true);
            value.Margin = new System.Windows.Thickness(0, 1, 0, 10);
            p.Children.Add(value);
            return value;
        }

        private static void RtlLabel(System.Windows.Controls.TextBlock t)
        {
            t.FlowDirection = System.Windows.FlowDirection.RightToLeft;
            t.TextAlignment = System.Windows.TextAlignment.Left;
        }

        /// <summary>
        /// Raised with no arguments, so a handler must track which attachment is current; each is
        /// raised only when subscribed.
        /// </summary>
        public event Action OpenExternalRequested;
        public event Action OpenFolderRequested;
        public event Action SaveAsRequested;
        public event Action CloseRequested;
    }
}
