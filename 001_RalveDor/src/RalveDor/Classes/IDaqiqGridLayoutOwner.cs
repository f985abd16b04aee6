/*
 * A form whose grid layout is kept under a key and can be saved on demand or reset;
 * IMelroliaGridLayoutOwner aliases it.
 */
global using IMelroliaGridLayoutOwner = RalveDor.Classes.IDaqiqGridLayoutOwner;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;

namespace RalveDor.Classes
{
    public interface IDaqiqGridLayoutOwner
    {
        string GridLayoutKey { get; }
        void SaveGridLayoutNow();
        void ResetGridLayout();
    }
}
