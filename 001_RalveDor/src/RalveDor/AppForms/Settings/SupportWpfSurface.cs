using System;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Settings
{
    /// <summary>The permission key of the support center: the name of its form, as the main window's navigation tags it.</summary>
    public static class EmbeddedSupportCenter
    {
        public const string Key = nameof(FrmSupportCenter);
    }

    /// <summary>
    /// The support center surface: the program's version, the current database and the way to the
    /// system log, which the form opens.
    /// </summary>
    public class SupportWpfSurface : UserControl
    {
        public SupportWpfSurface(Action openSystemLogs)
        {
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(FormKit.SectionTitle("مركز الدعم"));
            panel.Children.Add(FormKit.HelperText(AppVersionInfo.FullVersion));
            panel.Children.Add(FormKit.HelperText(CompanyPortfolioService.GetCurrentDatabaseName()));
            var btnLogs = FormKit.PrimaryButton("سجل النظام");
            btnLogs.Click += (s, e) => openSystemLogs?.Invoke();
            panel.Children.Add(FormKit.ButtonRow(btnLogs));
            Content = panel;
        }
    }
}
