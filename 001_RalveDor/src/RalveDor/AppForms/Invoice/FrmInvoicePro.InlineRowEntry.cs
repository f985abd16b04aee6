/*
 * Drives inline entry of invoice lines and mirrors the form's WinForms state onto the hybrid WPF
 * header and bottom surfaces. A line is added in one of two ways. The quick-add dialog can add it.
 * Or a blank row is inserted into the Dt_Details table, and the Enter key then walks it through
 * the MZ, item-code, quantity and price columns. A row counts as unresolved while its unit-id cell
 * is zero or less. TryResolveRowItem first tries to match it to an existing item, and
 * EnsureRowItem creates a new item when that fails. ApplyQuickItemToRow then writes the item into
 * the row. Row writes are wrapped in the shared _init flag, and recalculation of the row and
 * invoice total follows them.
 */
using RalveDor.AppClasses.Items.Measure;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.Items;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using DevExpress.Utils.Menu;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using MySql.Data.MySqlClient;
using App;
using Localization2;
using Messages;
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace RalveDor.AppForms.Invoice
{
	public partial class FrmInvoicePro : DevExpress.XtraEditors.XtraForm, System.IDisposable, RalveDor.Classes.IDaqiqGridLayoutOwner
	{
		public void SyncAllToHybridWpf()
		{
			// _initialWpfSyncDone is set before any work, so it stays true even when a later step
			// throws; _syncingToWpf stays raised for the whole copy and is lowered in finally.
			_initialWpfSyncDone = true;
			_syncingToWpf = true;
			try
			{
				_headerWpfSurface?.RefreshSectorVisibility();
				_bottomWpfSurface?.RefreshSectorVisibility();
				UpdateHeaderTitle();
				UpdateTypeButton();
				UpdatePriceTierButton();
				RefreshHybridShiftStatus(false);
				RefreshTotalsSummary();
				SyncAccountLookupToWpf();
				SyncStoreLookupToWpf();
				SyncPayTypeLookupToWpf();
				RefreshMoreFlyoutState();
				if (_headerWpfSurface != null)
				{
					// A blank invoice number shows UiStrings.HZ() instead. Read-only falls back to
					// true when txtInvoiceNo or its Properties is null.
					_headerWpfSurface.TxtInvoiceNo.Text = (string.IsNullOrWhiteSpace(txtInvoiceNo?.Text) ? UiStrings.HZ() : txtInvoiceNo.Text);
					_headerWpfSurface.TxtInvoiceNo.IsReadOnly = txtInvoiceNo?.Properties?.ReadOnly ?? true;
					// The date is copied only when EditValue holds a DateTime; a null or other
					// value leaves the picker's previous date in place.
					if (deDate?.EditValue is System.DateTime systemDateTime)
					{
						_headerWpfSurface.DpDate.SelectedDate = systemDateTime;
					}
					_headerWpfSurface.TxtNotes.Text = txtNote?.Text ?? string.Empty;
					_headerWpfSurface.TxtItemBarcode.Text = txtItem?.Text ?? string.Empty;
					// This runs after the barcode text is copied, so the watermark shows exactly
					// when the copied text is empty.
					if (_headerWpfSurface.WatermarkItemBarcode != null)
						_headerWpfSurface.WatermarkItemBarcode.Visibility = (string.IsNullOrEmpty(_headerWpfSurface.TxtItemBarcode.Text) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
					bool measureCalculatorEnabled = MeasureModuleGate.IsEnabled();
					_headerWpfSurface.BtnMeasureCalculator.Visibility = ((!measureCalculatorEnabled) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible);
					bool inventoryVisible = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
					if (_headerWpfSurface.BtnPriceTier != null)
					{
						_headerWpfSurface.BtnPriceTier.Visibility = ((!inventoryVisible) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible);
					}
					// One CanAddInvoiceLines result drives both the quick-add and the inline-row
					// buttons, so they are always shown or hidden together.
					bool canAddLines = CanAddInvoiceLines();
					if (_headerWpfSurface.BtnQuickAddItem != null)
					{
						_headerWpfSurface.BtnQuickAddItem.Visibility = (canAddLines ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
					}
					if (_headerWpfSurface.BtnAddInlineRow != null)
					{
						_headerWpfSurface.BtnAddInlineRow.Visibility = (canAddLines ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
					}
				}
				if (_bottomWpfSurface != null)
				{
					// Installment state is refreshed only when a bottom surface exists.
					RefreshInstallmentsState();
					_bottomWpfSurface.ChkTaxIncluded.IsChecked = chkPricesIncludeTax?.Checked ?? false;
					// When the WinForms checkbox is null, print falls back to checked, while
					// tax-included and quick-cash fall back to unchecked.
					_bottomWpfSurface.ChkPrint.IsChecked = chkPrint?.Checked ?? true;
					if (_bottomWpfSurface.ChkShareWhatsApp != null)
					{
						// A null permission record counts as allowed to print. Without print
						// rights the WhatsApp box is disabled and unchecked. Otherwise it copies
						// _chkShareWhatsApp, or the saved InvShareWhatsAppChecked setting when
						// that checkbox is null.
						bool canPrint = _permissionRecord == null || _permissionRecord.CanPrint;
						_bottomWpfSurface.ChkShareWhatsApp.IsEnabled = canPrint;
						_bottomWpfSurface.ChkShareWhatsApp.IsChecked = canPrint && ((_chkShareWhatsApp != null) ? _chkShareWhatsApp.Checked : AppSettings2.Default.InvShareWhatsAppChecked);
					}
					_bottomWpfSurface.ChkQuickCash.IsChecked = chkQuickCash?.Checked ?? false;
				}
			}
			catch
			{
			}
			finally
			{
				// Any exception in the copy is caught above, and the flag is reset here in every
				// case.
				_syncingToWpf = false;
			}
		}

		/// <summary>
		/// Opens the quick-add dialog seeded from the typed text and adds a line only when the
		/// dialog reports an added item with a positive ItemUnitID. A cancelled dialog leaves the
		/// grid and the typed text unchanged.
		/// </summary>
		private void QuickAddItemFromInput()
		{
			try
			{
				if (!CanAddInvoiceLines())
				{
					MelroliaDialogs.Warn(this, UiStrings.GW(), UiStrings.fqb(), null);
					return;
				}
				// The item picker is closed before the modal dialog opens.
				CloseItemPicker();
				string rawInput = _headerWpfSurface?.TxtItemBarcode?.Text;
				// Only a null WPF text falls back to txtItem; an empty WPF box stays empty.
				if (rawInput == null)
				{
					rawInput = txtItem?.Text ?? string.Empty;
				}
				string input = rawInput.Trim();
				// Input is treated as a barcode or as a name, never both. Empty input yields an
				// empty barcode and an empty name.
				bool isBarcode = !string.IsNullOrWhiteSpace(input) && IsBarcodeCandidate(input);
				string barcode = (isBarcode ? input : string.Empty);
				string itemName = (isBarcode ? string.Empty : input);
				int storeId = ResolveDefaultStoreId();
				FrmQuickAddItem.QuickItemResult quickItemResult = FrmQuickAddItem.OpenQuickAddWithContext(this, barcode, itemName, 0m, 0m, 0m, 1m, storeId, false, GetCurrentTypeId() == InvoiceTypePolicy.ServiceSale, false);
				if (quickItemResult != null && quickItemResult.Added && quickItemResult.ItemUnitID > 0)
				{
					// Purchase-priced types price the line at PurPrice, other modes at SalePrice1. A
					// non-positive InvoiceQuantity becomes 1.
					decimal price = (IsPurchasePricedType(GetCurrentTypeId()) ? quickItemResult.PurPrice : quickItemResult.SalePrice1);
					decimal quantity = ((quickItemResult.InvoiceQuantity > 0m) ? quickItemResult.InvoiceQuantity : 1m);
					// The unit text comes from LookupBarcodeById with the result's UnitID, and the
					// line is added to the default store.
					AddItemLine(storeId, quickItemResult.ItemUnitID, quickItemResult.Barcode, quickItemResult.ItemName, LookupBarcodeById(quickItemResult.UnitID), quantity, price, quickItemResult.PurPrice, quickItemResult.SalePrice1, quickItemResult.SalePrice2, quickItemResult.SalePrice3, quickItemResult.SalePrice4);
					if (txtItem != null)
					{
						txtItem.Text = string.Empty;
					}
					if (_headerWpfSurface?.TxtItemBarcode != null)
					{
						_headerWpfSurface.TxtItemBarcode.Text = string.Empty;
					}
					// Both input boxes are cleared before ClearAndFocusItemInput runs.
					ClearAndFocusItemInput();
				}
			}
			catch (Exception ex)
			{
				// Failures are logged at error severity and not rethrown.
				MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, MessageTexts.VB(), UiStrings.aDr(), null, null, null, null, null, MelroliaErrorSeverity.Error);
			}
		}

		/// <summary>
		/// Appends one editable blank row to Dt_Details and focuses its name or barcode editor. The
		/// row is left unresolved with unit id 0 until Enter-key handling resolves or creates its
		/// item. It returns without change when lines cannot be added or there is no details table.
		/// </summary>
		public void InsertEditableInlineInvoiceRow()
		{
			try
			{
				if (!CanAddInvoiceLines())
				{
					MelroliaDialogs.Warn(this, UiStrings.GW(), MessageTexts.Vb(), null);
					return;
				}
				CloseItemPicker();
				DataTable dataTable = xInvoice?.Dt_Details;
				if (dataTable == null)
				{
					return;
				}
				// Both column setups run before NewRow, so the new row takes the columns they
				// leave on the table.
				RegisterInvoiceColumns(dataTable);
				PrepareTableColumns(dataTable);
				int storeId = ResolveDefaultStoreId();
				string rawInput = _headerWpfSurface?.TxtItemBarcode?.Text;
				if (rawInput == null)
				{
					rawInput = txtItem?.Text ?? string.Empty;
				}
				string input = rawInput.Trim();
				bool isBarcode = !string.IsNullOrWhiteSpace(input) && IsBarcodeCandidate(input);
				// Undo state is saved before the table changes, so undo returns to the grid
				// without this row.
				SaveUndoState(MessageTexts.VC());
				// The caller's _init value is saved and restored in finally, so it is not left
				// raised if a write throws.
				bool previousInit = _init;
				_init = true;
				DataRow dataRow;
				try
				{
					dataRow = dataTable.NewRow();
					// Each cell is written only when its column exists, so a table missing a
					// column still gets a row.
					if (dataTable.Columns.Contains(UiStrings.hW()))
					{
						dataRow[UiStrings.hW()] = storeId;
					}
					if (dataTable.Columns.Contains(UiStrings.bot()))
					{
						dataRow[UiStrings.bot()] = 0;
					}
					// A unit id of 0 marks the row as unresolved. The focus, editor and Enter
					// handlers below all test this cell for a value of zero or less.
					if (dataTable.Columns.Contains(UiStrings.UnitIdField()))
					{
						dataRow[UiStrings.UnitIdField()] = 0;
					}
					if (dataTable.Columns.Contains(UiStrings.MZ()))
					{
						// Typed input goes to MZ when it is a barcode candidate and to the
						// item-code column otherwise; the other cell gets an empty string.
						dataRow[UiStrings.MZ()] = (isBarcode ? input : string.Empty);
					}
					if (dataTable.Columns.Contains(UiStrings.ItemCodeField()))
					{
						dataRow[UiStrings.ItemCodeField()] = (isBarcode ? string.Empty : input);
					}
					if (dataTable.Columns.Contains(UiStrings.ItemNameField()))
					{
						dataRow[UiStrings.ItemNameField()] = UiStrings.UnknownUnitText();
					}
					if (dataTable.Columns.Contains(UiStrings.QuantityField()))
					{
						dataRow[UiStrings.QuantityField()] = 1m;
					}
					if (dataTable.Columns.Contains(UiStrings.PriceField()))
					{
						dataRow[UiStrings.PriceField()] = 0m;
					}
					if (dataTable.Columns.Contains(UiStrings.DiscountField()))
					{
						dataRow[UiStrings.DiscountField()] = 0m;
					}
					if (dataTable.Columns.Contains(MessageTexts.mN()))
					{
						dataRow[MessageTexts.mN()] = 0m;
					}
					if (dataTable.Columns.Contains(UiStrings.TotalField()))
					{
						dataRow[UiStrings.TotalField()] = 0m;
					}
					if (dataTable.Columns.Contains(UiStrings.IF()))
					{
						dataRow[UiStrings.IF()] = 0m;
					}
					if (dataTable.Columns.Contains(UiStrings.ma()))
					{
						dataRow[UiStrings.ma()] = 0m;
					}
					if (dataTable.Columns.Contains(UiStrings.ly()))
					{
						dataRow[UiStrings.ly()] = false;
					}
					if (dataTable.Columns.Contains(MessageTexts.mO()))
					{
						dataRow[MessageTexts.mO()] = true;
					}
					// The row is added while _init is still raised; both input boxes are cleared
					// afterwards.
					dataTable.Rows.Add(dataRow);
					if (txtItem != null)
					{
						txtItem.Text = string.Empty;
					}
					if (_headerWpfSurface?.TxtItemBarcode != null)
					{
						_headerWpfSurface.TxtItemBarcode.Text = string.Empty;
					}
				}
				finally
				{
					_init = previousInit;
				}
				// RefreshData runs first so the grid knows the new row before its handle is looked
				// up. A negative handle skips focusing, but MarkDirty still runs.
				gridView.RefreshData();
				int rowHandle = gridView.GetRowHandle(dataTable.Rows.IndexOf(dataRow));
				if (rowHandle >= 0)
				{
					gridView.FocusedRowHandle = rowHandle;
					// The item-code column is preferred and MZ is the fallback. Its AllowEdit and
					// AllowFocus options stay on for every later row, because they are set on the
					// column.
					GridColumn gridColumn = gridView.Columns[UiStrings.ItemCodeField()] ?? gridView.Columns[UiStrings.MZ()];
					if (gridColumn != null)
					{
						gridColumn.OptionsColumn.AllowEdit = true;
						gridColumn.OptionsColumn.AllowFocus = true;
						gridView.FocusedColumn = gridColumn;
					}
					gridControl.Focus();
					gridView.Focus();
					gridView.ShowEditor();
					// BeginInvoke queues FocusGridEditor to run after the current message, a
					// second attempt after ShowEditor.
					BeginInvoke(new System.Action(FocusGridEditor));
				}
				MarkDirty();
			}
			catch (Exception ex)
			{
				MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, MessageTexts.Vc(), UiStrings.aDr(), null, null, null, null, null, MelroliaErrorSeverity.Error);
			}
		}

		/// <summary>
		/// When focus moves onto MZ, item-code, quantity, price or IF in an unresolved row,
		/// ShowEditorForEmptyRow is queued through BeginInvoke so it runs after the focus change
		/// completes. Any exception, such as a missing unit-id column, is ignored.
		/// </summary>
		private void OnFocusedColumnChanged(object sender, FocusedColumnChangedEventArgs e)
		{
			if (gridView != null && e?.FocusedColumn != null && gridView.FocusedRowHandle >= 0)
			{
				try
				{
					DataRow dataRow = gridView.GetDataRow(gridView.FocusedRowHandle);
					if (dataRow != null && SafeConvert.ToInt(dataRow[UiStrings.UnitIdField()]) <= 0)
					{
						string fieldName = e.FocusedColumn.FieldName ?? string.Empty;
						if (fieldName == UiStrings.MZ() || fieldName == UiStrings.ItemCodeField() || fieldName == UiStrings.QuantityField() || fieldName == UiStrings.PriceField() || fieldName == UiStrings.IF())
						{
							BeginInvoke(new System.Action(ShowEditorForEmptyRow));
						}
					}
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// On a resolved row, and whenever lines cannot be added, the MZ, item-code and IF editors
		/// are cancelled. These three columns are editable only while the row is unresolved.
		/// Quantity and price are not restricted here.
		/// </summary>
		private void OnInlineRowShowingEditor(object sender, CancelEventArgs e)
		{
			if (gridView == null || e == null)
			{
				return;
			}
			string fieldName = gridView.FocusedColumn?.FieldName ?? string.Empty;
			if (fieldName == UiStrings.MZ() || fieldName == UiStrings.ItemCodeField() || fieldName == UiStrings.IF())
			{
				DataRow dataRow = ((gridView.FocusedRowHandle >= 0) ? gridView.GetDataRow(gridView.FocusedRowHandle) : null);
				if (dataRow == null || SafeConvert.ToInt(dataRow[UiStrings.UnitIdField()]) > 0 || !CanAddInvoiceLines())
				{
					e.Cancel = true;
				}
			}
		}

		/// <summary>
		/// Both menu items are added only when lines can be added. BeginGroup puts a separator
		/// before the first one.
		/// </summary>
		private void OnPopupMenuShowing(object sender, PopupMenuShowingEventArgs e)
		{
			if (gridView == null || e?.Menu == null || !CanAddInvoiceLines())
			{
				return;
			}
			e.Menu.Items.Add(new DXMenuItem(MessageTexts.VD(), OnInsertRowRequested)
			{
				BeginGroup = true
			});
			e.Menu.Items.Add(new DXMenuItem(MessageTexts.Vd(), OnQuickAddItemRequested));
		}

		/// <summary>
		/// Insert always adds an inline row. Enter on an unresolved row moves the row forward: MZ
		/// goes to item code, item code goes to quantity, and quantity goes to price when price is
		/// editable. Each step first tries to resolve the row. Enter on a resolved row, or in any
		/// other column, is left unhandled so the grid's default applies.
		/// </summary>
		private void OnGridKeyDown(object sender, KeyEventArgs e)
		{
			if (gridView == null || e == null)
			{
				return;
			}
			if (e.KeyCode == Keys.Insert)
			{
				e.Handled = true;
				InsertEditableInlineInvoiceRow();
			}
			else if (e.KeyCode == Keys.Return && gridView.FocusedRowHandle >= 0)
			{
				DataRow dataRow = gridView.GetDataRow(gridView.FocusedRowHandle);
				if (dataRow != null && SafeConvert.ToInt(dataRow[UiStrings.UnitIdField()]) <= 0)
				{
					string fieldName = gridView.FocusedColumn?.FieldName ?? string.Empty;
					// The open editor is committed to the DataRow first, so the cell read below
					// holds the text just typed.
					gridView.CloseEditor();
					gridView.UpdateCurrentRow();
					if (fieldName == UiStrings.MZ())
					{
						string query = (dataRow[UiStrings.MZ()]?.ToString() ?? string.Empty).Trim();
						// Only a non-empty focused cell is checked here; TryResolveRowItem itself
						// reads both MZ and item code.
						if (!string.IsNullOrWhiteSpace(query) && TryResolveRowItem(dataRow, gridView.FocusedRowHandle))
						{
							e.Handled = true;
							return;
						}
						e.Handled = true;
						if (gridView.Columns[UiStrings.ItemCodeField()] != null)
						{
							gridView.FocusedColumn = gridView.Columns[UiStrings.ItemCodeField()];
							gridView.ShowEditor();
						}
					}
					else if (fieldName == UiStrings.ItemCodeField())
					{
						string query = (dataRow[UiStrings.ItemCodeField()]?.ToString() ?? string.Empty).Trim();
						if (!string.IsNullOrWhiteSpace(query) && TryResolveRowItem(dataRow, gridView.FocusedRowHandle))
						{
							e.Handled = true;
							return;
						}
						e.Handled = true;
						if (gridView.Columns[UiStrings.QuantityField()] != null)
						{
							gridView.FocusedColumn = gridView.Columns[UiStrings.QuantityField()];
							gridView.ShowEditor();
						}
					}
					else if (fieldName == UiStrings.QuantityField())
					{
						e.Handled = true;
						// The row and total are recalculated before moving on, so the price step
						// sees the new quantity. When price is not editable, the row is resolved
						// or created now.
						RecalculateGridRow(gridView.FocusedRowHandle);
						RecalculateInvoiceTotal();
						if (gridView.Columns[UiStrings.PriceField()] != null && gridView.Columns[UiStrings.PriceField()].OptionsColumn.AllowEdit)
						{
							gridView.FocusedColumn = gridView.Columns[UiStrings.PriceField()];
							gridView.ShowEditor();
						}
						else
						{
							EnsureRowItem(dataRow, gridView.FocusedRowHandle, true);
						}
					}
					else if (fieldName == UiStrings.PriceField() || fieldName == UiStrings.IF() || fieldName == UiStrings.ly())
					{
						e.Handled = true;
						RecalculateGridRow(gridView.FocusedRowHandle);
						RecalculateInvoiceTotal();
						// Focus returns to the WPF item input only after the row has a resolved or
						// created item.
						if (EnsureRowItem(dataRow, gridView.FocusedRowHandle, true))
						{
							FocusWpfItemInput(true);
						}
					}
				}
			}
		}

		/// <summary>
		/// Looks up an existing item in three steps and writes it into the row. FindItemRow matches
		/// the barcode. The picker page for the name must match exactly. Last, the VE query runs
		/// with store, barcode and name. Returns false with the row unchanged when nothing matches,
		/// and also on any exception.
		/// </summary>
		private bool TryResolveRowItem(DataRow dr, int rowHandle)
		{
			if (dr == null)
			{
				return false;
			}
			try
			{
				// The row's hW cell supplies the store when present and positive; otherwise
				// ResolveDefaultStoreId is used.
				int storeId = SafeConvert.ToInt(dr.Table.Columns.Contains(UiStrings.hW()) ? dr[UiStrings.hW()] : ((object)0));
				if (storeId <= 0)
				{
					storeId = ResolveDefaultStoreId();
				}
				string barcode = (dr.Table.Columns.Contains(UiStrings.MZ()) ? (dr[UiStrings.MZ()]?.ToString() ?? string.Empty).Trim() : string.Empty);
				string itemName = (dr.Table.Columns.Contains(UiStrings.ItemCodeField()) ? (dr[UiStrings.ItemCodeField()]?.ToString() ?? string.Empty).Trim() : string.Empty);
				DataRow itemRow = null;
				if (!string.IsNullOrWhiteSpace(barcode))
				{
					itemRow = FindItemRow(barcode, storeId);
				}
				if (itemRow == null && !string.IsNullOrWhiteSpace(itemName))
				{
					DataTable pickerPage = LoadPickerPage(itemName, storeId, 1, 5);
					if (pickerPage != null && pickerPage.Rows.Count > 0)
					{
						// Picker rows match only on an exact, case-sensitive equality of the
						// trimmed ctg value with the typed name.
						itemRow = pickerPage.AsEnumerable().FirstOrDefault((DataRow r) => (r[UiStrings.ctg()]?.ToString() ?? string.Empty).Trim() == itemName);
					}
				}
				if (itemRow == null && (!string.IsNullOrWhiteSpace(barcode) || !string.IsNullOrWhiteSpace(itemName)))
				{
					DataTable lookupResult = new DataTable();
					xInvoice.xClsDb.GetData(MessageTexts.VE(), new MySqlParameter[3]
					{
						new MySqlParameter(UiStrings.BzO(), storeId),
						new MySqlParameter(UiStrings.fpL(), barcode ?? string.Empty),
						new MySqlParameter(UiStrings.LhK(), itemName ?? string.Empty)
					}, lookupResult);
					if (lookupResult.Rows.Count > 0)
					{
						DataRow lookupRow = lookupResult.Rows[0];
						int itemType = SafeConvert.ToInt(lookupRow[UiStrings.aYc()]);
						decimal num3 = SafeConvert.ToDecimal(lookupRow[UiStrings.fMV()]);
						// The database row is accepted only when aYc is 1, the invoice type is
						// purchase-priced, or fMV is positive.
						if (itemType == 1 || IsPurchasePricedType(GetCurrentTypeId()) || num3 > 0m)
						{
							itemRow = lookupRow;
						}
					}
				}
				if (itemRow == null)
				{
					return false;
				}
				// Quantity and typed price are read before ApplyPickedItem and written back
				// afterwards, so typed values win. A quantity of 0 becomes 1. A typed price of 0
				// keeps whatever price ApplyPickedItem set.
				decimal quantity = SafeConvert.ToDecimal(dr[UiStrings.QuantityField()]);
				if (quantity <= 0m)
				{
					quantity = 1m;
				}
				decimal typedPrice = SafeConvert.ToDecimal(dr[UiStrings.PriceField()]);
				FrmItemPicker.PickedItem pickedItem = ToPickedItem(itemRow);
				ApplyPickedItem(dr, rowHandle, pickedItem, itemName);
				bool init = _init;
				_init = true;
				try
				{
					dr[UiStrings.QuantityField()] = quantity;
					if (typedPrice > 0m)
					{
						dr[UiStrings.PriceField()] = typedPrice;
						if (dr.Table.Columns.Contains(MessageTexts.MN()))
						{
							// MN is set to true only when a positive typed price is written back;
							// mO is always set to true.
							dr[MessageTexts.MN()] = true;
						}
					}
					if (dr.Table.Columns.Contains(MessageTexts.mO()))
					{
						dr[MessageTexts.mO()] = true;
					}
				}
				finally
				{
					_init = init;
				}
				RecalculateGridRow(rowHandle);
				RecalculateInvoiceTotal();
				gridView.RefreshRow(rowHandle);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// ConsumablePurchase and ServiceSale types count as non-stock whatever the name. Otherwise
		/// a name counts as non-stock when its trimmed text contains any of the listed substrings,
		/// using case-sensitive ordinal Contains. A blank name returns false.
		/// </summary>
		private static bool IsNonStockItem(string name, int typeId)
		{
			if (typeId == InvoiceTypePolicy.ConsumablePurchase || typeId == InvoiceTypePolicy.ServiceSale)
			{
				return true;
			}
			if (string.IsNullOrWhiteSpace(name))
			{
				return false;
			}
			string trimmed = name.Trim();
			return new string[17]
			{
				UiStrings.eTK(),
				UiStrings.KBg(),
				MessageTexts.Ve(),
				UiStrings.cUB(),
				UiStrings.fnV(),
				UiStrings.lt(),
				UiStrings.KeN(),
				UiStrings.ajR(),
				MessageTexts.VF(),
				MessageTexts.Vf(),
				UiStrings.lk(),
				UiStrings.cyl(),
				MessageTexts.VG(),
				MessageTexts.Vg(),
				UiStrings.ajT(),
				MessageTexts.VH(),
				MessageTexts.Vh()
			}.Any((string x) => trimmed.Contains(x));
		}

		/// <summary>
		/// True when the trimmed name contains any of the seven substrings. A blank name returns
		/// false.
		/// </summary>
		private static bool IsSpecialChargeName(string name, bool isService)
		{
			if (string.IsNullOrWhiteSpace(name))
			{
				return false;
			}
			string trimmed = name.Trim();
			return new string[7]
			{
				UiStrings.FWH(),
				UiStrings.FWh(),
				UiStrings.Hkq(),
				UiStrings.FWI(),
				MessageTexts.VI(),
				MessageTexts.Vi(),
				UiStrings.fJq()
			}.Any((string x) => trimmed.Contains(x));
		}

		/// <summary>
		/// Returns true at once for a resolved row and tries an existing-item match next. Failing
		/// that, it creates a new item from the row's cells through CreateInlineItemDirect and
		/// applies it with ApplyQuickItemToRow. The prices and opening quantity depend on the
		/// branches below. insertIfNeeded only controls the warning and refocus when the name is
		/// blank.
		/// </summary>
		private bool EnsureRowItem(DataRow dr, int rowHandle, bool insertIfNeeded)
		{
			if (dr == null)
			{
				return false;
			}
			if (SafeConvert.ToInt(dr[UiStrings.UnitIdField()]) > 0)
			{
				return true;
			}
			if (!CanAddInvoiceLines())
			{
				ShowWarningMessage(MessageTexts.VJ());
				return false;
			}
			if (TryResolveRowItem(dr, rowHandle))
			{
				return true;
			}
			// The item-code cell supplies the new item's name and MZ its barcode. A missing or
			// blank ItemNameField cell becomes UnknownUnitText.
			string itemName = (dr.Table.Columns.Contains(UiStrings.ItemCodeField()) ? (dr[UiStrings.ItemCodeField()]?.ToString() ?? string.Empty).Trim() : string.Empty);
			string barcode = (dr.Table.Columns.Contains(UiStrings.MZ()) ? (dr[UiStrings.MZ()]?.ToString() ?? string.Empty).Trim() : string.Empty);
			string unitName = (dr.Table.Columns.Contains(UiStrings.ItemNameField()) ? (dr[UiStrings.ItemNameField()]?.ToString() ?? string.Empty).Trim() : UiStrings.UnknownUnitText());
			if (string.IsNullOrWhiteSpace(unitName))
			{
				unitName = UiStrings.UnknownUnitText();
			}
			decimal quantity = SafeConvert.ToDecimal(dr[UiStrings.QuantityField()]);
			if (quantity <= 0m)
			{
				quantity = 1m;
			}
			decimal typedPrice = SafeConvert.ToDecimal(dr[UiStrings.PriceField()]);
			decimal costPrice = SafeConvert.ToDecimal(dr[UiStrings.IF()]);
			bool isFree = dr.Table.Columns.Contains(UiStrings.ly()) && SafeConvert.ToBoolean(dr[UiStrings.ly()]);
			int typeId = GetCurrentTypeId();
			int storeId = SafeConvert.ToInt(dr.Table.Columns.Contains(UiStrings.hW()) ? dr[UiStrings.hW()] : ((object)0));
			if (storeId <= 0)
			{
				storeId = ResolveDefaultStoreId();
			}
			bool isPurchasePriced = IsPurchasePricedType(typeId);
			bool isNonStock = typeId == InvoiceTypePolicy.ConsumablePurchase || typeId == InvoiceTypePolicy.ServiceSale || IsNonStockItem(itemName, typeId);
			// isExpenseService is only true for non-stock lines on types 0, 2 and 6. A non-stock line on type
			// 7 takes the other non-stock branch.
			bool isExpenseService = isNonStock && (typeId == InvoiceTypePolicy.Purchase || typeId == InvoiceTypePolicy.PurchaseReturn || typeId == InvoiceTypePolicy.ConsumablePurchase);
			// usePlaceholderPrices is never true for a non-stock line. Otherwise it needs either a
			// special-charge name, or the ly flag with no positive price outside purchase-priced types.
			bool usePlaceholderPrices = !isNonStock && (IsSpecialChargeName(itemName, isFree) || (isFree && typedPrice <= 0m && !isPurchasePriced));
			if (string.IsNullOrWhiteSpace(itemName))
			{
				// Without a name, nothing is created. With insertIfNeeded, the user is warned and
				// the item-code editor is reopened on this row.
				if (insertIfNeeded)
				{
					ShowWarningMessage(MessageTexts.Vj());
					if (gridView != null && rowHandle >= 0 && gridView.Columns[UiStrings.ItemCodeField()] != null)
					{
						gridView.FocusedRowHandle = rowHandle;
						gridView.FocusedColumn = gridView.Columns[UiStrings.ItemCodeField()];
						gridView.ShowEditor();
					}
				}
				return false;
			}
			decimal purPrice;
			decimal salePrice;
			decimal openingQty;
			if (isNonStock)
			{
				if (isExpenseService)
				{
					// Non-stock expense example: typed price 0 and cost 5 give purPrice 5 and
					// salePrice 0. For other non-stock lines, a negative cost becomes 0 and the
					// typed price becomes the sale price, so cost -1 and typed 8 give purPrice 0
					// and salePrice 8.
					purPrice = ((typedPrice > 0m) ? typedPrice : ((costPrice >= 0m) ? costPrice : 0m));
					salePrice = 0m;
				}
				else
				{
					purPrice = ((costPrice >= 0m) ? costPrice : 0m);
					salePrice = ((typedPrice >= 0m) ? typedPrice : 0m);
				}
				openingQty = 0m;
			}
			else if (isPurchasePriced)
			{
				purPrice = ((typedPrice > 0m) ? typedPrice : costPrice);
				// For purchase-priced types salePrice is purPrice marked up by PercentSale1 percent and rounded to
				// a whole number with the default banker's rounding. For example, 10 at 25% gives
				// 12.5, stored as 12. A zero percent or zero purPrice leaves salePrice at 0.
				salePrice = (purPrice > 0m && AppSettings2.Default.PercentSale1 > 0m) ? Math.Round(purPrice * (1m + AppSettings2.Default.PercentSale1 / 100m), 0) : 0m;
				openingQty = 0m;
			}
			else if (usePlaceholderPrices)
			{
				// Placeholder pricing takes a positive cost first, then a positive typed price,
				// then the fixed 250. With cost 0 and typed 0, purPrice is 250 and openingQty is
				// the quantity raised to at least 1.
				purPrice = ((costPrice > 0m) ? costPrice : ((typedPrice > 0m) ? typedPrice : 250m));
				salePrice = 0m;
				openingQty = Math.Max(quantity, 1m);
			}
			else
			{
				salePrice = ((typedPrice > 0m) ? typedPrice : 0m);
				// A positive cost that differs from the sale price is used without asking. For
				// example, typed 12 and cost 8 give purPrice 8. Cost 12 or cost 0 leads to the
				// prompt instead.
				if (costPrice > 0m && costPrice != salePrice)
				{
					purPrice = costPrice;
					openingQty = Math.Max(quantity, 1m);
				}
				else
				{
					// Cancelling the prompt creates nothing. usePlaceholderPrices is already false
					// here, because this branch is reached only when it was false.
					if (!PromptSalePrice(itemName, salePrice, quantity, out var resolvedSalePrice, out var resolvedIsProduction))
					{
						return false;
					}
					// A production answer turns the line into a non-stock one with zero purPrice and
					// openingQty, overriding the branch already chosen.
					if (resolvedIsProduction)
					{
						isNonStock = true;
						isExpenseService = false;
						purPrice = 0m;
						openingQty = 0m;
					}
					else
					{
						purPrice = resolvedSalePrice;
						// When the prompted price is not positive, the opening quantity is 0.
						openingQty = ((purPrice > 0m) ? Math.Max(quantity, 1m) : 0m);
					}
				}
			}
			FrmQuickAddItem.QuickItemResult quickItemResult = FrmQuickAddItem.CreateInlineItemDirect(this, itemName, barcode, unitName, purPrice, salePrice, openingQty, quantity, storeId, usePlaceholderPrices, isNonStock, out var error, isExpenseService);
			if (quickItemResult != null && quickItemResult.Added && quickItemResult.ItemUnitID > 0)
			{
				// Picker caches are cleared once a new item exists, before it is written into the
				// row.
				ClearPickerCaches();
				ApplyQuickItemToRow(dr, rowHandle, quickItemResult, storeId, typeId);
				return true;
			}
			if (!string.IsNullOrWhiteSpace(error))
			{
				// A failed creation warns only when CreateInlineItemDirect returned a non-empty
				// error text.
				ShowWarningMessage(error);
			}
			return false;
		}

		/// <summary>
		/// Writes a quick-add result into an existing row while _init is raised. ApplyLineBehavior,
		/// recalculation, the row refresh and MarkDirty run after _init is restored. A null row or
		/// result, or a non-positive ItemUnitID, leaves the row unchanged.
		/// </summary>
		private void ApplyQuickItemToRow(DataRow dr, int rowHandle, FrmQuickAddItem.QuickItemResult quickItemResult, int currentStoreId, int typeId)
		{
			if (dr == null || quickItemResult == null || quickItemResult.ItemUnitID <= 0)
			{
				return;
			}
			bool init = _init;
			_init = true;
			try
			{
				// A positive row quantity is kept. Otherwise the result's InvoiceQuantity is used,
				// or 1 when that is not positive.
				decimal quantity = SafeConvert.ToDecimal(dr[UiStrings.QuantityField()]);
				if (quantity <= 0m)
				{
					quantity = ((quickItemResult.InvoiceQuantity > 0m) ? quickItemResult.InvoiceQuantity : 1m);
				}
				decimal typedPrice = SafeConvert.ToDecimal(dr[UiStrings.PriceField()]);
				bool isPurchasePriced = IsPurchasePricedType(typeId);
				bool zeroPricePackaging = typeId == InvoiceTypePolicy.Sale || typeId == InvoiceTypePolicy.ServiceSale;
				if (dr.Table.Columns.Contains(UiStrings.hW()))
				{
					dr[UiStrings.hW()] = currentStoreId;
				}
				if (dr.Table.Columns.Contains(UiStrings.bot()))
				{
					dr[UiStrings.bot()] = quickItemResult.ItemID;
				}
				if (dr.Table.Columns.Contains(MessageTexts.mO()))
				{
					dr[MessageTexts.mO()] = true;
				}
				// These cells are written without a Contains check, so the table must have these
				// columns.
				dr[UiStrings.UnitIdField()] = quickItemResult.ItemUnitID;
				dr[UiStrings.MZ()] = quickItemResult.Barcode ?? string.Empty;
				dr[UiStrings.ItemCodeField()] = quickItemResult.ItemName ?? string.Empty;
				dr[UiStrings.ItemNameField()] = LookupBarcodeById(quickItemResult.UnitID);
				dr[UiStrings.QuantityField()] = quantity;
				dr[UiStrings.aXz()] = quickItemResult.SalePrice1;
				dr[UiStrings.axA()] = quickItemResult.SalePrice2;
				dr[UiStrings.axa()] = quickItemResult.SalePrice3;
				dr[UiStrings.axB()] = quickItemResult.SalePrice4;
				// IF gets the converted PurPrice, while kwW and mg, when present, get the
				// unconverted PurPrice.
				decimal baseCostPrice = ConvertFromBaseCurrency(quickItemResult.PurPrice);
				dr[UiStrings.IF()] = baseCostPrice;
				if (dr.Table.Columns.Contains(UiStrings.kwW()))
				{
					dr[UiStrings.kwW()] = quickItemResult.PurPrice;
				}
				if (dr.Table.Columns.Contains(MessageTexts.mg()))
				{
					dr[MessageTexts.mg()] = quickItemResult.PurPrice;
				}
				// Packaging material on Sale or ServiceSale types becomes a zero-priced line: ly
				// is set, and price, discount, mN and total are zeroed.
				if (quickItemResult.IsPackagingMaterial && zeroPricePackaging)
				{
					dr[UiStrings.ly()] = true;
					dr[UiStrings.PriceField()] = 0m;
					dr[UiStrings.DiscountField()] = 0m;
					if (dr.Table.Columns.Contains(MessageTexts.mN()))
					{
						dr[MessageTexts.mN()] = 0m;
					}
					dr[UiStrings.TotalField()] = 0m;
				}
				else
				{
					// A positive typed price is kept. Otherwise it uses the converted PurPrice for a
					// purchase-priced type, or the converted SalePrice1.
					decimal price = ((typedPrice > 0m) ? typedPrice : ConvertFromBaseCurrency(isPurchasePriced ? quickItemResult.PurPrice : quickItemResult.SalePrice1));
					dr[UiStrings.PriceField()] = price;
					if (dr.Table.Columns.Contains(MessageTexts.MN()))
					{
						dr[MessageTexts.MN()] = true;
					}
				}
				// ma is quantity times the converted cost, rounded to two places with the default
				// banker's rounding. For example, 2 × 1.0125 gives 2.025, stored as 2.02.
				dr[UiStrings.ma()] = Math.Round(quantity * baseCostPrice, 2);
			}
			finally
			{
				_init = init;
			}
			ApplyLineBehavior(dr, true);
			RecalculateGridRow(rowHandle);
			RecalculateInvoiceTotal();
			gridView?.RefreshRow(rowHandle);
			MarkDirty();
		}
	}
}
