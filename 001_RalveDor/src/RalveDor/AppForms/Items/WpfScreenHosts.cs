/*
 * Hosts WPF surfaces inside DevExpress WinForms windows for the item screens. A shared base sizes
 * a right-to-left window, docks an ElementHost holding a surface that is already built, and tears
 * the host down when the form closes. Each derived form builds its surface inside its
 * base-constructor arguments and then starts it at its own point: the bulk price form in OnShown,
 * the price labels form from its Shown event together with permissions, and the serials form from
 * its own button. The category transfer form builds its controls directly, fills both category
 * lists once shown, and moves items with one parameterized UPDATE.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.Items;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;

namespace RalveDor.AppForms.Items
{
    /// <summary>Plain WinForms host of a WPF surface for the item screens the navigation opens.</summary>
    public class ItemsWpfScreenHost : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Protected, so only the derived screens create it; the surface arrives already built
        /// because each derived form creates it inside its base-call arguments.
        /// </summary>
        protected ItemsWpfScreenHost(string name, string title, System.Windows.UIElement surface)
        {
            Name = name;
            Text = title;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1100, 680);
            var host = new ElementHost { Dock = DockStyle.Fill, Child = surface };
            Controls.Add(host);
            // Clearing Child first detaches the WPF surface from the ElementHost before the host
            // itself is disposed when the window closes.
            FormClosed += (s, e) => { host.Child = null; host.Dispose(); };
        }
    }

    /// <summary>Bulk price update (BulkPriceUpdateWpfSurface).</summary>
    public sealed class FrmBulkPriceUpdate : ItemsWpfScreenHost
    {
        /// <summary>
        /// This is the same instance the base class hosts; OnShown needs this reference to start
        /// it.
        /// </summary>
        private readonly BulkPriceUpdateWpfSurface _surface;

        public FrmBulkPriceUpdate() : this(null) { }

        /// <summary>
        /// The assignment inside the base-call argument replaces the null from the public
        /// constructor with a new surface and hands that surface to the base constructor. The new
        /// surface also stays in the parameter, so the body stores the very instance that is
        /// hosted.
        /// </summary>
        private FrmBulkPriceUpdate(BulkPriceUpdateWpfSurface surface)
            : base(nameof(FrmBulkPriceUpdate), "تحديث الأسعار", surface = new BulkPriceUpdateWpfSurface(null))
        {
            _surface = surface;
        }

        /// <summary>
        /// The surface is initialized only after the window is shown, once base.OnShown has raised
        /// the Shown event.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _surface.InitializeSurface();
        }
    }

    /// <summary>Price labels: the barcode labels surface with the price printed.</summary>
    public sealed class FrmPriceLabelBlue : ItemsWpfScreenHost
    {
        /// <summary>
        /// Passing the surface through the private constructor lets one instance be both handed to
        /// the base and wired to this form's events.
        /// </summary>
        public FrmPriceLabelBlue() : this(new BarcodeLabelsWpfSurface(true)) { }

        private FrmPriceLabelBlue(BarcodeLabelsWpfSurface surface)
            : base(nameof(FrmPriceLabelBlue), "ملصقات الأسعار", surface)
        {
            // A close request raised by the surface closes this form.
            surface.CloseRequested += Close;
            // Initialization runs before permissions are applied, and both run only when the
            // window is shown.
            Shown += (s, e) => { surface.InitializeSurface(); surface.ApplyPermissions(); };
        }
    }

    /// <summary>Serial numbers in stock of one item unit and store (MelroliaSerialService).</summary>
    public sealed class FrmItemSerialsWpfHost : ItemsWpfScreenHost
    {
        /// <summary>
        /// BuildSurface is static because it runs as a base-constructor argument, before this
        /// instance exists.
        /// </summary>
        public FrmItemSerialsWpfHost() : base(nameof(FrmItemSerialsWpfHost), "الأرقام التسلسلية", BuildSurface()) { }

        private static System.Windows.UIElement BuildSurface()
        {
            var unit = new System.Windows.Controls.TextBox { MinWidth = 100, Margin = new System.Windows.Thickness(4) };
            var store = new System.Windows.Controls.TextBox { MinWidth = 100, Margin = new System.Windows.Thickness(4) };
            var show = new System.Windows.Controls.Button { Content = "عرض", MinWidth = 80, Margin = new System.Windows.Thickness(4) };
            var grid = new System.Windows.Controls.DataGrid { AutoGenerateColumns = true, IsReadOnly = true, Margin = new System.Windows.Thickness(4) };
            // Text that is not an integer leaves the id at 0. For example, typing abc for the unit
            // queries unit 0 in the chosen store.
            show.Click += (s, e) =>
            {
                int.TryParse(unit.Text, out int itemUnitId);
                int.TryParse(store.Text, out int storeId);
                grid.ItemsSource = MelroliaSerialService.GetAvailable(itemUnitId, storeId);
            };
            var bar = new System.Windows.Controls.WrapPanel();
            bar.Children.Add(new System.Windows.Controls.TextBlock { Text = "الوحدة", Margin = new System.Windows.Thickness(4) });
            bar.Children.Add(unit);
            bar.Children.Add(new System.Windows.Controls.TextBlock { Text = "المخزن", Margin = new System.Windows.Thickness(4) });
            bar.Children.Add(store);
            bar.Children.Add(show);
            var root = new System.Windows.Controls.DockPanel { FlowDirection = System.Windows.FlowDirection.RightToLeft };
            // The bar docks at the top, and the grid, added last, fills the rest because a
            // DockPanel fills its last child by default.
            System.Windows.Controls.DockPanel.SetDock(bar, System.Windows.Controls.Dock.Top);
            root.Children.Add(bar);
            root.Children.Add(grid);
            return root;
        }
    }

    /// <summary>The permission name of moving items between categories (the screen is FrmItemsCategoryTransferWpf).</summary>
    public sealed class FrmItemsMoveCategory : WpfNative.FrmItemsCategoryTransferWpf { }
}

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>Moves every item of one category to another (items.CategoryID, itemcategories).</summary>
    public class FrmItemsCategoryTransferWpf : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// LoadCategories gives both lists the same category view; their SelectedValue yields a
        /// CategoryID.
        /// </summary>
        private readonly System.Windows.Controls.ComboBox _from = new System.Windows.Controls.ComboBox { MinWidth = 220, Margin = new System.Windows.Thickness(4) };
        private readonly System.Windows.Controls.ComboBox _to = new System.Windows.Controls.ComboBox { MinWidth = 220, Margin = new System.Windows.Thickness(4) };
        /// <summary>
        /// Shows the count MoveAllItems returned after each move.
        /// </summary>
        private readonly System.Windows.Controls.TextBlock _status = new System.Windows.Controls.TextBlock { Margin = new System.Windows.Thickness(6) };

        public FrmItemsCategoryTransferWpf()
        {
            // This fixed name is also the form name of FrmItemsMoveCategory, which inherits this
            // constructor unchanged.
            Name = "FrmItemsMoveCategory";
            Text = "نقل الأصناف بين المجموعات";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(640, 220);
            var move = new System.Windows.Controls.Button { Content = "نقل", MinWidth = 90, Margin = new System.Windows.Thickness(4) };
            move.Click += (s, e) => MoveItems();
            var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(12), FlowDirection = System.Windows.FlowDirection.RightToLeft };
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "من المجموعة" });
            panel.Children.Add(_from);
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "إلى المجموعة" });
            panel.Children.Add(_to);
            panel.Children.Add(move);
            panel.Children.Add(_status);
            Controls.Add(new ElementHost { Dock = DockStyle.Fill, Child = panel });
            // Categories load when the window is shown, not in the constructor.
            Shown += (s, e) => LoadCategories();
        }

        private void LoadCategories()
        {
            // Both lists read the same view of one query sorted by name. SelectedValuePath makes
            // SelectedValue the CategoryID, and DisplayMemberPath shows the name.
            DataTable categories = new DatabaseAccess().GetData("SELECT CategoryID, CategoryName FROM itemcategories ORDER BY CategoryName");
            foreach (var combo in new[] { _from, _to })
            {
                combo.ItemsSource = categories.DefaultView;
                combo.SelectedValuePath = "CategoryID";
                combo.DisplayMemberPath = "CategoryName";
            }
        }

        /// <summary>Returns the number of items moved; nothing moves when the two categories are the same.</summary>
        public static int MoveAllItems(DatabaseAccess db, int fromCategoryId, int toCategoryId)
        {
            // Zero covers an empty selection coming from MoveItems. Choosing category 3 on both
            // sides returns 0 without touching the database.
            if (fromCategoryId <= 0 || toCategoryId <= 0 || fromCategoryId == toCategoryId) return 0;
            // The ids travel as parameters, and the result is whatever db.ExecuteNonQuery reports
            // for the UPDATE.
            return db.ExecuteNonQuery("UPDATE items SET CategoryID = @To WHERE CategoryID = @From",
                new MySqlParameter("@To", toCategoryId), new MySqlParameter("@From", fromCategoryId));
        }

        private void MoveItems()
        {
            // No selection maps to 0, which MoveAllItems rejects.
            int from = _from.SelectedValue == null ? 0 : Convert.ToInt32(_from.SelectedValue);
            int to = _to.SelectedValue == null ? 0 : Convert.ToInt32(_to.SelectedValue);
            _status.Text = MoveAllItems(new DatabaseAccess(), from, to).ToString();
        }
    }
}
