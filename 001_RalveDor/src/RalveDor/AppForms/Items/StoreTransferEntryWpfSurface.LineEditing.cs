/*
 * Manages the editable lines of a store transfer grid, from adding picked items to printing and
 * recording saves. Picked items are first split into base units where measure data allows, then
 * merged into a line that already matches or added as a new line, with balances, pack factors and
 * measure data looked up from the pick result. Cell editors in the grid are matched to line fields
 * by their string Tag. They commit through CommitEditorValue and ApplyLineEdit, which rerun the
 * line rules, log the change, mark the document as edited and refresh totals. Printing, save
 * outcomes and audit entries all read the same shared `_lines` list and header state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RalveDor.AppClasses;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Items
{
    public sealed partial class StoreTransferEntryWpfSurface : UserControl
    {
        /// <summary>
        /// Returns the line that now holds the picked item. If a line in `_lines` matches through
        /// UnitMatcher, the quantity is added to it; for example, 3 on the line plus 2 picked gives
        /// 5. Otherwise a new line is built, filled and appended. Both paths log the change, but
        /// neither refreshes totals, so the caller must do that.
        /// </summary>
        private StoreTransferEntryLine AddOrMergePickedItem(FrmItemPicker.PickedItem picked, decimal qty, StoreTransferEntryWpfSurface.ItemPickResult pick, int storeId)
        {
          StoreTransferEntryWpfSurface.UnitMatcher matcher;
          StoreTransferEntryLine existing;
          StoreTransferEntryLine storeTransferEntryLine;
          matcher = new StoreTransferEntryWpfSurface.UnitMatcher();
          matcher.item = picked;
          existing = System.Linq.Enumerable.FirstOrDefault<StoreTransferEntryLine>(this._lines, new System.Func<StoreTransferEntryLine, bool>(matcher.MatchesItemUnit));
          if (existing != null)
          {
            decimal oldQty;
            oldQty = existing.Qty;
            existing.Qty = oldQty + qty;
            // Measure data is refreshed right after the quantity changes, before the total and
            // result quantity are recalculated from it.
            StoreTransferEntryRules.RefreshMeasure(existing);
            // A cost the user already set on the line is kept; only a zero or negative cost is
            // replaced by the picked item's initial cost.
            if (existing.Cost <= 0M)
              existing.Cost = StoreTransferEntryRules.InitialCost(matcher.item);
            // Without a chosen store, the merged line keeps its previous AvailQty instead of
            // dropping to zero.
            if (storeId > 0)
              existing.AvailQty = StoreTransferEntryWpfSurface.GetAvailableBalance(pick, matcher.item.ItemUnitID, storeId);
            StoreTransferEntryRules.UpdateLineTotal(existing);
            StoreTransferEntryRules.RecalculateResultQty(existing, this._kind);
            // A warning naming the item appears only when ClearSerials reports that it changed the
            // line.
            if (StoreTransferEntryRules.ClearSerials(existing))
              this.ShowWarning(Localization2.UiStrings.fUf() + existing.ItemName + Localization2.UiStrings.fUG());
            this.LogLineFieldChange(existing, Localization2.UiStrings.QuantityAltField(), oldQty, existing.Qty);
            return existing;
          }
          storeTransferEntryLine = new StoreTransferEntryLine();
          // Lines created by users who cannot edit cost start with their cost locked.
          storeTransferEntryLine.IsCostLocked = !this._canEditCost;
          // When storeId is zero or less, GetAvailableBalance gives 0, and a missing factor gives
          // a pack factor of 1.
          StoreTransferEntryRules.FillFromPicked(storeTransferEntryLine, matcher.item, StoreTransferEntryWpfSurface.GetAvailableBalance(pick, matcher.item.ItemUnitID, storeId), StoreTransferEntryWpfSurface.GetPackFactor(pick, matcher.item.ItemUnitID));
          storeTransferEntryLine.Qty = qty;
          StoreTransferEntryRules.UpdateLineTotal(storeTransferEntryLine);
          StoreTransferEntryRules.AttachMeasure(storeTransferEntryLine, StoreTransferEntryWpfSurface.GetMeasureInfo(pick, matcher.item.ItemUnitID));
          // Target unit choices are filled only when the pick result carries a unit list;
          // otherwise TargetUnits keeps its default.
          if (pick.Units != null)
            storeTransferEntryLine.TargetUnits = StoreTransferEntryService.TargetUnitsFor(storeTransferEntryLine, pick.Units);
          this._lines.Add(storeTransferEntryLine);
          this.LogLineAdded(storeTransferEntryLine);
          return storeTransferEntryLine;
        }

        /// <summary>
        /// Returns null when the pick has no measure map or has no entry for the unit.
        /// AttachMeasure then receives null.
        /// </summary>
        private static MeasureItemInfo GetMeasureInfo(StoreTransferEntryWpfSurface.ItemPickResult pick, int itemUnitId)
        {
          MeasureItemInfo measureItemInfo;
          if (pick.Measures == null || !pick.Measures.TryGetValue(itemUnitId, out measureItemInfo))
            return (MeasureItemInfo) null;
          return measureItemInfo;
        }

        /// <summary>
        /// Returns pairs of an item and a quantity multiplier. Items with no measure info pass
        /// through unchanged with multiplier 1. Items with measure info are dropped and reported in
        /// `errors` when UnconfirmedPackFactorError returns a message, or when mode is 5. Otherwise
        /// the item is rewritten to its base unit with the unit's factor as multiplier, except when
        /// mode is 4 or the unit is already the base unit.
        /// </summary>
        private static List<KeyValuePair<FrmItemPicker.PickedItem, Decimal>> ExpandPickedItemsToUnits(
          List<FrmItemPicker.PickedItem> items,
          int mode,
          List<string> errors)
        {
          List<KeyValuePair<FrmItemPicker.PickedItem, Decimal>> keyValuePairList = new List<KeyValuePair<FrmItemPicker.PickedItem, Decimal>>();
          // All measure info is fetched in one batch, keyed by ItemUnitID, before the loop runs.
          Dictionary<int, MeasureItemInfo> byItemUnits = MeasureItemService.GetByItemUnits(System.Linq.Enumerable.Select<FrmItemPicker.PickedItem, int>((System.Collections.Generic.IEnumerable<FrmItemPicker.PickedItem>) items, StoreTransferEntryWpfSurface.DelegateCache.PickedUnitIdSelector ?? (StoreTransferEntryWpfSurface.DelegateCache.PickedUnitIdSelector = new System.Func<FrmItemPicker.PickedItem, int>(StoreTransferEntryWpfSurface.DelegateCache.Instance3.GetPickedUnitId))));
          using (IEnumerator<FrmItemPicker.PickedItem> enumerator = items.GetEnumerator())
          {
            while (enumerator.MoveNext())
            {
              FrmItemPicker.PickedItem current = enumerator.Current;
              MeasureItemInfo info;
              if (!byItemUnits.TryGetValue(current.ItemUnitID, out info))
              {
                // An item without measure info is treated as a plain one-unit pick.
                keyValuePairList.Add(new KeyValuePair<FrmItemPicker.PickedItem, Decimal>(current, 1M));
              }
              else
              {
                string packFactorError = MeasureCalculator.UnconfirmedPackFactorError(info);
                if (packFactorError != null)
                {
                  errors.Add(packFactorError);
                }
                else if (mode == 5)
                {
                  errors.Add(Localization2.UiStrings.ezO() + info.ItemName + Localization2.UiStrings.fUg());
                }
                else
                {
                  MeasureUnit measureUnit = info.FindUnit(current.ItemUnitID);
                  MeasureUnit baseUnit = info.BaseUnit;
                  // The item stays on its own unit when the picked unit or the base unit cannot be
                  // resolved, as well as in mode 4 or when it is already the base unit.
                  if (mode == 4 || measureUnit == null || info.IsBaseUnit(measureUnit) || baseUnit == null)
                  {
                    keyValuePairList.Add(new KeyValuePair<FrmItemPicker.PickedItem, Decimal>(current, 1M));
                  }
                  else
                  {
                    // Worked example with factor 12: a picked line with CurrQty 3 and Cost 24
                    // becomes a base-unit item with CurrQty 36 and Cost 2 and multiplier 12. The
                    // base unit's own purchase price is used when it is positive; otherwise the
                    // price is divided by 12.
                    decimal factor = measureUnit.Factor;
                    keyValuePairList.Add(new KeyValuePair<FrmItemPicker.PickedItem, Decimal>(new FrmItemPicker.PickedItem()
                    {
                      StoreID = current.StoreID,
                      ItemUnitID = baseUnit.ItemUnitID,
                      ItemID = current.ItemID,
                      Barcode = baseUnit.Barcode ?? string.Empty,
                      ItemCode = current.ItemCode,
                      ItemName = current.ItemName,
                      UnitName = baseUnit.UnitName ?? string.Empty,
                      CategoryName = current.CategoryName,
                      DisplayName = current.DisplayName,
                      CurrQty = current.CurrQty * factor,
                      Cost = Math.Round(current.Cost / factor, 7, MidpointRounding.AwayFromZero),
                      PurPrice = baseUnit.PurPrice > 0M ? baseUnit.PurPrice : Math.Round(current.PurPrice / factor, 7, MidpointRounding.AwayFromZero),
                      SalePrice1 = baseUnit.SalePrice1,
                      SalePrice2 = baseUnit.SalePrice2,
                      SalePrice3 = baseUnit.SalePrice3,
                      SalePrice4 = baseUnit.SalePrice4
                    }, factor));
                  }
                }
              }
            }
          }
          return keyValuePairList;
        }

        /// <summary>
        /// Returns 0 when no store is chosen, when the pick has no balance map, or when the unit
        /// has no entry in it.
        /// </summary>
        private static decimal GetAvailableBalance(StoreTransferEntryWpfSurface.ItemPickResult pick, int itemUnitId, int storeId)
        {
          if (storeId <= 0 || pick.Balances == null)
            return 0M;
          decimal balance;
          if (!pick.Balances.TryGetValue(itemUnitId, out balance))
            return 0M;
          return balance;
        }

        /// <summary>
        /// A missing factor map or a missing unit entry gives 1, so quantities are left unscaled.
        /// </summary>
        private static decimal GetPackFactor(StoreTransferEntryWpfSurface.ItemPickResult pick, int itemUnitId)
        {
          decimal factor;
          if (pick.Factors == null || !pick.Factors.TryGetValue(itemUnitId, out factor))
            return 1M;
          return factor;
        }

        /// <summary>
        /// On focus, the grid row is selected and the editor's bound display text is replaced with
        /// the raw value in FormatMeasure form, so the user edits the exact number. The notes
        /// editor and read-only editors keep their text.
        /// </summary>
        private void OnEditorGotFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
          TextBox textBox;
          StoreTransferEntryLine dataContext;
          string tag;
          textBox = sender as TextBox;
          // The OriginalSource check ignores focus events that bubble up from elements inside the
          // TextBox.
          if (textBox == null || e.OriginalSource != textBox)
            return;
          dataContext = textBox.DataContext as StoreTransferEntryLine;
          if (dataContext != null && this._grid.SelectedItem != dataContext)
            this._grid.SelectedItem = dataContext;
          tag = textBox.Tag as string;
          if (dataContext == null || textBox.IsReadOnly || tag == Localization2.UiStrings.HA())
            return;
          if (tag == Localization2.UiStrings.ftp())
          {
            // The editor tagged ftp() shows the requested measure, and is blank when none has been
            // requested.
            textBox.SetCurrentValue(TextBox.TextProperty, dataContext.RequestedMeasure.HasValue ? StoreTransferEntryWpfSurface.FormatMeasure(dataContext.RequestedMeasure.Value) : string.Empty);
            // SelectAll is queued on the dispatcher at Input priority, so it runs after the
            // current focus handling has finished.
            textBox.Dispatcher.BeginInvoke((Delegate) new System.Action(textBox.SelectAll), DispatcherPriority.Input, new object[0]);
          }
          else
          {
            // Any tag other than QuantityAltField here is treated as the cost editor.
            decimal current = tag == Localization2.UiStrings.QuantityAltField() ? dataContext.Qty : dataContext.Cost;
            textBox.SetCurrentValue(TextBox.TextProperty, StoreTransferEntryWpfSurface.FormatMeasure(current));
            textBox.Dispatcher.BeginInvoke((Delegate) new System.Action(textBox.SelectAll), DispatcherPriority.Input, new object[0]);
          }
        }

        private void OnEditorLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
          TextBox textBox = sender as TextBox;
          if (textBox == null || e.OriginalSource != textBox)
            return;
          this.CommitEditorValue(textBox);
        }

        /// <summary>
        /// Handles Escape to revert the text, Enter or Down to commit and move to the next line,
        /// and Up to commit and move to the previous line. Each only fires with no modifier keys.
        /// Other keys, and these keys with modifiers, are left to default handling.
        /// </summary>
        private void OnEditorPreviewKeyDown(object sender, KeyEventArgs e)
        {
          TextBox textBox = sender as TextBox;
          StoreTransferEntryLine line = textBox == null ? null : textBox.DataContext as StoreTransferEntryLine;
          string field = textBox == null ? null : textBox.Tag as string;
          if (line == null || field == null)
            return;
          ModifierKeys modifiers = Keyboard.Modifiers;
          int step;
          if (e.Key == Key.Escape && modifiers == ModifierKeys.None)
          {
            string displayText;
            string rawText;
            if (field == Localization2.UiStrings.ftp())
            {
              displayText = line.RequestedMeasure.HasValue ? StoreTransferEntryWpfSurface.FormatMeasure(line.RequestedMeasure.Value) : string.Empty;
              // Escape accepts two forms of the current value, the display form and the raw column
              // form, so text that already equals either one counts as unchanged.
              rawText = line.RequestedMeasure.HasValue ? line.RequestedMeasure.Value.ToString(Localization2.UiStrings.ecA(), CultureInfo.InvariantCulture) : string.Empty;
            }
            else
            {
              displayText = field == Localization2.UiStrings.HA() ? line.Notes : StoreTransferEntryWpfSurface.FormatMeasure(field == Localization2.UiStrings.QuantityAltField() ? line.Qty : line.Cost);
              rawText = field == Localization2.UiStrings.HA() ? line.Notes : Convert.ToString(StoreTransferEntryWpfSurface.FormatColumnValue(field == Localization2.UiStrings.QuantityAltField() ? line.Qty : line.Cost, field), CultureInfo.InvariantCulture);
            }
            string current = textBox.Text ?? string.Empty;
            // Escape is marked handled only when it actually reverted something. With unchanged
            // text, the key passes on to other handlers.
            if (!textBox.IsReadOnly && current != (displayText ?? string.Empty) && current != (rawText ?? string.Empty))
            {
              textBox.SetCurrentValue(TextBox.TextProperty, displayText);
              textBox.SelectAll();
              e.Handled = true;
            }
          }
          else
          {
            if (e.Key != Key.Return && e.Key != Key.Down)
            {
              if (e.Key == Key.Up)
              {
                if (!(modifiers == ModifierKeys.None))
                  return;
                step = -1;
              }
              else
                step = 0;
            }
            else
            {
              if (!(modifiers == ModifierKeys.None))
                return;
              step = 1;
            }
            if (step == 0)
              return;
            // The value is committed before the move, so the line's own value is saved even when
            // no neighbour line exists.
            e.Handled = true;
            this.CommitEditorValue(textBox);
            int index = this._lines.IndexOf(line);
            if (index < 0)
              return;
            int target = index + step;
            if (target >= 0 && target < this._lines.Count)
            {
              this.FocusLineField(this._lines[target], field);
            }
            else
            {
              // Past the last line, only Enter jumps to the search box. Down on the last line and
              // Up on the first line just commit.
              if (step <= 0 || e.Key != Key.Return)
                return;
              this.FocusSearch();
            }
          }
        }

        /// <summary>
        /// The cost field, tagged IF(), uses the money column format; every other field uses the
        /// bEG() format.
        /// </summary>
        private static string FormatColumnValue(decimal value, string field)
        {
          string format = field == Localization2.UiStrings.IF() ? MelroliaMoneyPrint.BaseColumnFormat : Localization2.UiStrings.bEG();
          return value.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Used before printing so that a value still being typed in a grid editor is saved first.
        /// Only TextBoxes carrying a string Tag and bound to a line qualify.
        /// </summary>
        private void CommitFocusedEditor()
        {
            Control focusedElement;
            focusedElement = Keyboard.FocusedElement as Control;
            if (focusedElement is TextBox textBox && textBox.Tag is string && textBox.DataContext is StoreTransferEntryLine)
                this.CommitEditorValue(textBox);
        }

        /// <summary>
        /// Parses and validates the editor text for its field, then applies it through
        /// ApplyLineEdit. Whatever happens, the finally block pulls the bound value back into the
        /// box, so rejected input and early returns leave the editor showing the line's current
        /// value.
        /// </summary>
        private void CommitEditorValue(TextBox textBox)
        {
          StoreTransferEntryLine dataContext = textBox.DataContext as StoreTransferEntryLine;
          string field = textBox.Tag as string;
          if (dataContext == null || string.IsNullOrEmpty(field))
            return;
          try
          {
            // Read-only editors, locked lines and lines already removed from `_lines` are ignored.
            // The finally block still refreshes their text.
            if (textBox.IsReadOnly || dataContext.IsLocked || !this._lines.Contains(dataContext))
              return;
            if (field == Localization2.UiStrings.HA())
            {
              string notes = textBox.Text ?? string.Empty;
              // Notes are compared ordinally, so a change in letter case alone counts as an edit.
              if (!string.Equals(notes, dataContext.Notes, StringComparison.Ordinal))
                this.ApplyLineEdit(dataContext, field, notes);
              else
                return;
            }
            else
            {
              if (field == Localization2.UiStrings.ftp())
              {
                this.ApplyMeasureText(dataContext, textBox.Text);
                return;
              }
              // Cost text is ignored when the line does not allow cost editing. Quantity is always
              // validated.
              if (!(field == Localization2.UiStrings.IF()) || dataContext.IsCostEditable)
              {
                decimal current = field == Localization2.UiStrings.QuantityAltField() ? dataContext.Qty : dataContext.Cost;
                // Quantity accepts values from 0 through 1,000,000 and cost from 0 through
                // 100,000,000. Empty, unparsable or out-of-range text shows the field's warning
                // and changes nothing.
                decimal bound = field == Localization2.UiStrings.QuantityAltField() ? new decimal(1000000) : new decimal(100000000);
                string typed = (textBox.Text ?? string.Empty).Trim();
                string message = field == Localization2.UiStrings.QuantityAltField() ? Localization2.UiStrings.fUh() : Localization2.UiStrings.fUH();
                decimal value;
                if (typed.Length == 0 || !RalveDor.AppForms.WpfNative.FormKit.TryParseUserDecimal(typed, out value))
                  this.ShowWarning(message);
                else if (value < 0M || value > bound)
                  this.ShowWarning(message);
                else if (value != current)
                  this.ApplyLineEdit(dataContext, field, value);
              }
              else
                return;
            }
          }
          finally
          {
            textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
          }
        }

        /// <summary>
        /// Evaluates the measure editor's text as an expression. Blank text clears an existing
        /// requested measure; a positive result is applied through ApplyLineEdit. The clearing path
        /// refreshes measure data and marks the document edited, but does not log or refresh
        /// totals.
        /// </summary>
        private void ApplyMeasureText(StoreTransferEntryLine line, string input)
        {
          if (!line.IsMeasureEditable)
            return;
          string measureText = (input ?? string.Empty).Trim();
          if (measureText.Length == 0)
          {
            if (!line.RequestedMeasure.HasValue)
              return;
            line.RequestedMeasure = new decimal?();
            StoreTransferEntryRules.RefreshMeasure(line);
            this.NoteUserEdit();
          }
          else
          {
            decimal measure;
            string message;
            if (!MeasureExpression.TryEvaluate(measureText, out measure, out message) || measure <= 0M)
            {
              // The evaluator's message, when present, is appended to the warning; otherwise a
              // fixed suffix is used.
              this.ShowWarning(Localization2.UiStrings.fUI() + (string.IsNullOrWhiteSpace(message) ? Localization2.UiStrings.El() : Localization2.UiStrings.KC() + message));
              return;
            }
            // The line's own measure per piece is preferred; the attached MeasureInfo value is the
            // fallback.
            decimal perPiece = line.MeasurePerPiece > 0M ? line.MeasurePerPiece : line.MeasureInfo.MeasurePerPiece;
            // The request is rejected when no positive per-piece measure exists, or when the
            // pieces from CeilPieces convert to more than 1,000,000 base units.
            if (perPiece <= 0M || line.MeasureInfo.BaseFromPieces(MeasureCalculator.CeilPieces(measure / perPiece)) > new decimal(1000000))
            {
              this.ShowWarning(Localization2.UiStrings.fUi());
            }
            else
            {
              // Entering the same measure as the current request does nothing.
              if (line.RequestedMeasure.HasValue && !(line.RequestedMeasure.Value != measure))
                return;
              this.ApplyLineEdit(line, Localization2.UiStrings.ftp(), measure);
            }
          }
        }

        private static string FormatMeasure(decimal value)
        {
          return value.ToString(Localization2.UiStrings.fUJ(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Applies a validated value to one field and reruns the rules that depend on it. Quantity
        /// changes clear serials, recompute the result quantity and total, and refresh measure
        /// data. Cost changes only recompute the total. Each applied change is logged, marks the
        /// document edited and refreshes totals. Unknown fields are ignored.
        /// </summary>
        private void ApplyLineEdit(StoreTransferEntryLine line, string field, object value)
        {
            object oldValue;
            if (field == Localization2.UiStrings.QuantityAltField())
            {
                oldValue = line.Qty;
                line.Qty = (decimal)value;
                StoreTransferEntryRules.ClearSerials(line);
                StoreTransferEntryRules.RecalculateResultQty(line, this._kind);
                StoreTransferEntryRules.UpdateLineTotal(line);
                StoreTransferEntryRules.RefreshMeasure(line);
            }
            else if (field == Localization2.UiStrings.ftp())
            {
                // A measure edit changes the quantity, so the old quantity is captured and the log
                // entry is rewritten as a quantity change.
                oldValue = line.Qty;
                // When ApplyRequestedMeasure returns false, the edit is abandoned with nothing
                // logged.
                if (!StoreTransferEntryRules.ApplyRequestedMeasure(line, (decimal)value))
                    return;
                StoreTransferEntryRules.ClearSerials(line);
                StoreTransferEntryRules.RecalculateResultQty(line, this._kind);
                StoreTransferEntryRules.UpdateLineTotal(line);
                field = Localization2.UiStrings.QuantityAltField();
                value = line.Qty;
            }
            else if (field == Localization2.UiStrings.IF())
            {
                oldValue = line.Cost;
                line.Cost = (decimal)value;
                StoreTransferEntryRules.UpdateLineTotal(line);
            }
            else if (field == Localization2.UiStrings.HA())
            {
                oldValue = line.Notes;
                line.Notes = (string)value;
            }
            else
                return;
            this.LogLineFieldChange(line, field, oldValue, value);
            this.NoteUserEdit();
            this.RefreshTotals();
        }

        /// <summary>
        /// Reacts only to selections made while the drop-down is open or the combo has keyboard
        /// focus. This keeps selections set during binding or row loading from being treated as
        /// user edits.
        /// </summary>
        private void OnTargetUnitChanged(object sender, SelectionChangedEventArgs e)
        {
          ComboBox comboBox = sender as ComboBox;
          if (comboBox == null || !comboBox.IsDropDownOpen && !comboBox.IsKeyboardFocusWithin)
            return;
          StoreTransferEntryLine dataContext = comboBox.DataContext as StoreTransferEntryLine;
          FrmStoreTransfer.ItemUnitComboItem selectedItem = comboBox.SelectedItem as FrmStoreTransfer.ItemUnitComboItem;
          if (dataContext == null || selectedItem == null || dataContext.IsLocked || !this._lines.Contains(dataContext))
            return;
          // Choosing the unit the line already targets is a no-op.
          if (dataContext.ToItemUnitID.HasValue && dataContext.ToItemUnitID.Value == selectedItem.ItemUnitID)
            return;
          try
          {
            string toUnitName = dataContext.ToUnitName;
            dataContext.ToItemUnitID = new int?(selectedItem.ItemUnitID);
            // The display name, ID and factor of the target unit are set together, before
            // RecalculateResultQty reads them.
            dataContext.ToUnitName = StoreTransferEntryRules.FormatTargetUnit(selectedItem.UnitName, selectedItem.Barcode);
            dataContext.ToUnitFactory = new decimal?(selectedItem.UnitFactory);
            StoreTransferEntryRules.RecalculateResultQty(dataContext, this._kind);
            StoreTransferEntryRules.UpdateLineTotal(dataContext);
            this.LogLineFieldChange(dataContext, Localization2.UiStrings.fUj(), toUnitName, dataContext.ToUnitName);
            this.NoteUserEdit();
            this.RefreshTotals();
          }
          catch (Exception ex)
          {
            // Any failure while applying the new unit is reported instead of being thrown out of
            // the event handler.
            this.ReportError(ex, Localization2.UiStrings.fUK(), Localization2.UiStrings.fUk(), null);
          }
        }

        private void OnLineButtonClicked(object sender, RoutedEventArgs e)
        {
          StoreTransferEntryLine dataContext = StoreTransferEntryWpfSurface.GetLineFromSender(sender);
          if (dataContext == null || dataContext.IsLocked)
            return;
          // Opens the item search for this specific line; locked lines are ignored.
          this.AddItemFromSearchAsync(null, dataContext);
        }

        private void OnLineEditClicked(object sender, RoutedEventArgs e)
        {
          this.EditLineAsync(StoreTransferEntryWpfSurface.GetLineFromSender(sender));
        }

        private void OnRemoveLineClicked(object sender, RoutedEventArgs e)
        {
          this.RemoveLine(StoreTransferEntryWpfSurface.GetLineFromSender(sender));
        }

        private static StoreTransferEntryLine GetLineFromSender(object sender)
        {
          return (sender as FrameworkElement)?.DataContext as StoreTransferEntryLine;
        }

        /// <summary>
        /// Ignored while busy, for null or locked lines, and for lines no longer in `_lines`. The
        /// snapshot is taken before removal, so the log records the line as it was.
        /// </summary>
        private void RemoveLine(StoreTransferEntryLine line)
        {
            if (this._busy || line == null || (line.IsLocked || !this._lines.Contains(line)))
                return;
            StoreTransferEntryLine sn = line.Snapshot();
            int index = this._lines.IndexOf(line);
            this._lines.Remove(line);
            this.RenumberLines();
            this.LogLineRemoved(sn);
            this.NoteUserEdit();
            this.RefreshTotals();
            this.RefreshControls();
            if (this._lines.Count <= 0)
                return;
            // The row now at the removed index is selected, or the last row if the removed line
            // was at the end.
            this._grid.SelectedItem = this._lines[Math.Min(index, this._lines.Count - 1)];
        }

        /// <summary>
        /// Line numbers are 1-based and follow list order, so they stay gapless after removals.
        /// </summary>
        private void RenumberLines()
        {
            for (int index = 0; index < this._lines.Count; ++index)
                this._lines[index].LineNo = index + 1;
        }

        /// <summary>
        /// The row is selected and scrolled first. The editor lookup waits until Loaded priority,
        /// after layout, because the row container may not exist yet. If the row still has no
        /// container, or no editor with that tag, nothing is focused.
        /// </summary>
        private void FocusLineField(StoreTransferEntryLine line, string field)
        {
            if (line == null)
                return;
            this._grid.SelectedItem = line;
            this._grid.ScrollIntoView(line);
            this.Dispatcher.BeginInvoke((Delegate)new System.Action(() =>
            {
                this._grid.UpdateLayout();
                this._grid.ScrollIntoView(line);
                DependencyObject container = this._grid.ItemContainerGenerator.ContainerFromItem(line);
                if (container == null)
                    return;
                TextBox textBox = StoreTransferEntryWpfSurface.FindEditorByTag(container, field);
                if (textBox == null)
                    return;
                textBox.Focus();
                textBox.SelectAll();
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Searches the visual tree depth first and returns the first TextBox whose Tag matches
        /// exactly, using ordinal comparison. Returns null when there is none.
        /// </summary>
        private static TextBox FindEditorByTag(DependencyObject parent, string tag)
        {
            if (parent == null)
                return null;
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int index = 0; index < childrenCount; ++index)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, index);
                if (child is TextBox textBox && string.Equals(textBox.Tag as string, tag, StringComparison.Ordinal))
                    return textBox;
                TextBox nestedMatch = StoreTransferEntryWpfSurface.FindEditorByTag(child, tag);
                if (nestedMatch != null)
                    return nestedMatch;
            }
            return null;
        }

        /// <summary>
        /// Applies the result of a save to the document state and returns outcome.Succeeded, which
        /// is read separately from Code. Code 0 adopts the new transfer ID and number, clears the
        /// pending ID, switches to edit mode and takes the creation time from the transfer. Code 5
        /// keeps the current ID and updates the number only when a non-blank one is returned. Any
        /// other code shows the outcome message. Controls are refreshed in every case except a null
        /// outcome.
        /// </summary>
        private bool ApplySaveOutcome(StoreTransferSaveOutcome outcome, StoreTransfer transfer)
        {
            if (outcome == null)
                return false;
            switch (outcome.Code)
            {
                case 0:
                    this._currentTransferId = outcome.TransferID;
                    this._pendingTransferId = 0;
                    this._isEditMode = true;
                    this._transferNo = outcome.TransferNo ?? string.Empty;
                    this._status = 0;
                    this._loadedCreatedAt = new DateTime?(transfer.CreatedAt);
                    this.ResetDirtyTracking();
                    this.QueueAuditEntry(Localization2.UiStrings.cGQ(), Localization2.UiStrings.fUL());
                    this.ShowSuccess(Localization2.UiStrings.fUl() + this._transferNo);
                    break;
                case 5:
                    if (!string.IsNullOrWhiteSpace(outcome.TransferNo))
                        this._transferNo = outcome.TransferNo;
                    this.ResetDirtyTracking();
                    this.QueueAuditEntry(Localization2.UiStrings.cGq(), Localization2.UiStrings.fUM());
                    this.ShowSuccess(Localization2.UiStrings.fUm());
                    break;
                default:
                    this.ShowIssue(outcome.Message);
                    break;
            }
            this.RefreshControls();
            return outcome.Succeeded;
        }

        private void PrintDocument()
        {
          if (this._busy)
            return;
          // The control-key state is read before any validation or dialog, so it reflects the
          // moment printing was requested and selects preview.
          bool printPreview = MelroliaDocumentPrintSettings.IsControlHeld();
          try
          {
            this.CommitFocusedEditor();
            if (!this._canPrint)
            {
              this.ShowWarning(Localization2.UiStrings.fUN());
              return;
            }
            if (this._lines.Count == 0)
            {
              this.ShowWarning(Localization2.UiStrings.dCY());
              return;
            }
            // Printing requires at least one line that passes the HasUnit check, not just a
            // non-empty list.
            if (!System.Linq.Enumerable.Any<StoreTransferEntryLine>(this._lines, StoreTransferEntryWpfSurface.DelegateCache.ZeroQtyPredicate ?? (StoreTransferEntryWpfSurface.DelegateCache.ZeroQtyPredicate = new Func<StoreTransferEntryLine, bool>(StoreTransferEntryWpfSurface.DelegateCache.Instance3.HasUnit))))
            {
              this.ShowWarning(Localization2.UiStrings.fUn());
              return;
            }
            if (GetSelectedId(this._cmbSource) <= 0)
            {
              this.ShowWarning(Localization2.UiStrings.fUO());
              return;
            }
            // A destination store is required only when `_kind` is 0.
            if (this._kind == 0 && GetSelectedId(this._cmbDest) <= 0)
            {
              this.ShowWarning(Localization2.UiStrings.fUo());
              return;
            }
            DateTime date;
            string error;
            if (!this.TryReadDateTime(out date, out error))
            {
              this.ShowWarning(error);
              return;
            }
            MelroliaDocumentPrintSettingsModel printSettings = MelroliaDocumentPrintSettings.Resolve(this._host, MelroliaPrintScope.StoreDocument, new bool?(printPreview), false);
            // A null result from Resolve ends printing silently, with no warning.
            if (printSettings == null)
              return;
            StoreTransferEntryPrintBuilder.PrintOrPreview(this.BuildPrintSnapshot(date), printSettings);
          }
          catch (Exception ex)
          {
            // Print failures are logged under the inventory category, and the user sees a generic
            // warning instead of an exception.
            MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Inventory, Localization2.UiStrings.fUP(), Localization2.UiStrings.afU(), null, Localization2.UiStrings.fUp(), null, null, null, MelroliaErrorSeverity.Error);
            this.ShowWarning(Localization2.UiStrings.fUQ());
          }
        }

        private void ShowPrintSettings()
        {
          if (this._busy)
            return;
          try
          {
            if (!this._canPrint)
            {
              this.ShowWarning(Localization2.UiStrings.fUN());
              return;
            }
            // A null answer from the settings dialog ends the method without a success message.
            if (MelroliaPrintChoiceDialog.AskDocumentSettings((System.Windows.Forms.IWin32Window) this._host, MelroliaPrintScope.StoreDocument) == null)
              return;
            this.ShowSuccess(Localization2.UiStrings.fUq());
          }
          catch (Exception ex)
          {
            this.ReportError(ex, Localization2.UiStrings.fUR(), Localization2.UiStrings.fUr(), null);
          }
        }

        /// <summary>
        /// Copies the header and lines into a snapshot for printing. The status reads fUS() for a
        /// document that has never been saved, and fUs() for a saved document with status 0 that
        /// has unsaved edits.
        /// </summary>
        private StoreTransferPrintSnapshot BuildPrintSnapshot(DateTime documentDate)
        {
            string statusName;
            if (!this._isEditMode)
                statusName = Localization2.UiStrings.fUS();
            else
                statusName = this._status == 0 && this._tracker.IsDirty ? Localization2.UiStrings.fUs() : StoreTransferEntryRules.StatusName(this._status);
            StoreTransferPrintSnapshot printSnapshot = new StoreTransferPrintSnapshot();
            printSnapshot.Kind = this._kind;
            printSnapshot.TransferNo = this._isEditMode ? this._transferNo : string.Empty;
            printSnapshot.DocumentDate = documentDate;
            printSnapshot.StatusName = statusName;
            printSnapshot.SourceStoreName = GetSelectedName(this._cmbSource);
            // The destination store name is filled only when `_kind` is 0; otherwise it stays
            // empty.
            printSnapshot.DestStoreName = this._kind == 0 ? GetSelectedName(this._cmbDest) : string.Empty;
            printSnapshot.Notes = this._txtNotes.Text ?? string.Empty;
            printSnapshot.CanViewCost = this._canViewCost;
            printSnapshot.CompanyName = global::App.AppSettings2.Default.ComName ?? string.Empty;
            printSnapshot.CompanyAddress = global::App.AppSettings2.Default.ComAddress ?? string.Empty;
            printSnapshot.CompanyPhone = global::App.AppSettings2.Default.ComPhone ?? string.Empty;
            foreach (StoreTransferEntryLine line in this._lines)
            {
                // Lines without a chosen unit (ItemUnitID of zero or less) are left out of the
                // printout.
                if (line.ItemUnitID > 0)
                {
                    StoreTransferPrintLine printLine = new StoreTransferPrintLine();
                    printLine.ItemName = line.ItemName;
                    printLine.UnitName = line.UnitName;
                    printLine.Barcode = line.Barcode;
                    printLine.MeasureText = line.IsMeasure ? (line.MeasureText ?? string.Empty) : string.Empty;
                    printLine.ToUnitName = line.ToUnitName ?? string.Empty;
                    printLine.Qty = line.Qty;
                    printLine.Cost = line.Cost;
                    printLine.FromUnitFactory = line.FromUnitFactory;
                    printLine.ToUnitFactory = line.ToUnitFactory;
                    printLine.ResultQty = line.ResultQty;
                    printSnapshot.Lines.Add(printLine);
                }
            }
            return printSnapshot;
        }

        /// <summary>
        /// Prefers the numeric transfer ID, then the transfer number, then the RP() placeholder.
        /// </summary>
        private string GetTransferIdText()
        {
            if (this._currentTransferId > 0)
                return this._currentTransferId.ToString(CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(this._transferNo) ? Localization2.UiStrings.RP() : this._transferNo;
        }

        /// <summary>
        /// Prefers the transfer number. A document not in edit mode gets the HZ() text; one in edit
        /// mode gets the fUT() prefix followed by its ID.
        /// </summary>
        private string GetTransferNoText()
        {
            if (!string.IsNullOrWhiteSpace(this._transferNo))
                return this._transferNo;
            if (!this._isEditMode)
                return Localization2.UiStrings.HZ();
            return Localization2.UiStrings.fUT() + this._currentTransferId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds a header summary from the current state and queues it as an audit entry, with
        /// details appended when they are not blank. The three actions cGT(), cGU() and cGV() are
        /// skipped unless IsRealEditMode is true. A supplied status overrides `_status` in the
        /// summary.
        /// </summary>
        private void QueueAuditEntry(string action, string details, int? status = default(int?))
        {
            if ((action == Localization2.UiStrings.cGT() || action == Localization2.UiStrings.cGU() || action == Localization2.UiStrings.cGV()) && !this.IsRealEditMode)
                return;
            int kind = this._kind;
            string no = this.GetTransferNoText();
            string transferId = this.GetTransferIdText();
            string sourceStoreName = GetSelectedName(this._cmbSource);
            string destStoreName = GetSelectedName(this._cmbDest);
            int count = this._lines.Count;
            // The amount passed to BuildHeaderSummary is the sum of GetLineCost over all lines.
            decimal qty = System.Linq.Enumerable.Sum<StoreTransferEntryLine>((IEnumerable<StoreTransferEntryLine>)this._lines, StoreTransferEntryWpfSurface.DelegateCache.LineCostSelector ?? (StoreTransferEntryWpfSurface.DelegateCache.LineCostSelector = new Func<StoreTransferEntryLine, decimal>(StoreTransferEntryWpfSurface.DelegateCache.Instance3.GetLineCost)));
            int? nullable = status;
            int statusValue = nullable.HasValue ? nullable.GetValueOrDefault() : this._status;
            string notes = this._txtNotes.Text;
            string summary = StoreTransferEntryRules.BuildHeaderSummary(kind, no, transferId, sourceStoreName, destStoreName, count, qty, statusValue, notes);
            string auditDesc = string.IsNullOrWhiteSpace(details) ? summary : summary + Localization2.UiStrings.LB() + details;
            StoreTransferEntryService.QueueAudit(action, auditDesc, this.GetTransferIdText());
        }
    }
}
