/*
 * Wraps one preset ComboBox listing fiscal years, each showing its DisplayName with its Range
 * beneath it when Range is not empty. SetYears replaces the list and picks a year under a
 * suppression flag, so only selections the user makes reach the SelectionChanged event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>
    /// منتقي بسيط للسنة المالية في شريط التقارير.
    /// </summary>
    public sealed class FiscalYearPicker : Grid
    {
        private readonly ComboBox _combo;
        /// <summary>
        /// Set only while SetYears runs. Changing ItemsSource and SelectedItem there raises the
        /// combo's SelectionChanged, and this flag keeps that event from being forwarded.
        /// </summary>
        private bool _suppress;
        private IReadOnlyList<ReportFiscalYear> _years;

        public FiscalYearPicker()
        {
            _years = new List<ReportFiscalYear>();

            _combo = ItemCatalog.Views.ReportControlFactory.CreateComboBox();
            _combo.ItemTemplate = ItemCatalog.Views.ReportControlFactory.CreateDataTemplate(
                "<StackPanel VerticalAlignment=\"Center\">"
              + "<TextBlock Text=\"{Binding DisplayName}\""
              + " FontSize=\"11\" TextTrimming=\"CharacterEllipsis\">"
              + "<TextBlock.Style>"
              + "<Style TargetType=\"TextBlock\">"
              + "<Style.Triggers>"
              + "<DataTrigger Binding=\"{Binding RelativeSource={RelativeSource AncestorType=ComboBoxItem}, FallbackValue={x:Null}}\" Value=\"{x:Null}\">"
              + "<Setter Property=\"Foreground\" Value=\"#17201D\"/>"
              + "</DataTrigger>"
              + "</Style.Triggers>"
              + "</Style>"
              + "</TextBlock.Style>"
              + "</TextBlock>"
              + "<TextBlock Text=\"{Binding Range}\" FontSize=\"9.5\" TextTrimming=\"CharacterEllipsis\">"
              + "<TextBlock.Style>"
              + "<Style TargetType=\"TextBlock\">"
              + "<Style.Triggers>"
              + "<DataTrigger Binding=\"{Binding RelativeSource={RelativeSource AncestorType=ComboBoxItem}, FallbackValue={x:Null}}\" Value=\"{x:Null}\">"
              + "<Setter Property=\"Foreground\" Value=\"#526A63\"/>"
              + "</DataTrigger>"
              + "<DataTrigger Binding=\"{Binding Range}\" Value=\"\">"
              + "<Setter Property=\"Visibility\" Value=\"Collapsed\"/>"
              + "</DataTrigger>"
              + "</Style.Triggers>"
              + "</Style>"
              + "</TextBlock.Style>"
              + "</TextBlock>"
              + "</StackPanel>");
            // Stores the parsed drop-down-only style under the key DropDownOnly in the combo's own
            // resources, where its item templates can find it.
            _combo.Resources["DropDownOnly"] =
                System.Windows.Markup.XamlReader.Parse(ItemCatalog.Views.ReportControlFactory.DropDownOnlyStyle.Replace("'", "\""));
            _combo.SelectionChanged += OnComboSelectionChanged;
            AutomationProperties.SetName(_combo, "السنة المالية");

            Children.Add(_combo);
        }

        public ComboBox Combo { get { return _combo; } }

        public IReadOnlyList<ReportFiscalYear> Years { get { return _years; } }

        public ReportFiscalYear SelectedYear { get { return _combo.SelectedItem as ReportFiscalYear; } }

        public void SetYears(IReadOnlyList<ReportFiscalYear> years, int selectId)
        {
            _suppress = true;
            try
            {
                // A null list becomes an empty one, so neither Years nor the combo's source is
                // ever null.
                _years = years ?? new List<ReportFiscalYear>();
                _combo.ItemsSource = _years;
                // Picks the year whose Id equals selectId, or else the first year. For example,
                // ids 3, 4, 5 with selectId 9 select id 3. An empty list leaves the selection
                // null.
                _combo.SelectedItem = _years.FirstOrDefault(f => f.Id == selectId) ?? _years.FirstOrDefault();
            }
            finally
            {
                // Cleared in finally, so an exception while binding cannot leave later user
                // selections silenced.
                _suppress = false;
            }
        }

        public event Action<ReportFiscalYear> SelectionChanged;

        private void OnComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppress)
            {
                return;
            }
            var handler = SelectionChanged;
            if (handler != null)
            {
                // Passes SelectedYear, which is null when the selection is cleared.
                handler(SelectedYear);
            }
        }
    }
}
