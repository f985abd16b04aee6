using System;
using System.Data;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;

namespace RalveDor.AppForms.Items
{
    public partial class FrmItemsAdd : FrmTmp
    {
        /// <summary>Commits the open edits of the bundle and recipe line grids to their rows.</summary>
        private void UpdateCurrentGridRows()
        {
            _gvBundleLines?.CloseEditor();
            _gvBundleLines?.UpdateCurrentRow();
            _gvRecipeLines?.CloseEditor();
            _gvRecipeLines?.UpdateCurrentRow();
        }

        /// <summary>Brings the lines of one composition type (1 bundle, 2 recipe) in line with their component units.</summary>
        private void ValidateCompositionLines(int compositionType)
        {
            if (_advancedConfigData?.CompositionLines == null) return;
            foreach (DataRow row in _advancedConfigData.CompositionLines.Rows)
            {
                if (IsLiveRow(row) && ToIntOrDefault(row[Localization2.UiStrings.CompositionTypeField()], 0) == compositionType)
                    SyncCompositionRow(row, compositionType);
            }
        }

        /// <summary>Writes the header editors of the type into its composition row.</summary>
        private void UpdateCompositionState(int compositionType) => CaptureAdvancedGridrows(compositionType);

        private void MarkRowChanged(GridLookUpEdit parentLookup) => CaptureAdvancedGridrows(parentLookup == _lkpBundleParentUnit ? 1 : 2);

        private void LoadCompositionTemplate(bool isBundle) => RefreshCompositionPanel(isBundle ? 1 : 2);

        private void EnsureEditableCompositionLines() => EnsureCompositionColumns();

        private void ClearCompositionCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (sender == _chkClearBundleData) OnClearBundleDataChanged(sender, e);
            else OnClearRecipeDataChanged(sender, e);
        }

        private static string LocalizeCaptionKey(string key) => RalveDor.Localization.AppLanguageManager.T(key, key);

        /// <summary>Re-applies the rights to whichever of Save/Update is shown.</summary>
        private void ApplyCurrentToolbarAvailability()
        {
            BtnSave.Enabled = UserPermission.CanAdd || UserPermission.CanEdit;
            BtnUpdate.Enabled = UserPermission.CanEdit;
        }

        /// <summary>A unit row with neither a unit name nor a barcode is dropped before save.</summary>
        private bool IsUnitRowPendingDelete(DataRow row)
        {
            string unitName = ToTrimmedString(row.Table.Columns.Contains(nameof(DTO.ViewItemsUnitsComposition.UnitName)) ? row[nameof(DTO.ViewItemsUnitsComposition.UnitName)] : null);
            return string.IsNullOrWhiteSpace(unitName) && string.IsNullOrWhiteSpace(GetUnitBarcodeForRow(row));
        }

        /// <summary>Clears the search box; ResetToNewItem clears the item fields.</summary>
        private void ClearControls() => ClearTxtSearch();

        /// <summary>A new item starts with Save shown and Update hidden.</summary>
        private void InitHideBarItem() => BtnUpdate.Visibility = BarItemVisibility.Never;

        private void InitializeItemControls() => SetupSearchPopup();
    }
}
