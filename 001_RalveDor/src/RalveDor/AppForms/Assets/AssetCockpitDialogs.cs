using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppClasses.Assets;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;

namespace RalveDor.AppForms.Assets
{
    /// <summary>
    /// The quick actions of the asset cards screen, written from its five calls in their plainest
    /// form on the services beside them: a new card through <see cref="FixedAssetService.SaveCard(FixedAssetCard, int)"/>,
    /// a CSV import through <see cref="AssetExcelImportService"/>, and the asset's events list
    /// (improvement and transfer are asset events) for the others.
    /// </summary>
    internal static class AssetCockpitDialogs
    {
        public static void ShowQuickNewAssetDialog(Window owner, int userId, Action<int> saved)
        {
            var panel = new StackPanel { Margin = new Thickness(16), FlowDirection = FlowDirection.RightToLeft };
            panel.Children.Add(FormKit.Field(MyStr.s("رمز الأصل", "Asset code"), out TextBox code));
            panel.Children.Add(FormKit.Field(MyStr.s("اسم الأصل", "Asset name"), out TextBox name));
            panel.Children.Add(FormKit.NumberField(MyStr.s("التكلفة", "Cost"), out TextBox cost));
            panel.Children.Add(FormKit.NumberField(MyStr.s("العمر بالأشهر", "Useful life (months)"), out TextBox life));
            var error = new TextBlock { Foreground = FormKit.DangerBrush(), TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(error);
            Window window = MakeWindow(owner, MyStr.s("أصل جديد", "New asset"), panel, 420);
            Button save = FormKit.PrimaryButton(MyStr.s("حفظ", "Save"), 100);
            save.Click += (s, e) =>
            {
                var card = new FixedAssetCard
                {
                    AssetCode = code.Text.Trim(),
                    AssetName = name.Text.Trim(),
                    Cost = FormKit.ParseUserDecimal(cost.Text),
                    UsefulLifeMonths = (int)FormKit.ParseUserDecimal(life.Text),
                    AcquisitionDate = DateTime.Today
                };
                string message = new FixedAssetService().SaveCard(card, userId);
                if (!string.IsNullOrEmpty(message)) { error.Text = message; return; }
                window.DialogResult = true;
                saved?.Invoke(card.AssetID);
            };
            panel.Children.Add(FormKit.ButtonRow(save));
            window.ShowDialog();
        }

        public static void ShowExcelImportDialog(Window owner, int userId, Action imported)
        {
            var pick = new Microsoft.Win32.OpenFileDialog { Filter = "CSV|*.csv|*.*|*.*" };
            if (pick.ShowDialog(owner) != true) return;
            var service = new AssetExcelImportService();
            AssetExcelImportService.ImportResult parsed = service.ParseAndValidate(File.ReadAllText(pick.FileName));
            AssetExcelImportService.ImportResult result = parsed.ValidRows > 0 ? service.CommitImport(parsed.Rows, userId) : parsed;
            System.Windows.MessageBox.Show(owner, result.Message, MyStr.s("استيراد الأصول", "Asset import"));
            if (result.ImportedCount > 0) imported?.Invoke();
        }

        public static void ShowPhysicalInventoryDialog(Window owner, int userId, Action done) => ShowEvents(owner, 0, done);

        public static void ShowQuickImprovementDialog(Window owner, FixedAssetCard card, int userId, Action done) => ShowEvents(owner, card.AssetID, done);

        public static void ShowQuickTransferDialog(Window owner, FixedAssetCard card, int userId, Action done) => ShowEvents(owner, card.AssetID, done);

        private static void ShowEvents(Window owner, int assetId, Action done)
        {
            AssetEventsWpfSurface.PendingPreselectAssetId = assetId;
            var surface = new AssetEventsWpfSurface(global::App.AppSettings2.Default.CurrentUserID, false, false, t => false, (t, m) => false);
            surface.InitializeSurface();
            MakeWindow(owner, MyStr.s("أحداث الأصول", "Asset events"), surface, 900).ShowDialog();
            done?.Invoke();
        }

        internal static Window MakeWindow(Window owner, string title, UIElement content, double width) => new Window
        {
            Owner = owner,
            Title = title,
            Content = content,
            Width = width,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
    }

    /// <summary>The investment property disclosure, in its plainest form: the report's totals.</summary>
    internal sealed class InvestmentPropertyDisclosureDialog : Window
    {
        public InvestmentPropertyDisclosureDialog(InvestmentPropertyService service, InvestmentPropertyDisclosureReport report)
        {
            Title = MyStr.s("إفصاح الاستثمارات العقارية", "Investment property disclosure");
            Width = 520;
            SizeToContent = SizeToContent.Height;
            var grid = new DataGrid { AutoGenerateColumns = true, IsReadOnly = true, ItemsSource = new[] { report } };
            Content = new StackPanel { Margin = new Thickness(12), Children = { new TextBlock { Text = report.CompanyName }, grid } };
        }
    }
}
