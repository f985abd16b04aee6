/*
 * A dialog for editing a working copy of the financial package template settings, hosted in a
 * FinancialStatementTemplateWpfSurface. Edit rights come from three permission records and enable
 * or disable the save and default buttons. Save writes through the surface to the database, then
 * exposes the saved settings with DialogResult true. Default only reloads factory values into the
 * surface, and Close returns false.
 */
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppReports.Common;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using ItemEditor;
using Localization2;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// نافذة WPF مستقلة لإعدادات قالب القوائم المالية.
    /// </summary>
    public sealed class FinancialPackageTemplateSettingsWindow : Window
    {
        private readonly FinancialStatementTemplateWpfSurface _surface;

        public FinancialPackageTemplateSettings Settings { get; private set; }

        public FinancialPackageTemplateSettingsWindow(FinancialPackageTemplateSettings settings = null)
        {
            PermissionRecord permission = PermissionService.For(UiStrings.aiI());
            PermissionRecord nativeTemplatePermission = PermissionService.For(UiStrings.aFl());
            PermissionRecord legacyTemplatePermission = PermissionService.For(UiStrings.aip());
            // Editing is allowed with edit rights on the first or legacy record, or with edit,
            // approve or print rights on the native template record; missing records count as no
            // rights.
            bool canTemplate = (permission != null && (permission.CanEdit))
                || (legacyTemplatePermission != null && (legacyTemplatePermission.CanEdit))
                || (nativeTemplatePermission != null && (nativeTemplatePermission.CanEdit || nativeTemplatePermission.CanApprove || nativeTemplatePermission.CanPrint));

            // Cloning keeps edits off the caller's object; a null argument loads the stored
            // settings instead.
            Settings = FinancialStatementTemplateWpfSurface.CloneSettings(settings ?? FinancialPackageTemplateSettings.Load());
            Title = UiStrings.iDa();
            Width = 1040;
            Height = 760;
            MinWidth = 840;
            MinHeight = 580;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FlowDirection = System.Windows.FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            DaqiqAppIcon.Apply(this);
            Background = FormKit.SoftBackgroundBrush();

            DockPanel root = new DockPanel
            {
                Margin = new Thickness(16, 12, 16, 14)
            };

            Grid header = ControlFactory.CreateIconHeaderRow(
                UiStrings.aOd(),
                UiStrings.iDB(),
                UiStrings.iDb(),
                null);

            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            WrapPanel actions = new WrapPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 10, 0, 0)
            };

            Button save = FormKit.GradientPrimaryButton(UiStrings.IcQ(), 145);
            // Save and Default are disabled without template rights, but Close is always
            // available.
            save.IsEnabled = canTemplate;
            save.Margin = new Thickness(0, 0, 8, 0);
            save.Click += SaveSettings_Click;

            Button defaultButton = FormKit.SecondaryButton(UiStrings.iDC(), 235);
            defaultButton.IsEnabled = canTemplate;
            defaultButton.Margin = new Thickness(0, 0, 8, 0);
            defaultButton.Click += DefaultSettings_Click;

            Button close = FormKit.SecondaryButton(UiStrings.il(), 100);
            close.Click += CloseWindow_Click;

            actions.Children.Add(save);
            actions.Children.Add(defaultButton);
            actions.Children.Add(close);

            // The header and actions are docked before the surface is added, so the surface, as
            // the last child, fills the remaining space.
            DockPanel.SetDock(actions, Dock.Bottom);
            root.Children.Add(actions);

            // The surface receives the permission flag and the cloned settings, so the editor's
            // own controls follow the same rights.
            _surface = new FinancialStatementTemplateWpfSurface(canTemplate, false, Settings, null);
            root.Children.Add(_surface);

            Content = root;
        }

        private void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // A failed save keeps the window open; Settings is replaced only after the database
            // write succeeds.
            if (_surface.SaveToDatabase(false))
            {
                Settings = _surface.CurrentSettings;
                DialogResult = true;
                Close();
            }
        }

        private void DefaultSettings_Click(object sender, RoutedEventArgs e)
        {
            // Defaults are only loaded into the UI; nothing is stored until Save is pressed.
            _surface.LoadIntoUi(FinancialPackageTemplateSettings.CreateDefault());
        }

        private void CloseWindow_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult requires the window to have been opened with ShowDialog.
            DialogResult = false;
            Close();
        }
    }
}
