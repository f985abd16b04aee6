using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using RalveDor.AppReports.Common;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// The financial statements template editor the settings window hosts (not in the first commit),
    /// in its plainest form: one check box per on/off setting and one text box per text setting of
    /// <see cref="FinancialPackageTemplateSettings"/>, each captioned by its setting name; saving
    /// stores the settings through <see cref="FinancialPackageTemplateSettings.Save"/>.
    /// </summary>
    public sealed class FinancialStatementTemplateWpfSurface : UserControl
    {
        private readonly bool _canEdit;
        private readonly Window _owner;
        private readonly Dictionary<PropertyInfo, FrameworkElement> _inputs = new Dictionary<PropertyInfo, FrameworkElement>();
        private FinancialPackageTemplateSettings _settings;

        public FinancialStatementTemplateWpfSurface(bool canEdit, bool compact, FinancialPackageTemplateSettings settings, Window owner)
        {
            _canEdit = canEdit;
            _owner = owner;
            var stack = new StackPanel { Margin = new Thickness(0, 10, 0, 10) };
            foreach (PropertyInfo property in EditableProperties())
            {
                FrameworkElement input;
                if (property.PropertyType == typeof(bool))
                    input = FormKit.Check(property.Name);
                else
                {
                    FrameworkElement field = FormKit.Field(property.Name, out TextBox box);
                    _inputs[property] = box;
                    box.IsEnabled = canEdit;
                    stack.Children.Add(field);
                    continue;
                }
                input.IsEnabled = canEdit;
                _inputs[property] = input;
                stack.Children.Add(input);
            }
            Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack };
            LoadIntoUi(settings ?? FinancialPackageTemplateSettings.Load());
        }

        /// <summary>The settings as edited so far (a copy).</summary>
        public FinancialPackageTemplateSettings CurrentSettings
        {
            get
            {
                ReadFromUi();
                return CloneSettings(_settings);
            }
        }

        /// <summary>A deep copy, through the settings' own JSON form.</summary>
        public static FinancialPackageTemplateSettings CloneSettings(FinancialPackageTemplateSettings settings)
        {
            if (settings == null) return null;
            return JsonConvert.DeserializeObject<FinancialPackageTemplateSettings>(JsonConvert.SerializeObject(settings));
        }

        public void LoadIntoUi(FinancialPackageTemplateSettings settings)
        {
            _settings = CloneSettings(settings) ?? FinancialPackageTemplateSettings.CreateDefault();
            foreach (KeyValuePair<PropertyInfo, FrameworkElement> pair in _inputs)
            {
                object value = pair.Key.GetValue(_settings);
                if (pair.Value is CheckBox check) check.IsChecked = value is bool b && b;
                else if (pair.Value is TextBox box) box.Text = value as string ?? string.Empty;
            }
        }

        /// <summary>Stores the edited settings; false (after telling the user) when they cannot be stored.</summary>
        public bool SaveToDatabase(bool silent)
        {
            if (!_canEdit) return false;
            ReadFromUi();
            try
            {
                FinancialPackageTemplateSettings.Save(_settings);
                return true;
            }
            catch (Exception ex)
            {
                if (!silent) DaqiqDialogs.ErrorFromException(_owner, Localization2.UiStrings.iDa(), ex.Message, ex);
                return false;
            }
        }

        private void ReadFromUi()
        {
            foreach (KeyValuePair<PropertyInfo, FrameworkElement> pair in _inputs)
            {
                if (pair.Value is CheckBox check) pair.Key.SetValue(_settings, check.IsChecked == true);
                else if (pair.Value is TextBox box) pair.Key.SetValue(_settings, box.Text ?? string.Empty);
            }
        }

        private static IEnumerable<PropertyInfo> EditableProperties()
        {
            return typeof(FinancialPackageTemplateSettings).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && (p.PropertyType == typeof(bool) || p.PropertyType == typeof(string)));
        }
    }
}
