/*
 * Builds the WPF pieces that report filter bars share: preset ComboBox and DatePicker instances,
 * plus templates and styles written as XAML strings and turned into objects by XamlReader.Parse at
 * call time. Separate templates cover the closed box with its arrow, the content of each item and
 * the row under the mouse, so a caller combines them on one ComboBox. The two style constants stay
 * raw strings, and callers parse them into resources. Each template string declares the
 * presentation and x namespaces on its root, so it parses on its own.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;

namespace ItemCatalog.Views
{
    internal static class ReportControlFactory
    {
        private const string Ns =
            "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
            "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"";

        /// <summary>
        /// Collapses an element while it has no ComboBoxItem ancestor. In the closed selection box
        /// the RelativeSource lookup finds nothing, the FallbackValue yields null and the trigger
        /// fires, so the element shows only inside the drop-down list.
        /// </summary>
        public const string DropDownOnlyStyle =
            "<Style TargetType=\"FrameworkElement\"><Style.Triggers>" +
            "<DataTrigger Binding=\"{Binding RelativeSource={RelativeSource AncestorType=ComboBoxItem}, FallbackValue={x:Null}}\" Value=\"{x:Null}\">" +
            "<Setter Property=\"Visibility\" Value=\"Collapsed\"/></DataTrigger></Style.Triggers></Style>";

        /// <summary>
        /// Has the same drop-down-only trigger, plus one that also collapses the element when the
        /// item's Detail is an empty string, so rows without detail take no space.
        /// </summary>
        public const string DetailOnlyStyle =
            "<Style TargetType=\"FrameworkElement\"><Style.Triggers>" +
            "<DataTrigger Binding=\"{Binding RelativeSource={RelativeSource AncestorType=ComboBoxItem}, FallbackValue={x:Null}}\" Value=\"{x:Null}\">" +
            "<Setter Property=\"Visibility\" Value=\"Collapsed\"/></DataTrigger>" +
            "<DataTrigger Binding=\"{Binding Detail}\" Value=\"\">" +
            "<Setter Property=\"Visibility\" Value=\"Collapsed\"/></DataTrigger></Style.Triggers></Style>";

        public static ComboBox CreateComboBox()
        {
            return new ComboBox
            {
                Height = 31,
                FontFamily = ReportGlyphs.UiFont,
                Foreground = ReportBrushes.Text,
                Background = ReportBrushes.Surface,
                BorderBrush = ReportBrushes.Line,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(7, 2, 7, 2),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
        }

        public static DatePicker CreateDatePicker()
        {
            // Returns a MelroliaDatePicker typed as DatePicker. FlowDirection is set here because
            // it is otherwise inherited, which keeps dates left to right under a right-to-left
            // parent.
            return new MelroliaDatePicker
            {
                Height = 31,
                FontFamily = ReportGlyphs.UiFont,
                BorderBrush = ReportBrushes.Line,
                Background = ReportBrushes.Surface,
                FlowDirection = FlowDirection.LeftToRight,
                VerticalContentAlignment = VerticalAlignment.Center,
                SelectedDateFormat = DatePickerFormat.Short
            };
        }

        /// <summary>
        /// The ToggleButton fills the box and binds IsChecked two-way to IsDropDownOpen, with
        /// ClickMode Press so the list opens on mouse down. The selected-item presenter on top is
        /// not hit-test visible, so clicks reach the toggle. The popup keeps the template part name
        /// PART_Popup that ComboBox looks up, and the toggle is disabled while IsEditable is true.
        /// </summary>
        public static ControlTemplate CreateControlTemplate()
        {
            return (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"ComboBox\">" +
                "<Grid><ToggleButton x:Name=\"Toggle\" Focusable=\"false\" ClickMode=\"Press\" IsChecked=\"{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}\" HorizontalContentAlignment=\"Stretch\"><ToggleButton.Template><ControlTemplate TargetType=\"ToggleButton\"><Border Background=\"Transparent\" BorderBrush=\"Transparent\" BorderThickness=\"0\"><Grid><Grid.ColumnDefinitions><ColumnDefinition Width=\"*\"/><ColumnDefinition Width=\"20\"/></Grid.ColumnDefinitions><ContentPresenter Grid.Column=\"0\" HorizontalAlignment=\"Stretch\" RecognizesAccessKey=\"False\"/><Path Grid.Column=\"1\" HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" Fill=\"#17201D\" Data=\"M 0,0 L 8,8 16,0 Z\"/></Grid></Border></ControlTemplate></ToggleButton.Template></ToggleButton><ContentPresenter IsHitTestVisible=\"False\" Content=\"{TemplateBinding SelectionBoxItem}\" ContentTemplate=\"{TemplateBinding SelectionBoxItemTemplate}\"/><Popup x:Name=\"PART_Popup\" IsOpen=\"{TemplateBinding IsDropDownOpen}\" Placement=\"Bottom\" AllowsTransparency=\"True\" Focusable=\"False\"><Border Background=\"White\" BorderBrush=\"#E2E8F0\" BorderThickness=\"1\" MinWidth=\"{TemplateBinding ActualWidth}\" MaxHeight=\"{TemplateBinding MaxDropDownHeight}\"><ScrollViewer><ItemsPresenter KeyboardNavigation.DirectionalNavigation=\"Contained\"/></ScrollViewer></Border></Popup></Grid><ControlTemplate.Triggers><Trigger Property=\"IsEditable\" Value=\"True\"><Setter TargetName=\"Toggle\" Property=\"IsEnabled\" Value=\"False\"/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        }

        /// <summary>
        /// content is spliced verbatim into a two-column Grid, so it must be well-formed XAML using
        /// the root's namespaces, and it lands in column 0 unless it sets Grid.Column. A null
        /// content adds nothing. The 16-pixel Path is visible only when there is no ComboBoxItem
        /// ancestor, which means it shows in the closed box and not in list rows.
        /// </summary>
        public static DataTemplate CreateDataTemplate(string content)
        {
            return (DataTemplate)XamlReader.Parse(
                "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">" +
                "<Grid>" +
                "<Grid.ColumnDefinitions><ColumnDefinition Width=\"*\"/><ColumnDefinition Width=\"16\"/></Grid.ColumnDefinitions>" +
                content +
                "<Path Grid.Column=\"1\" VerticalAlignment=\"Center\" HorizontalAlignment=\"Center\" Fill=\"#526A63\" Width=\"16\" Height=\"16\">" +
                "<Path.Style>" +
                "<Style TargetType=\"Path\">" +
                "<Setter Property=\"Visibility\" Value=\"Collapsed\"/>" +
                "<Style.Triggers>" +
                "<DataTrigger Binding=\"{Binding RelativeSource={RelativeSource AncestorType=ComboBoxItem}, FallbackValue={x:Null}}\" Value=\"{x:Null}\">" +
                "<Setter Property=\"Visibility\" Value=\"Visible\"/>" +
                "</DataTrigger>" +
                "</Style.Triggers>" +
                "</Style>" +
                "</Path.Style>" +
                "</Path>" +
                "</Grid>" +
                "</DataTemplate>");
        }

        /// <summary>
        /// Items sit in a padded border named Bd whose background follows the item's Background,
        /// switched to a fixed highlight while the mouse is over the row.
        /// </summary>
        public static ControlTemplate CreateDropDownTemplate()
        {
            return (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"ComboBoxItem\">" +
                "<Border x:Name=\"Bd\" Background=\"{TemplateBinding Background}\" Padding=\"7,3\">" +
                "<ContentPresenter/>" +
                "</Border>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property=\"IsMouseOver\" Value=\"True\">" +
                "<Setter TargetName=\"Bd\" Property=\"Background\" Value=\"#E3F7F0\"/>" +
                "</Trigger>" +
                "</ControlTemplate.Triggers>" +
                "</ControlTemplate>");
        }

        /// <summary>
        /// Every single quote becomes a double quote before parsing, so callers can write 'value'
        /// attributes inside C# strings, but apostrophes in text content are converted too. Null
        /// counts as an empty string.
        /// </summary>
        public static object ParseXaml(string xaml)
        {
            return XamlReader.Parse((xaml ?? string.Empty).Replace("'", "\""));
        }
    }
}
