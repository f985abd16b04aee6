using System.Windows.Controls;

namespace RalveDor.AppForms.Items
{
    public sealed partial class ItemsQuickAddWpfSurface : UserControl
    {
    }
}
