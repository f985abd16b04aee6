/*
 * Base for right-to-left WPF pages that show records in a read-only DataGrid and act on them
 * through a shared action bar. A derived page builds its layout with the factory methods here and
 * implements the abstract hooks. BuildActionBar creates the Save, Refresh, New, Delete and Close
 * buttons and wires them to those hooks. CreateGrid routes a double-click to EditSelectedRow.
 * CreateGrid only returns the grid, so the page must store it in Grid before SelectedRow can see a
 * selection. SetBusy can be called before the action bar exists.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;

namespace App.Transfers.Views;

internal abstract class PageBase : UserControl
{
    /// <summary>
    /// Raised only through RaiseCloseRequested, which the Close button calls. Whoever hosts the
    /// page decides what closing means.
    /// </summary>
    public event Action? CloseRequested;

    /// <summary>
    /// Every page shares the single ClsMain.Instance. ShowError sends its alerts there.
    /// </summary>
    protected readonly ClsMain Alerts = ClsMain.Instance;
    /// <summary>
    /// These brushes are created per page instance and shared by the factory methods below, so all
    /// controls on one page use the same colors.
    /// </summary>
    protected readonly Brush PageBg = new SolidColorBrush(Color.FromRgb(245, 247, 251));
    protected readonly Brush CardBg = Brushes.White;
    protected readonly Brush TextMain = new SolidColorBrush(Color.FromRgb(17, 24, 39));
    protected readonly Brush TextMuted = new SolidColorBrush(Color.FromRgb(107, 114, 128));
    protected readonly Brush LineBorder = new SolidColorBrush(Color.FromRgb(226, 232, 240));
    protected readonly Brush FieldBg = new SolidColorBrush(Color.FromRgb(248, 250, 252));
    protected readonly Brush Primary = new SolidColorBrush(Color.FromRgb(37, 99, 235));
    protected readonly Brush Danger = new SolidColorBrush(Color.FromRgb(190, 18, 60));
    protected readonly Brush Success = new SolidColorBrush(Color.FromRgb(22, 101, 52));
    protected readonly FontFamily UiFont = new("Tahoma");

    /// <summary>
    /// These stay null until BuildActionBar or the derived page assigns them. The null! only
    /// silences nullable warnings, so code that may run earlier must check for null, as SetBusy
    /// does.
    /// </summary>
    protected Grid RootGrid = null!;
    protected TextBox SearchBox = null!;
    protected DataGrid Grid = null!;
    protected TextBlock StatusText = null!;
    protected Button BtnNew = null!;
    protected Button BtnSave = null!;
    protected Button BtnDelete = null!;
    protected Button BtnRefresh = null!;
    protected Button BtnClose = null!;
    protected bool IsBusy;

    protected PageBase()
    {
        // Child elements inherit this flow direction, so grid columns, dock sides and horizontal
        // stack order are mirrored across the page.
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = UiFont;
        Background = PageBg;
    }

    /// <summary>
    /// BuildActionBar wires the first four of these to its buttons. ApplyPermissions is not called
    /// anywhere in this class.
    /// </summary>
    public abstract void NewRecord();
    public abstract void SaveRecord();
    public abstract void DeleteRecord();
    public abstract void RefreshData();
    public abstract void ApplyPermissions();

    protected void RaiseCloseRequested() => CloseRequested?.Invoke();

    /// <summary>
    /// Returns the exception rather than throwing it, so callers write throw CreateUserError(...).
    /// The Arabic message embeds subject, and the exception is passed through
    /// DaqiqErrorHandling.MarkUserFacing before it is returned.
    /// </summary>
    protected static InvalidOperationException CreateUserError(string subject) => DaqiqErrorHandling.MarkUserFacing(
        new InvalidOperationException("يرجى اختيار " + subject + " أولا."));

    /// <summary>
    /// Any exception is converted with the Validation category and shown as a validation alert,
    /// whatever its real cause.
    /// </summary>
    protected void ShowError(Exception error) => Alerts.ShowValidationAlert(DaqiqErrorHandling.ToUserFriendlyMessage(error, null, DaqiqErrorCategory.Validation));

    protected abstract void EditSelectedRow();

    /// <summary>
    /// A diagonal blue-to-cyan gradient at a 45 degree angle, used as the Save button background.
    /// </summary>
    protected Brush CreateAccentBrush() => new LinearGradientBrush(Color.FromRgb(37, 99, 235), Color.FromRgb(14, 165, 233), 45);

    protected Border CreateCard(double padding = 16d) => new()
    {
        Background = CardBg,
        BorderBrush = LineBorder,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(16),
        Padding = new Thickness(padding)
    };

    /// <summary>
    /// The border color checks reference equality with Brushes.Transparent. Only that shared
    /// instance gets the LineBorder outline; any other brush, including White, is reused as its own
    /// border.
    /// </summary>
    protected Button CreateActionButton(string text, Brush background, Brush? foreground = null) => new()
    {
        Content = text,
        Background = background,
        Foreground = foreground ?? TextMain,
        BorderBrush = background == Brushes.Transparent ? LineBorder : background,
        BorderThickness = new Thickness(1),
        Padding = new Thickness(24, 10, 24, 10),
        Margin = new Thickness(6, 0, 0, 0),
        FontWeight = FontWeights.Bold,
        FontSize = 13,
        Cursor = Cursors.Hand,
        MinWidth = 116,
        MinHeight = 42,
        Template = CreateButtonTemplate()
    };

    /// <summary>
    /// Replaces the default button chrome with a rounded Border. The chrome has no triggers, so its
    /// look comes only from the properties bound below.
    /// </summary>
    protected ControlTemplate CreateButtonTemplate()
    {
        ControlTemplate template = new(typeof(Button));
        FrameworkElementFactory border = new(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        // The bindings to TemplatedParent pass the Button's own Background, BorderBrush and
        // BorderThickness to the Border. Without them, those settings from CreateActionButton
        // would have no visible effect.
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        FrameworkElementFactory presenter = new(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;
        return template;
    }

    protected void BuildActionBar(Grid host)
    {
        DockPanel bar = new() { LastChildFill = false, Margin = new Thickness(0, 14, 0, 0) };
        // The bar goes in row 1 of host. If host defines fewer rows, WPF puts it in the last row.
        System.Windows.Controls.Grid.SetRow(bar, 1);
        // A host with no column definitions reports 0 columns, and Max keeps the span at 1. A host
        // with 3 columns gives a span of 3, so the bar crosses the full width.
        System.Windows.Controls.Grid.SetColumnSpan(bar, Math.Max(1, host.ColumnDefinitions.Count));
        host.Children.Add(bar);

        TextBlock status = new()
        {
            Foreground = TextMuted,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 12, 0)
        };
        // Dock sides follow the inherited right-to-left flow, so Right docks at the reading start
        // of the page.
        DockPanel.SetDock(status, Dock.Right);
        bar.Children.Add(status);
        // The page keeps this reference, so SetBusy can update the status text later.
        StatusText = status;

        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
        DockPanel.SetDock(buttons, Dock.Left);
        bar.Children.Add(buttons);

        BtnSave = CreateActionButton("حفظ", CreateAccentBrush(), Brushes.White);
        BtnRefresh = CreateActionButton("تحديث", Brushes.White, TextMain);
        BtnNew = CreateActionButton("جديد", Brushes.White, FormKit.PrimaryBrush());
        BtnDelete = CreateActionButton("حذف", Brushes.White, Danger);
        BtnClose = CreateActionButton("إغلاق", Brushes.White, TextMain);

        BtnSave.Click += (_, _) => SaveRecord();
        BtnRefresh.Click += (_, _) => RefreshData();
        BtnNew.Click += (_, _) => NewRecord();
        BtnDelete.Click += (_, _) => DeleteRecord();
        BtnClose.Click += (_, _) => RaiseCloseRequested();

        buttons.Children.Add(BtnSave);
        buttons.Children.Add(BtnRefresh);
        buttons.Children.Add(BtnNew);
        buttons.Children.Add(BtnDelete);
        buttons.Children.Add(BtnClose);
    }

    protected TextBlock CreateLabel(string text) => new()
    {
        Text = text,
        Foreground = TextMain,
        FontWeight = FontWeights.SemiBold,
        FontSize = 12,
        Margin = new Thickness(2, 8, 2, 4)
    };

    /// <summary>
    /// The default empty toolTip still sets ToolTip to an empty string rather than leaving it null.
    /// </summary>
    protected TextBox CreateTextBox(string toolTip = "") => new()
    {
        MinHeight = 36,
        Background = FieldBg,
        BorderBrush = LineBorder,
        BorderThickness = new Thickness(1),
        Padding = new Thickness(10, 6, 10, 6),
        FontSize = 13,
        ToolTip = toolTip
    };

    protected System.Windows.Controls.CheckBox CreateCheckBox(string text) => new()
    {
        Content = text,
        Foreground = TextMain,
        Margin = new Thickness(2, 10, 2, 4),
        FontWeight = FontWeights.SemiBold
    };

    protected DataGrid CreateGrid()
    {
        DataGrid grid = new()
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            RowHeight = 36,
            ColumnHeaderHeight = 38,
            Background = CardBg,
            BorderBrush = LineBorder,
            BorderThickness = new Thickness(1),
            FontSize = 12.5,
            AlternatingRowBackground = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            HorizontalGridLinesBrush = LineBorder,
            VerticalGridLinesBrush = Brushes.Transparent
        };
        // A double-click anywhere on the grid calls EditSelectedRow, including on headers or empty
        // space. Overrides must therefore cope with SelectedRow being null.
        grid.MouseDoubleClick += (_, _) => EditSelectedRow();
        // FormKit styling runs after the properties above are set, so it may override them.
        FormKit.ApplyModernGridStyle(grid);
        return grid;
    }

    protected DataGridTextColumn CreateTextColumn(string header, string path, double width, System.Windows.TextAlignment alignment = System.Windows.TextAlignment.Left)
    {
        // Wraps a plain number as a pixel width. Use the DataGridLength overload for star or auto
        // sizing.
        return CreateTextColumn(header, path, new DataGridLength(width), alignment);
    }

    protected DataGridTextColumn CreateTextColumn(string header, string path, DataGridLength width, System.Windows.TextAlignment alignment = System.Windows.TextAlignment.Left)
    {
        // Each call builds a fresh style for the cell's display TextBlock. NoWrap keeps text on
        // one line within the 36-pixel RowHeight.
        Style style = new(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, alignment));
        style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.NoWrap));
        style.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(MarginProperty, new Thickness(8, 0, 8, 0)));
        return new DataGridTextColumn
        {
            Header = header,
            Binding = new System.Windows.Data.Binding(path),
            Width = width,
            ElementStyle = style
        };
    }

    protected DataGridCheckBoxColumn CreateCheckColumn(string header, string path, double width) => new()
    {
        Header = header,
        Binding = new System.Windows.Data.Binding(path),
        Width = width
    };

    protected void SetBusy(bool busy, string? message = null)
    {
        // StatusText is cleared when message is null, so calling SetBusy(false) also erases any
        // earlier status.
        IsBusy = busy;
        if (StatusText is not null)
        {
            StatusText.Text = message ?? string.Empty;
        }
        Cursor = busy ? Cursors.Wait : Cursors.Arrow;
        // While busy, Save is disabled. Otherwise Save keeps its current enabled state, so this
        // line never re-enables it. Refresh simply follows !busy.
        if (BtnSave is not null) BtnSave.IsEnabled = !busy && BtnSave.IsEnabled;
        if (BtnRefresh is not null) BtnRefresh.IsEnabled = !busy;
    }

    /// <summary>
    /// Null when Grid is unassigned, when nothing is selected, or when the selected item is not a
    /// DataRowView, as happens with any source other than a DataTable view.
    /// </summary>
    protected DataRowView? SelectedRow => Grid?.SelectedItem as DataRowView;
}
