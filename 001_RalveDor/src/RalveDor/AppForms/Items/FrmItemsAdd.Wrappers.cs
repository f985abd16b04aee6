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

        // Filled from the quick-add result (BtnQuickAddItem_Click); this card keeps prices in the
        // unit grid, so these editors are not placed in its layout.
        private TextEdit Txt_Old_Price, Txt_PricePur, Txt_PriceSale, Txt_PricePur1, Txt_PriceSale1, Txt_PriceSale2, Txt_PriceSale3, Txt_PriceSale4;
        private GridLookUpEdit LkpManufacturer;
        /// <summary>Set after a quick add so the code and barcode are checked when their editors lose focus.</summary>
        private bool MelroliaCheckBarcodeOnItemCodeFocusLoss, MelroliaCheckBarcodeOnBarcodeFocusLoss;

        /// <summary>Reloads the id list so navigation reaches the item just added.</summary>
        private void FindItemsByData(FrmItemsQuickAddWpf.QuickAddedItemData data) => LoadItemIds();

        /// <summary>Shows the first barcode of the quick-added item in the embedded barcode hint.</summary>
        private void FillBarcodesPreviewFromBrkData(DataRow brkRow)
        {
            if (_lblEmbeddedBarcodeHint == null || brkRow == null || !brkRow.Table.Columns.Contains("barcode")) return;
            _lblEmbeddedBarcodeHint.Text = Convert.ToString(brkRow["barcode"]);
        }
    }
}
