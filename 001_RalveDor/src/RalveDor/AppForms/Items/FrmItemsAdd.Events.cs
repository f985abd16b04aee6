/*
 * Handles the item add/edit form's search popup, loading an existing item into the editors and
 * grids, resetting to a blank new item, preparing grid rows before a save, and choosing an image.
 * Key presses in the search box go through HandleSearchPopupKeyDown. While the popup is open, keys
 * move or confirm the selection; otherwise Enter runs a search and opens the first match. Opening
 * an item goes through OpenSearchedItem, which may ask before discarding added unit rows, and then
 * InitEditItemFromOutside. That method holds the id as pending while the initial load or the
 * background loader is unfinished, and otherwise calls LoadItemData. LoadItemData and
 * ResetToNewItem both rebind the grids through RefreshGridsData and the advanced tabs through
 * BindItemView, and each swaps which of Save and Update is visible. Saving posts grid edits, drops
 * blank rows, relinks store rows to units, validates, copies the form into xItem, and then runs
 * the save and completion handlers one after the other.
 */
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Other;

namespace RalveDor.AppForms.Items
{
    public partial class FrmItemsAdd
    {
        #region Search Event Handlers

        /// <summary>
        /// Handles draw item event for custom search results
        /// </summary>
        private void DrawSearchPopupItem(object? sender, DrawItemEventArgs e)
        {
            // Owner-draw can raise this event with an index of -1, for example on an empty list,
            // and then there is no item to paint.
            if (e.Index < 0) return;

            e.DrawBackground();
            
            // Only ItemLookupRow entries get text; any other object in the list is left with just
            // the painted background.
            var itemData = _searchPopup.Items[e.Index] as ItemLookupRow;
            if (itemData == null) return;

            // Draw item name
            var nameBrush = (e.State & DrawItemState.Selected) == DrawItemState.Selected
                ? SystemBrushes.HighlightText
                : SystemBrushes.ControlText;
            
            e.Graphics.DrawString(
                itemData.ItemName,
                _searchPopup.Font,
                nameBrush,
                e.Bounds.X + 5,
                e.Bounds.Y + 2);

            // Draw code, English name, and barcodes (smaller, gray)
            using (var smallFont = new System.Drawing.Font(_searchPopup.Font.FontFamily, 8))
            using (var greyBrush = new System.Drawing.SolidBrush(Color.Gray))
            {
                // Each optional part carries its own separator only when it has a value, so empty
                // fields leave no stray separators. The code part falls back to a fixed label when
                // the item has no code. Example: code "A1", no Latin name and barcodes "123" give
                // the code label plus "A1", then the separator and barcode label plus "123".
                var latinNamePart = string.IsNullOrWhiteSpace(itemData.ItemNameLatin) ? string.Empty : "  |  " + itemData.ItemNameLatin;
                var codePart = string.IsNullOrWhiteSpace(itemData.ItemCode) ? "بدون كود" : "كود: " + itemData.ItemCode;
                var barcodePart = string.IsNullOrWhiteSpace(itemData.Barcodes) ? string.Empty : "  |  الباركود: " + itemData.Barcodes;

                var details = codePart + latinNamePart + barcodePart;
                e.Graphics.DrawString(details, smallFont, greyBrush, e.Bounds.X + 5, e.Bounds.Y + 18);
            }

            // The focus rectangle is drawn last so it sits on top of both text lines.
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Handles measure item event to set item height
        /// </summary>
        private void MeasureSearchPopupItem(object? sender, MeasureItemEventArgs e)
        {
            // The height must leave room for the second line, which starts at Y+18 in an 8-point
            // font.
            e.ItemHeight = 40; // Taller for two-line display
        }

        /// <summary>
        /// Handles key down for search popup navigation
        /// </summary>
        private void HandleSearchPopupKeyDown(object? sender, KeyEventArgs e)
        {
            // With the popup open, the navigation keys are consumed here. With it closed, Enter
            // becomes a direct lookup of the typed text, which suits a scanner that sends the code
            // followed by Enter.
            if (_isSearchPopupVisible)
            {
                switch (e.KeyCode)
                {
                    case Keys.Return:
                        // With no highlighted row, Enter takes the first row so the top match
                        // opens. On an empty list nothing opens, but the key is still marked
                        // handled.
                        if (_selectedSearchIndex >= 0)
                        {
                            SelectCurrentSearchItem();
                        }
                        else if (_searchPopup.Items.Count > 0)
                        {
                            _selectedSearchIndex = 0;
                            SelectCurrentSearchItem();
                        }
                        e.Handled = true;
                        break;

                    case Keys.Escape:
                        HideSearchPopup();
                        e.Handled = true;
                        break;

                    // Up stops at index 0 and Down stops at the last row; there is no wrap-around.
                    // Setting SelectedIndex also raises OnSearchPopupSelectedIndexChanged, which
                    // writes the same value back into the cached index.
                    case Keys.Up:
                        if (_selectedSearchIndex > 0)
                        {
                            _selectedSearchIndex--;
                            _searchPopup.SelectedIndex = _selectedSearchIndex;
                        }
                        e.Handled = true;
                        break;

                    case Keys.Down:
                        // On an empty list Count - 1 is -1, so the test fails and the index does
                        // not move.
                        if (_selectedSearchIndex < _searchPopup.Items.Count - 1)
                        {
                            _selectedSearchIndex++;
                            _searchPopup.SelectedIndex = _selectedSearchIndex;
                        }
                        e.Handled = true;
                        break;
                }
            }
            else
            {
                // Handle Enter key in search box without popup (for barcode scanner)
                if (e.KeyCode == Keys.Return && TxtSearch.Text.Trim().Length > 0)
                {
                    // The key is marked handled before searching so the editor does not process
                    // this Enter any further.
                    e.Handled = true;
                    // _searchResults is read as soon as PerformSearch returns, so that call must
                    // have filled it by then.
                    PerformSearch(TxtSearch.Text.Trim());

                    // When several rows match, only the first one is opened.
                    if (_searchResults.Rows.Count > 0)
                    {
                        // Items found - select first item
                        OpenSearchedItem(Convert.ToInt32(_searchResults.Rows[0][MgtItemsColumns.ItemID]));
                    }
                    else
                    {
                        // Item not found
                        xClsMain.ShowValidationAlert($"المنتج '{TxtSearch.Text}' غير موجود");
                        // Clearing the box and refocusing it readies it for the next scan.
                        TxtSearch.Text = string.Empty;
                        TxtSearch.Focus();
                    }
                }
                // If search is empty and Enter pressed, move to item name field
                else if (e.KeyCode == Keys.Return && TxtSearch.Text.Trim().Length == 0)
                {
                    e.Handled = true;
                    // Enter on an empty search box moves on to the name field so keyboard entry of
                    // a new item can continue.
                    TxtItemName.Focus();
                }
            }
        }

        /// <summary>
        /// Handles selection change in search popup
        /// </summary>
        private void OnSearchPopupSelectedIndexChanged(object? sender, EventArgs e)
        {
            // Keeps the cached index in step with mouse or code-driven selection changes, because
            // SelectCurrentSearchItem reads the cached field and not the list.
            _selectedSearchIndex = _searchPopup.SelectedIndex;
        }

        /// <summary>
        /// Handles mouse click on search popup
        /// </summary>
        private void SearchPopupMouseClick(object? sender, MouseEventArgs e)
        {
            // IndexFromPoint returns -1 when the click lands outside every item, such as the blank
            // area below the last row, and that case is ignored.
            int index = _searchPopup.IndexFromPoint(e.Location);
            if (index >= 0)
            {
                // Setting SelectedIndex first updates _selectedSearchIndex through the change
                // handler, and SelectCurrentSearchItem then relies on that value.
                _searchPopup.SelectedIndex = index;
                SelectCurrentSearchItem();
            }
        }

        /// <summary>
        /// Handles key down on search text box
        /// </summary>
        private void OnItemSearchKeyDown(object? sender, KeyEventArgs e)
        {
            // The search box forwards to the shared handler, so the popup keys work while focus
            // stays in the text box.
            HandleSearchPopupKeyDown(sender, e);
        }

        /// <summary>
        /// Starts a short timer that then hides the search popup
        /// </summary>
        private void StartPopupHideTimer(object? sender, EventArgs e)
        {
            // Each call creates its own timer object, so several quick leave events start several
            // independent timers. Owner and timer are assigned before Start so the tick handler
            // has both when it first runs.
            var hideTimer = new PopupHideTimer();
            hideTimer.Owner = this;
            hideTimer.timer = new System.Windows.Forms.Timer();
            // Each leave starts a timer that fires after 200 ms.
            hideTimer.timer.Interval = 200;
            hideTimer.timer.Tick += hideTimer.OnTimerTick;
            hideTimer.timer.Start();
        }

        #endregion

        #region Search Methods

        /// <summary>
        /// Selects the current item in search popup and populates form
        /// </summary>
        private void SelectCurrentSearchItem()
        {
            // The bounds check guards against an index that no longer fits after the list was
            // refilled or emptied.
            if (_selectedSearchIndex >= 0 && _selectedSearchIndex < _searchPopup.Items.Count)
            {
                var itemData = _searchPopup.Items[_selectedSearchIndex] as ItemLookupRow;

                if (itemData != null)
                {
                    // The item is opened before the popup is hidden. OpenSearchedItem catches its
                    // own exceptions, so the popup is hidden even when loading fails or the user
                    // cancels the warning.
                    OpenSearchedItem(itemData.ItemID);
                    HideSearchPopup();
                }
            }
        }

        /// <summary>
        /// Loads item data into form from search results with alerts
        /// </summary>
        private void OpenSearchedItem(int itemId)
        {
            try
            {
                // Validate input
                if (itemId <= 0)
                {
                    // Ids of zero or below are reported and the form is left as it is.
                    xClsMain.ShowValidationAlert("معرف المنتج غير صحيح");
                    return;
                }

                // Warn user if there are unsaved units/stores
                if (!IsEditMode && xItem.Dt_Units.Rows.Count > 0)
                {
                    // The prompt appears only in new-item mode and only if at least one unit row
                    // is in the Added state. Edit mode never prompts, even when rows have been
                    // added.
                    var hasNewUnits = xItem.Dt_Units.Rows.Cast<DataRow>().Any(row => row.RowState == DataRowState.Added);
                    if (hasNewUnits)
                    {
                        var result = MessageBox.Show(
                            "سيتم مسح الوحدات والمخازن الجديدة غير المحفوظة. هل تريد المتابعة؟",
                            "تحذير",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question);

                        // Answering No keeps the current entry and selects the search text so a
                        // new query can be typed over it.
                        if (result != DialogResult.Yes)
                        {
                            TxtSearch.Focus();
                            TxtSearch.SelectAll();
                            return;
                        }
                    }
                }

                // InitEditItemFromOutside may only record the id as pending, if the first load has
                // not finished or the loader is busy. The success alert below still runs in that
                // case and uses whatever name xItem holds at that moment.
                InitEditItemFromOutside(itemId);
                ApplyCurrentToolbarAvailability();
                xClsMain.ShowAlert($"تم تحميل بيانات المنتج: {xItem.ItemName}");
            }
            catch (Exception ex)
            {
                // Any failure while loading is logged under the inventory category and shown as an
                // error alert, so it does not propagate into the key or click handler that started
                // the load.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, "Load_Item_From_Search", null, null, "FrmItemsAdd", null, null, null, MelroliaErrorSeverity.Error);
                xClsMain.ShowErrorAlert("فشل تحميل بيانات المنتج");
            }
        }

        /// <summary>
        /// Loads item data by barcode with auto-selection
        /// </summary>
        private void OpenItemByBarcode(string barcode)
        {
            try
            {
                // A positive id means a product matched the barcode; zero or below means none did.
                var resolvedItemId = xItem.ResolveItemIdByBarcode(barcode);

                if (resolvedItemId > 0)
                {
                    OpenSearchedItem(resolvedItemId);
                }
                else
                {
                    xClsMain.ShowValidationAlert("لا يوجد منتج مرتبط بهذا الباركود");
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, "Load_Item_From_Barcode", null, null, "FrmItemsAdd", null, null, null, MelroliaErrorSeverity.Error);
                xClsMain.ShowErrorAlert("فشل تحميل البيانات من الباركود");
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Initializes form with new item (between barcode scans)
        /// </summary>
        public void InitNewItemFromOutside()
        {
            // While the background loader runs, the reset request is dropped and not deferred;
            // edit requests, by contrast, are kept as pending.
            if (bgwLoad.IsBusy)
            {
                return;
            }

            // -1 means the form is not positioned on any entry of the itemIds navigation list.
            currentItemIndex = -1; // Reset navigation
            ResetToNewItem();
        }

        /// <summary>
        /// Initializes form with specific item ID (from item card)
        /// </summary>
        public void InitEditItemFromOutside(int itemId)
        {
            // ItemID and IsEditMode are set even when loading is postponed. pendingItemIdToLoad
            // keeps the most recently requested id until a load clears it, and a later call
            // overwrites it.
            ItemID = itemId;
            IsEditMode = true;
            pendingItemIdToLoad = itemId;

            if (!_initialItemsAddLoadCompleted || bgwLoad.IsBusy)
            {
                return;
            }

            // The pending id is cleared before loading directly; LoadItemData clears it as well.
            pendingItemIdToLoad = null;
            LoadItemData(itemId);
        }

        #endregion

        #region Item Operations


        /// <summary>
        /// Initializes form for adding new item
        /// </summary>
        private void ResetToNewItem()
        {
            IsEditMode = false;
            TxtItemName.Text = TxtItemCode.Text = string.Empty;
            TxtItemNameLateny.Text = string.Empty;
            ChkDefultItemName.Checked = false;

            LkpCatItem.EditValue = null;
            LkpType.EditValue = 0;
            ChkActive.Checked = true;

            ResetVatFields();

            // The unit id seed and the barcode seed are set back to their starting values for the
            // fresh item.
            _tempItemUnitIdSeed = -1;

            _nextBarcodeSeed = string.Empty;

            // The new-item tables are fetched first. Every row is then deleted and AcceptChanges
            // is called, so both tables keep their columns but hold no rows and no pending
            // changes.
            xItem.Data_Get_NewItemUnit();
            xItem.Data_Get_NewItemStores();

            if (xItem.Dt_Units != null)
            {
                // Rows are enumerated from a ToList snapshot because Delete on an Added row
                // removes it from the collection at once, and doing that during enumeration of the
                // live collection would throw.
                foreach (DataRow row in xItem.Dt_Units.Rows.Cast<DataRow>().ToList())
                {
                    if (row.RowState != DataRowState.Deleted)
                    {
                        row.Delete();
                    }
                }
                xItem.Dt_Units.AcceptChanges();
            }

            if (xItem.Dt_Stores != null)
            {
                foreach (DataRow row in xItem.Dt_Stores.Rows.Cast<DataRow>().ToList())
                {
                    if (row.RowState != DataRowState.Deleted)
                    {
                        row.Delete();
                    }
                }
                xItem.Dt_Stores.AcceptChanges();
            }

            // Store columns are ensured before rebinding so the store grid sees the full column
            // set.
            EnsureStoreColumns();
            RefreshGridsData();

            // ItemID 0 marks the entity as new; LoadUnitFlags, for example, returns immediately
            // for ids of zero or below.
            xItem.ItemID = 0;
            ClearPharmaFields();

            // Passing true also resets the composition fields before the advanced tabs are
            // rebound.
            BindItemView(true);
            ShowUnitPanel();
            ApplyPermissions();

            // A new item shows only Save; LoadItemData does the reverse for an existing item.
            BtnSave.Visibility = BarItemVisibility.Always;
            BtnUpdate.Visibility = BarItemVisibility.Never;
            ApplyCurrentToolbarAvailability();
            RefreshItemImage();

            TxtItemName.Focus();
        }

        /// <summary>
        /// Binds the advanced tabs and helper editors for the current item
        /// </summary>
        private void BindItemView(bool resetComposition)
        {
            // Composition fields, advanced config and scale settings are reset before any data is
            // loaded into them for the current item.
            ResetCompositionFields(resetComposition);
            InitAdvancedConfig();
            ResetScaleSettings();

            // The flag is true only while the three clear check boxes are set back to unchecked.
            // The finally block clears it even if one of those setters throws.
            _advancedUiBinding = true;
            try
            {
                if (_chkClearBundleData != null) _chkClearBundleData.Checked = false;
                if (_chkClearRecipeData != null) _chkClearRecipeData.Checked = false;
                if (_chkClearAccountData != null) _chkClearAccountData.Checked = false;
            }
            finally
            {
                _advancedUiBinding = false;
            }

            // Advanced data, scale settings and the account state are loaded after the reset, so
            // they overwrite the defaults set above.
            LoadAdvancedData();
            LoadScaleSettings();
            RefreshAdvancedUi();
            LoadAccountActiveState();
            // Once the window handle exists, focusing the first unit row is queued with
            // BeginInvoke so it runs after the current message, and the method returns at that
            // point. The three calls after this block run only when no handle exists yet.
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(FocusFirstUnitRow));
                return;
            }

            LoadAccountActiveState();
            LoadScaleRow();
            RefreshUnitPanel();
        }

        /// <summary>
        /// Rebinds the unit and store grids to the item tables
        /// </summary>
        private void RefreshGridsData()
        {
            // A form that is closing or already disposed is not rebound.
            if (IsDisposed || Disposing)
            {
                return;
            }

            // Pending cell edits are closed and committed before the data source is swapped, so
            // they reach the table. Disposed or invalid-state exceptions are swallowed because the
            // grids may be torn down during this call.
            try
            {
                if (GvUnit != null && GvUnit.GridControl != null && !GvUnit.GridControl.IsDisposed)
                {
                    GvUnit.CloseEditor();
                    GvUnit.UpdateCurrentRow();
                }
                if (GvStore != null && GvStore.GridControl != null && !GvStore.GridControl.IsDisposed)
                {
                    GvStore.CloseEditor();
                    GvStore.UpdateCurrentRow();
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }

            try
            {
                // BeginDataUpdate pairs with EndDataUpdate in the finally block to hold off grid
                // redraws while both sources are reset. Setting the source to null first forces a
                // full rebind even when the same table instance is assigned again.
                GvUnit?.BeginDataUpdate();
                GvStore?.BeginDataUpdate();
                if (GcUnit != null)
                {
                    GcUnit.DataSource = null;
                    GcUnit.DataSource = xItem.Dt_Units;
                    GcUnit.RefreshDataSource();
                }
                if (GcStore != null)
                {
                    GcStore.DataSource = null;
                    GcStore.DataSource = xItem.Dt_Stores;
                    GcStore.RefreshDataSource();
                }
            }
            finally
            {
                // Each EndDataUpdate has its own try block, so a failure on the unit view does not
                // leave the store view suspended.
                try
                {
                    GvUnit?.EndDataUpdate();
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
                try
                {
                    GvStore?.EndDataUpdate();
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }

            // After rebinding, the unit lookup is rebuilt, decimal formatting is applied to both
            // views, and both views are refreshed so they show the new format.
            RefreshUnitLookUp();
            MelroliaGridDecimalFormatHelper.ApplySmartDecimalFormat(GvUnit, null);
            MelroliaGridDecimalFormatHelper.ApplySmartDecimalFormat(GvStore, null);
            GvUnit?.RefreshData();
            GvStore?.RefreshData();
        }

        /// <summary>
        /// Loads item data for editing from item card
        /// </summary>
        private void LoadItemData(int itemId)
        {
            // Ids of zero or below are ignored and no form state changes.
            if (itemId <= 0) return;

            IsEditMode = true;
            ItemID = itemId;
            pendingItemIdToLoad = null;

            // Track the item index for navigation
            int foundIndex = itemIds?.IndexOf(itemId) ?? -1;
            // If the id is not in itemIds, or the list is not loaded, currentItemIndex keeps its
            // previous value.
            if (foundIndex >= 0)
            {
                currentItemIndex = foundIndex;
            }

            // Close any active editors / detach data sources before reload to avoid handle thrash.
            try
            {
                // The grids stay unbound while the tables are refilled; RefreshGridsData binds
                // them again further down.
                if (GvUnit != null && GvUnit.GridControl != null && !GvUnit.GridControl.IsDisposed)
                {
                    GvUnit.CloseEditor();
                }
                if (GvStore != null && GvStore.GridControl != null && !GvStore.GridControl.IsDisposed)
                {
                    GvStore.CloseEditor();
                }
                if (GcUnit != null && !GcUnit.IsDisposed)
                {
                    GcUnit.DataSource = null;
                }
                if (GcStore != null && !GcStore.IsDisposed)
                {
                    GcStore.DataSource = null;
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }

            xItem.ItemID = itemId;
            // xItem.ItemID must be set first because GetItemData is called with no arguments and
            // reads the item for the entity's current id.
            xItem.GetItemData();

            TxtItemName.Text = xItem.ItemName;
            // A null Latin name is shown as an empty text box.
            TxtItemNameLateny.Text = xItem.ItemNameLatin ?? string.Empty;
            ChkDefultItemName.Checked = xItem.UseLatinNameAsDefault;
            TxtItemCode.Text = xItem.ItemCode;
            LkpCatItem.EditValue = xItem.CategoryID;
            LkpType.EditValue = xItem.ItemType;
            ChkActive.Checked = xItem.IsActive;

            LoadVatFromItem();
            LoadPharmaProfile();

            _tempItemUnitIdSeed = -1;

            _nextBarcodeSeed = string.Empty;

            // Units are loaded before LoadUnitFlags adds and fills the flag columns, and before
            // stores, because each store row below is matched against the unit rows.
            xItem.Data_Get_ItemUnits();
            LoadUnitFlags();
            
            xItem.Data_Get_ItemStores();
            EnsureStoreColumns();
            // For each live store row: a blank store code is filled from the unit barcode, a
            // missing unit link is filled, and StoreNo is copied from the unit row whose barcode
            // equals the store code.
            foreach (DataRow dr in xItem.Dt_Stores.Rows)
            {
                if (dr.RowState != DataRowState.Deleted)
                {
                    var storeCode = (dr[MgtItemsColumns.StCode]?.ToString() ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(storeCode))
                    {
                        var resolvedStoreCode = GetUnitBarcodeForRow(dr);
                        if (!string.IsNullOrWhiteSpace(resolvedStoreCode))
                        {
                            dr[MgtItemsColumns.StCode] = resolvedStoreCode;
                        }
                    }

                    // A link value of 0, which is also ToIntOrDefault's result for an unreadable
                    // value, counts as no unit link yet; the link is written only when the lookup
                    // returns a positive id.
                    if (ToIntOrDefault(dr[MgtItemUnitColumns.id], 0) == 0)
                    {
                        var unitId = ToIntOrDefault(dr[MgtItemsColumns.StoreID], 0);
                        var itemUnitId = GetItemUnitIdByUnitId(unitId);
                        if (itemUnitId > 0)
                        {
                            dr[MgtItemUnitColumns.id] = itemUnitId;
                        }
                    }

                    var lookupCode = (dr[MgtItemsColumns.StCode]?.ToString() ?? string.Empty).Trim();
                    var mappedRow = FindUnitRowByBarcode(lookupCode);
                    // StoreNo is copied only when a unit row matched and the store table actually
                    // has that column.
                    if (mappedRow != null && dr.Table.Columns.Contains(MgtItemsColumns.StoreNo))
                    {
                        dr[MgtItemsColumns.StoreNo] = (mappedRow[MgtItemsColumns.StoreNo]?.ToString() ?? string.Empty);
                    }
                }
            }

            // The grids are rebound only after both tables reach their final state.
            RefreshGridsData();
            ApplyPermissions();

            // An existing item shows only Update, the reverse of ResetToNewItem.
            BtnSave.Visibility = BarItemVisibility.Never;
            BtnUpdate.Visibility = BarItemVisibility.Always;

            BindItemView(true);
            RefreshItemImage();
            ApplyCurrentToolbarAvailability();
        }

        /// <summary>
        /// Reads the main, sale and purchase flags and the unit ratio for each unit of a saved item
        /// from a stored procedure, and writes them into the unit rows. Any of the four columns the
        /// table lacks is added first. A missing table or an item id of zero or below ends the call
        /// with no change.
        /// </summary>
        private void LoadUnitFlags()
        {
            var units = xItem?.Dt_Units;
            if (units == null || xItem.ItemID <= 0)
            {
                return;
            }

            if (!units.Columns.Contains(MgtItemsColumns.IsMain))
            {
                units.Columns.Add(MgtItemsColumns.IsMain, typeof(bool));
            }
            if (!units.Columns.Contains(MgtItemsColumns.IsSale))
            {
                units.Columns.Add(MgtItemsColumns.IsSale, typeof(bool));
            }
            if (!units.Columns.Contains(MgtItemsColumns.IsPurchase))
            {
                units.Columns.Add(MgtItemsColumns.IsPurchase, typeof(bool));
            }
            if (!units.Columns.Contains(MgtItemsColumns.UnitRatio))
            {
                units.Columns.Add(MgtItemsColumns.UnitRatio, typeof(int));
            }

            var dt = new DataTable();
            // Result rows are keyed by unit row id so each unit row can find its flags in one
            // dictionary lookup.
            xItem.xClsDb.GetData("Sp007_Item_Units_RatioFlags_Select", new MySql.Data.MySqlClient.MySqlParameter[]
            {
                new MySql.Data.MySqlClient.MySqlParameter(MgtItemUnitColumns.nItemID, MySql.Data.MySqlClient.MySqlDbType.Int32)
                {
                    Value = xItem.ItemID
                }
            }, dt);

            var flags = new System.Collections.Generic.Dictionary<int, DataRow>();
            foreach (DataRow row in dt.Rows)
            {
                // If the result has duplicate ids, the last row wins because the indexer
                // overwrites earlier entries.
                flags[Convert.ToInt32(row[MgtItemUnitColumns.id])] = row;
            }

            foreach (DataRow unitRow in units.Rows)
            {
                if (unitRow.RowState == DataRowState.Deleted)
                {
                    continue;
                }
                // Unit rows with no matching result row keep their current values, which are null
                // in any column just added.
                if (!flags.TryGetValue(ToIntOrDefault(unitRow[MgtItemUnitColumns.id], 0), out var flagsRow))
                {
                    continue;
                }

                // The Unchanged state is recorded before writing, and AcceptChanges restores it
                // afterwards, so loaded flags do not count as user edits. For example, an
                // Unchanged row turns Modified on the first write and goes back to Unchanged.
                // Added or Modified rows keep their state.
                var unchanged = unitRow.RowState == DataRowState.Unchanged;
                // Flags arrive as integers and only the value 1 maps to true; a value such as 2
                // gives false.
                unitRow[MgtItemsColumns.IsMain] = Convert.ToInt32(flagsRow[MgtItemsColumns.IsMain]) == 1;
                unitRow[MgtItemsColumns.IsSale] = Convert.ToInt32(flagsRow[MgtItemsColumns.IsSale]) == 1;
                unitRow[MgtItemsColumns.IsPurchase] = Convert.ToInt32(flagsRow[MgtItemsColumns.IsPurchase]) == 1;
                unitRow[MgtItemsColumns.UnitRatio] = Convert.ToInt32(flagsRow[MgtItemsColumns.UnitRatio]);
                if (unchanged)
                {
                    unitRow.AcceptChanges();
                }
            }
        }

        /// <summary>
        /// Posts pending edits of the scale, bundle and recipe editors
        /// </summary>
        private void CloseGridEditors()
        {
            // Scale settings and advanced grid rows are captured first, then each bundle and
            // recipe editor is closed, posted and its current row committed, so pending cell
            // values reach their tables.
            CaptureScaleSettingsFromUi();
            CaptureAdvancedGridrows(1);
            CaptureAdvancedGridrows(2);

            if (_gvBundleLines != null)
            {
                _gvBundleLines.CloseEditor();
                _gvBundleLines.PostEditor();
                _gvBundleLines.UpdateCurrentRow();
            }
            if (_gvRecipeLines != null)
            {
                _gvRecipeLines.CloseEditor();
                _gvRecipeLines.PostEditor();
                _gvRecipeLines.UpdateCurrentRow();
            }
        }

        /// <summary>
        /// Validates and saves item
        /// </summary>
        private void TrySaveItem(bool isUpdate)
        {
            // isUpdate selects which permission applies: edit rights for an update, add rights for
            // a new item.
            if (isUpdate)
            {
                if (!UserPermission.CanEdit)
                {
                    xClsMain.ShowValidationAlert("ليست لديك صلاحية تعديل الأصناف");
                    return;
                }
            }
            else
            {
                if (!UserPermission.CanAdd)
                {
                    xClsMain.ShowValidationAlert("ليست لديك صلاحية إضافة أصناف");
                    return;
                }
            }

            // A name is required, and the Latin-name-as-default option needs a non-empty Latin
            // name.
            if (string.IsNullOrWhiteSpace(TxtItemName.Text))
            {
                xClsMain.ShowErrorAlert("يجب إدخال اسم الصنف");
                TxtItemName.Focus();
                return;
            }

            if (ChkDefultItemName.Checked && string.IsNullOrWhiteSpace(TxtItemNameLateny.Text))
            {
                xClsMain.ShowValidationAlert("لا يمكن جعل الاسم اللاتيني الافتراضي وهو فارغ");
                TxtItemNameLateny.Focus();
                return;
            }

            // Ensure editors are closed and pending edits are posted before validation/save.
            GcUnit.MainView.PostEditor();
            GcUnit.MainView.UpdateCurrentRow();
            GcStore.MainView.PostEditor();
            GcStore.MainView.UpdateCurrentRow();
            CloseGridEditors();
            // SyncGridRowsBeforeSave removes blank rows and relinks store rows. It runs before
            // barcode assignment and validation so both work on the final set of rows.
            SyncGridRowsBeforeSave();

            if (CkAutoCode != null && CkAutoCode.Checked)
            {
                // Missing barcodes are filled only when the auto-code check box exists and is
                // checked.
                AssignMissingBarcodes();
            }

            // Account, scale and pharma checks run in that order, and the first one that returns
            // false ends the save before anything is copied into the entity.
            if (!ValidateAccountSettings())
            {
                return;
            }

            if (!ValidateScaleSettings())
            {
                return;
            }

            if (!EnsurePharmaTable())
            {
                return;
            }

            // The entity is filled only after every check has passed.
            CopyFormToItem();

            try
            {
                // The save runs on the UI thread. SaveItemsInBackground is called directly with
                // isUpdate as its argument, then OnSaveCompleted with empty completion args (no
                // error, not cancelled). The form stays disabled with a wait cursor until the
                // finally block restores it, even if the save throws.
                UseWaitCursor = true;
                Enabled = false;
                SaveItemsInBackground(this, new DoWorkEventArgs(isUpdate));
                OnSaveCompleted(this, new RunWorkerCompletedEventArgs(null, null, false));
            }
            finally
            {
                Enabled = true;
                UseWaitCursor = false;
            }
        }

        /// <summary>
        /// Copies the form values into the item entity
        /// </summary>
        private void CopyFormToItem()
        {
            // Populate item entity
            xItem.ItemName = TxtItemName.Text.Trim();
            xItem.ItemNameLatin = TxtItemNameLateny.Text.Trim();
            // The Latin-as-default flag is stored as true only when the Latin name is non-empty.
            xItem.UseLatinNameAsDefault = ChkDefultItemName.Checked && !string.IsNullOrWhiteSpace(TxtItemNameLateny.Text);
            xItem.ItemCode = TxtItemCode.Text.Trim();
            // An empty lookup is stored as 0 for both category and type.
            xItem.CategoryID = LkpCatItem.EditValue != null ? Convert.ToInt32(LkpCatItem.EditValue) : 0;
            xItem.ItemType = LkpType.EditValue != null ? Convert.ToInt32(LkpType.EditValue) : 0;
            xItem.IsActive = ChkActive.Checked;
            SaveVatToItem();

            // Update grid data sources
            xItem.Dt_Units = GcUnit.DataSource as DataTable;
            // The tables are taken from the grid data sources; `as` yields null for a source that
            // is not a DataTable.
            xItem.Dt_Stores = GcStore.DataSource as DataTable;
        }

        /// <summary>
        /// Loads all items for navigation
        /// </summary>
        private void LoadItemIds()
        {
            // On a failed connection check the method returns with itemIds unchanged.
            try
            {
                if (!xItem.xClsDb.CheckConn())
                {
                    xClsMain.ShowErrorAlert("فشل الاتصال.");
                    return;
                }

                var dt = xItem.GetAllItems();
                // Field<int> throws on a null ItemID; that exception is caught below, logged, and
                // leaves itemIds unchanged.
                itemIds = dt.AsEnumerable()
                    .Select(row => row.Field<int>(MgtItemsColumns.ItemID))
                    .ToList();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, "Load_All_Items", null, null, "FrmItemsAdd", null, null, null, MelroliaErrorSeverity.Error);
                xClsMain.ShowErrorAlert("فشل تحميل المنتجات");
            }
        }

        /// <summary>
        /// Returns true when either table has any row that is not Unchanged (Added, Modified or
        /// Deleted). Returns false if either table is null, even when the other one has changes.
        /// </summary>
        private bool HasUnitOrStoreRows()
        {
            if (xItem.Dt_Units == null || xItem.Dt_Stores == null)
            {
                return false;
            }

            var unitsDirty = xItem.Dt_Units.Rows.Cast<DataRow>().Any(r => r.RowState != DataRowState.Unchanged);
            var storesDirty = xItem.Dt_Stores.Rows.Cast<DataRow>().Any(r => r.RowState != DataRowState.Unchanged);
            return unitsDirty | storesDirty;
        }

        /// <summary>
        /// Removes the unit rows that IsUnitRowPendingDelete selects. Added rows are removed
        /// outright; other rows are marked Deleted and stay in the table until changes are
        /// accepted. The rows are collected into a list before any change so the live collection is
        /// not altered during enumeration.
        /// </summary>
        private void RemoveDeletedUnitRows()
        {
            if (xItem?.Dt_Units == null)
            {
                return;
            }

            foreach (var row in xItem.Dt_Units.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted).Where(r => IsUnitRowPendingDelete(r)).ToList())
            {
                if (row.RowState == DataRowState.Added)
                {
                    row.Table.Rows.Remove(row);
                }
                else
                {
                    row.Delete();
                }
            }

            GcUnit.RefreshDataSource();
        }

        /// <summary>
        /// Same pattern as RemoveDeletedUnitRows, but for store rows that IsRowBlank selects.
        /// </summary>
        private void RemoveDeletedStoreRows()
        {
            if (xItem?.Dt_Stores == null)
            {
                return;
            }

            foreach (var row in xItem.Dt_Stores.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted).Where(IsRowBlank).ToList())
            {
                if (row.RowState == DataRowState.Added)
                {
                    row.Table.Rows.Remove(row);
                }
                else
                {
                    row.Delete();
                }
            }

            GcStore.RefreshDataSource();
        }

        /// <summary>
        /// Posts grid edits, drops empty rows and links store rows to their units before saving
        /// </summary>
        private void SyncGridRowsBeforeSave()
        {
            // MainView is accessed null-conditionally here, so a grid without a main view is
            // skipped.
            GcUnit.MainView?.PostEditor();
            GcUnit.MainView?.UpdateCurrentRow();
            GcStore.MainView?.PostEditor();
            GcStore.MainView?.UpdateCurrentRow();

            // Unit rows are cleaned and the lookup rebuilt before store rows are handled, so store
            // rows resolve only against the units that remain.
            RemoveDeletedUnitRows();
            RefreshUnitLookUp();
            RemoveDeletedStoreRows();

            if (xItem?.Dt_Stores != null)
            {
                foreach (DataRow row in xItem.Dt_Stores.Rows)
                {
                    if (row.RowState == DataRowState.Deleted)
                    {
                        continue;
                    }

                    // The unit link is overwritten only when resolution gives a positive id;
                    // otherwise the existing value stays.
                    var itemUnitId = ResolveUnitIdForRow(row);
                    if (itemUnitId > 0)
                    {
                        row[MgtItemUnitColumns.id] = itemUnitId;
                    }

                    var lookupCode = ToTrimmedString(row[MgtItemsColumns.StCode]);
                    // StoreID and StoreNo come from the unit row whose barcode equals the store
                    // code; with no match, both keep their values.
                    var mappedRow = FindUnitRowByBarcode(lookupCode);
                    if (mappedRow != null)
                    {
                        row[MgtItemsColumns.StoreID] = ToIntOrDefault(mappedRow[MgtItemsColumns.StoreID], 0);
                        if (row.Table.Columns.Contains(MgtItemsColumns.StoreNo))
                        {
                            row[MgtItemsColumns.StoreNo] = ToTrimmedString(mappedRow[MgtItemsColumns.StoreNo]);
                        }
                    }
                }
            }

            GcUnit.RefreshDataSource();
            GcStore.RefreshDataSource();
        }

        /// <summary>
        /// Writes the item action to the system log
        /// </summary>
        private void LogItemAction(string action)
        {
            // View actions are never logged, whatever their letter case. The title test below is
            // case-sensitive, so any value other than exactly "Add" gets the edit title.
            if (string.Equals(action, "View", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Details combine the entity's name and code with the current display text of the
            // category and type lookups and the active check box.
            var details = "الصنف: " + xItem.ItemName
                + " | الكود: " + xItem.ItemCode
                + " | المجموعة: " + LkpCatItem.Text
                + " | النوع: " + LkpType.Text
                + " | الحالة: " + (ChkActive.Checked ? "نشط" : "غير نشط");

            var title = action == "Add" ? "إضافة صنف" : "تعديل صنف";
            // The item id is passed as the record key in string form.
            xClsMain.LogAction(title, details, SystemRecord.RecordLevel.Info, action, "الأصناف", xItem.ItemID.ToString());
        }

        #endregion

        #region Image Helpers

        /// <summary>
        /// The image box is set to zoom mode with its menu hidden. Each button handler is removed
        /// and then added again, so repeated calls leave exactly one subscription.
        /// </summary>
        private void SubscribeImageButtons()
        {
            if (_picItemImage != null && _picItemImage.Properties != null)
            {
                _picItemImage.Properties.SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Zoom;
                _picItemImage.Properties.ShowMenu = false;
            }

            if (_btnChooseItemImage != null)
            {
                _btnChooseItemImage.Click -= ChooseItemImage;
                _btnChooseItemImage.Click += ChooseItemImage;
            }

            if (_btnDeleteItemImage != null)
            {
                _btnDeleteItemImage.Click -= ResetItemImage;
                _btnDeleteItemImage.Click += ResetItemImage;
            }
        }

        private void ChooseItemImage(object? sender, EventArgs e)
        {
            using (var openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Title = "اختر صورة المنتج";
                openFileDialog.Filter = "Image files|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.tif;*.tiff|PNG files (*.png)|*.png|JPEG files (*.jpg;*.jpeg)|*.jpg;*.jpeg|BMP files (*.bmp)|*.bmp|GIF files (*.gif)|*.gif|WebP files (*.webp)|*.webp|TIFF files (*.tif;*.tiff)|*.tif;*.tiff";
                openFileDialog.Multiselect = false;

                // Cancelling the dialog leaves any earlier pending image or pending delete as it
                // was.
                if (openFileDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // The chosen path is only held as pending and a pending delete is cancelled;
                // nothing is written to the item until Save or Update runs.
                _pendingItemImageSourcePath = openFileDialog.FileName;
                _pendingDeleteItemImage = false;
                // A preview of the chosen file is loaded with a 520 by 360 size and shown in the
                // image box.
                ShowItemImage(MelroliaItemImageService.LoadPreviewFromFile(openFileDialog.FileName, new Size(520, 360)));

                if (_lblItemImageState != null)
                {
                    _lblItemImageState.Text = "سيتم تطبيق الصورة بعد الضغط على حفظ أو تحديث.";
                }
            }
        }

        #endregion
    }
}
