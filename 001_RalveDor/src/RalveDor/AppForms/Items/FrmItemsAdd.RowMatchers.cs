/*
 * Nested helper classes for the item editor form, covering row tests over unit, store, barcode and
 * composition tables, a quick-add flow for units, and the routine that writes an item with its
 * units and store rows. The small matcher classes carry their filter values in public fields, and
 * those fields must be set before a predicate method is passed to a LINQ query or row search. Most
 * of them reach back to the form through Owner, so Owner must be assigned first. The save worker
 * and validation thrower share state with the form through errType and errorMessage. The quick-add
 * flow uses _unitQuickAddBusy to block a second dialog while one is open.
 */
using AccountModels;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using Localization2;
using Messages;
using MySql.Data.MySqlClient;
using RalveDor.AppForms.Partner;
using RalveDor.Classes;
using RalveDor.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace RalveDor.AppForms.Items
{
    public partial class FrmItemsAdd : FrmTmp
    {
        /// <summary>
        /// Stateless row and value tests used as selectors. The static delegate fields start null,
        /// as static fields do, so a delegate must be assigned before it is invoked.
        /// </summary>
        [Serializable]
        private sealed class RowPredicateCache
        {
            /// <summary>
            /// Delegate slots typed to the instance methods below: DataRow to bool for row tests,
            /// DataRow to int for field readers, int to bool for value filters, and grouping to
            /// bool for duplicate detection.
            /// </summary>
            public static Func<DataRow, bool> IsFlaggedSelector;
            public static Func<DataRow, bool> IsNotDeletedSelector;
            public static Func<DataRow, bool> IsLiveRowSelector;
            public static Func<DataRow, int> LinkedItemIdSelector;
            public static Func<DataRow, int> ChildItemUnitIdSelector;
            public static Func<IGrouping<int, DataRow>, bool> DuplicateKeyGroupSelector;
            public static Func<DataRow, int> UnitIdValueSelector;
            public static Func<int, bool> NonZeroSelector;
            public static Func<DataRow, int> UnitIdValueSelectorAlt;
            public static Func<int, bool> PositiveSelector;
            public static Func<DataRow, int> CompositionTypeSelector;
            public static Func<DataRow, int> ParentUnitIdSelector;
            public static Func<DataRow, int> LinkedItemIdSelectorAlt;
            public static Func<DataRow, int> ChildItemUnitIdSelectorAlt;
            public static Func<DataRow, bool> IsFlaggedSelectorAlt;
            /// <summary>
            /// These three slots work on ActiveRowPlu entries, which pair a row with a Plu string
            /// and an Active flag, and on groupings of those entries by Plu.
            /// </summary>
            public static Func<ActiveRowPlu<DataRow, string, bool>, bool> ActiveNamedSelector;
            public static Func<ActiveRowPlu<DataRow, string, bool>, string> PluNameSelector;
            public static Func<IGrouping<string, ActiveRowPlu<DataRow, string, bool>>, bool> DuplicateNameGroupSelector;
            public static Func<DataRow, int> UnitIdValueSelectorSecond;
            public static Func<int, bool> NonZeroSelectorAlt;
            public static Func<DataRow, bool> IsNotDeletedSelectorAlt;
            public static Func<DataRow, bool> IsRowLiveSelector;
            public static Func<DataRow, bool> IsRowLiveSelectorAlt;
            public static Func<DataRow, bool> IsRowLiveSelectorSecond;
            public static Func<DataRow, int> UnitIdValueSelectorThird;
            public static Func<DataRow, bool> IsAddedOrModifiedSelector;
            public static Func<DataRow, bool> IsDeletedRowSelector;
            public static Func<DataRow, bool> IsNotDeletedSelectorThird;
            public static Func<DataRow, bool> IsDecimalOneSelector;
            public static Func<DataRow, bool> HasBarcodeSelector;
            public static Func<DataRow, int> IdFieldSelector;
            public static Func<DataRow, bool> HasPositiveQuantitySelector;
            public static Func<DataRow, bool> HasBarcodeOrPriceSelector;
            public static Func<DataRow, bool> EmptyBarcodeSelector;
            public static Func<DataRow, bool> HasQuantityOrPriceSelector;

            /// <summary>
            /// A single shared instance whose methods can back the delegates. The class has no
            /// instance fields, so each result depends only on the argument.
            /// </summary>
            public static readonly RowPredicateCache Shared = new RowPredicateCache();

            /// <summary>
            /// Converts the unit flag field with 0 as the fallback and accepts only exactly 1. A
            /// value of 2 gives false, as does the fallback 0.
            /// </summary>
            internal bool IsUnitFlagged(DataRow row)
            {
                return ToIntOrDefault(row[UiStrings.UnitFlagField()], 0) == 1;
            }

            /// <summary>
            /// Rows marked Deleted must be screened out before their current values are read,
            /// because ADO.NET throws DeletedRowInaccessibleException on that access.
            /// </summary>
            internal bool IsRowNotDeleted(DataRow row)
            {
                return row.RowState != DataRowState.Deleted;
            }

            internal bool IsRowNotDeletedAlt(DataRow row)
            {
                return row.RowState != DataRowState.Deleted;
            }

            /// <summary>
            /// Reads the linked item id with 0 as the fallback, so callers can treat 0 as no link.
            /// </summary>
            internal int ReadLinkedItemId(DataRow row)
            {
                return ToIntOrDefault(row[UiStrings.LinkedItemIdField()], 0);
            }

            internal int ReadChildItemUnitId(DataRow row)
            {
                return ToIntOrDefault(row[UiStrings.ChildItemUnitIdField()], 0);
            }

            /// <summary>
            /// Only positive keys count as duplicates, so unset ids of 0 never trigger a report.
            /// With keys {5, 5, 0, 0}, only the group for 5 is flagged.
            /// </summary>
            internal bool HasDuplicateKey(IGrouping<int, DataRow> group)
            {
                return group.Key > 0 && group.Count() > 1;
            }

            /// <summary>
            /// Reads the unit id with 0 as the fallback. The NonZero and Positive filters below
            /// then pick which ids to keep.
            /// </summary>
            internal int ReadUnitIdValue(DataRow row)
            {
                return ToIntOrDefault(row[UiStrings.UnitIdField()], 0);
            }

            /// <summary>
            /// Keeps negative ids as well as positive ones, unlike IsPositive. An id of -2 passes
            /// here but fails there.
            /// </summary>
            internal bool IsNonZero(int value)
            {
                return value != 0;
            }

            internal int ReadUnitIdValueAlt(DataRow row)
            {
                return ToIntOrDefault(row[UiStrings.UnitIdField()], 0);
            }

            /// <summary>
            /// Rejects 0 and every negative value. An id of 3 passes, while 0 and -1 fail.
            /// </summary>
            internal bool IsPositive(int value)
            {
                return value > 0;
            }

            /// <summary>
            /// Reads the composition type with 0 as the fallback. Elsewhere in this form, types 1
            /// and 2 are the two kinds chosen through isBundle.
            /// </summary>
            internal int ReadCompositionType(DataRow row)
            {
                return ToIntOrDefault(row[UiStrings.CompositionTypeField()], 0);
            }

            /// <summary>
            /// Reads the parent unit id of a composition line, using 0 as the fallback.
            /// </summary>
            internal int ReadParentUnitId(DataRow row)
            {
                return ToIntOrDefault(row[UiStrings.ParentItemUnitIdField()], 0);
            }

            internal int ReadLinkedItemIdAlt(DataRow row)
            {
                return ToIntOrDefault(row[UiStrings.LinkedItemIdField()], 0);
            }

            internal int ReadChildItemUnitIdAlt(DataRow row)
            {
                return ToIntOrDefault(row[UiStrings.ChildItemUnitIdField()], 0);
            }

            internal bool IsUnitFlaggedAlt(DataRow row)
            {
                return ToIntOrDefault(row[UiStrings.UnitFlagField()], 0) == 1;
            }

            /// <summary>
            /// An entry qualifies only when it is active and its Plu has a non-blank character. An
            /// active entry with Plu "  " is rejected.
            /// </summary>
            internal bool IsActiveNamed(ActiveRowPlu<DataRow, string, bool> entry)
            {
                return entry.Active && !string.IsNullOrWhiteSpace(entry.Plu);
            }

            internal string GetPluName(ActiveRowPlu<DataRow, string, bool> entry)
            {
                return entry.Plu;
            }

            /// <summary>
            /// Unlike the int overload, the key is not checked here. Any key with two or more
            /// entries counts, including an empty one.
            /// </summary>
            internal bool HasDuplicateKey(IGrouping<string, ActiveRowPlu<DataRow, string, bool>> group)
            {
                return group.Count() > 1;
            }

            internal int ReadUnitIdValueThird(DataRow row)
            {
                return ToIntOrDefault(row[UiStrings.UnitIdField()], 0);
            }

            internal bool IsNonZeroAlt(int value)
            {
                return value != 0;
            }

            internal bool IsRowNotDeletedThird(DataRow row)
            {
                return row.RowState != DataRowState.Deleted;
            }

            internal bool IsRowNotDeletedFourth(DataRow row)
            {
                return row.RowState != DataRowState.Deleted;
            }

            /// <summary>
            /// The row-state test comes first so that &amp;&amp; stops before the factor of a
            /// deleted row is read. Convert.ToDecimal needs a non-null factor, and only a factor of
            /// exactly 1 matches, so 1.0 matches and 0.5 does not.
            /// </summary>
            internal bool HasDecimalOne(DataRow row)
            {
                return row.RowState != DataRowState.Deleted
                    && Convert.ToDecimal(row[UiStrings.ConversionFactorField()]) == decimal.One;
            }

            /// <summary>
            /// DBNull.ToString() returns an empty string, so both a null cell and a DBNull cell
            /// count as having no barcode.
            /// </summary>
            internal bool HasBarcode(DataRow row)
            {
                return !string.IsNullOrEmpty(row[UiStrings.BarcodeField()]?.ToString());
            }

            /// <summary>
            /// Field&lt;int&gt; cannot map DBNull to a non-nullable int, so the item id cell must
            /// hold a value.
            /// </summary>
            internal int ReadIdField(DataRow row)
            {
                return row.Field<int>(UiStrings.ItemIdField());
            }

            /// <summary>
            /// A row with a barcode passes without its price being read. A row with no barcode
            /// passes only when its price is above zero, so an empty barcode with a price of 0
            /// gives false.
            /// </summary>
            internal bool HasBarcodeOrPrice(DataRow row)
            {
                if (string.IsNullOrEmpty(row[UiStrings.BarcodeField()]?.ToString()))
                    return row[UiStrings.PriceField()].ToDecimalOrZero() > decimal.Zero;
                return true;
            }

            /// <summary>
            /// The alternate quantity is tried first and the main quantity second. Alt 0 with main
            /// 2 passes, while both 0 fails.
            /// </summary>
            internal bool HasPositiveQuantity(DataRow row)
            {
                if (!(row[UiStrings.QuantityAltField()].ToDecimalOrZero() > decimal.Zero))
                    return row[UiStrings.QuantityField()].ToDecimalOrZero() > decimal.Zero;
                return true;
            }

            internal bool IsRowNotDeletedFifth(DataRow row)
            {
                return row.RowState != DataRowState.Deleted;
            }

            /// <summary>
            /// True when the unit reference is not positive or the trimmed barcode is blank. Unit 3
            /// with barcode "  " gives true, and unit 3 with "ABC" gives false.
            /// </summary>
            internal bool IsEmptyBarcodeRow(DataRow row)
            {
                int unitId = ParseIntOrZero(row[UiStrings.UnitRefField()]);
                string barcode = ToTrimmedString(row[UiStrings.BarcodeField()]);
                return unitId <= 0 || string.IsNullOrWhiteSpace(barcode);
            }

            internal bool IsRowNotDeletedSixth(DataRow row)
            {
                return row.RowState != DataRowState.Deleted;
            }

            internal int ReadIdFieldAlt(DataRow row)
            {
                return row.Field<int>(UiStrings.ItemIdField());
            }

            /// <summary>
            /// Together with IsDeletedRow, this splits changed rows into the two groups a save
            /// handles separately. Unchanged and detached rows fall into neither group.
            /// </summary>
            internal bool IsAddedOrModified(DataRow row)
            {
                return row.RowState == DataRowState.Added || row.RowState == DataRowState.Modified;
            }

            internal bool IsDeletedRow(DataRow row)
            {
                return row.RowState == DataRowState.Deleted;
            }

            internal bool IsAddedOrModifiedAlt(DataRow row)
            {
                return row.RowState == DataRowState.Added || row.RowState == DataRowState.Modified;
            }

            internal bool IsDeletedRowAlt(DataRow row)
            {
                return row.RowState == DataRowState.Deleted;
            }
        }

        /// <summary>
        /// Compares the unit id with the captured itemUnitId. Unlike the Owner-based matchers, it
        /// does not screen row state first.
        /// </summary>
        private sealed class UnitCaptionRowFilter
        {
            public int itemUnitId;

            internal bool MatchesUnitId(DataRow row)
            {
                return ToIntOrDefault(row[UiStrings.UnitIdField()], 0) == itemUnitId;
            }
        }

        private sealed class ItemUnitIdFilter
        {
            public int itemUnitId;

            internal bool MatchesUnitIdAlt(DataRow row)
            {
                return ToIntOrDefault(row[UiStrings.UnitIdField()], 0) == itemUnitId;
            }
        }

        /// <summary>
        /// Owner.IsLiveRow is checked first, and &amp;&amp; stops there, so field reads happen only
        /// on rows it accepts. Both composition type and parent unit must match.
        /// </summary>
        private sealed class CompositionParentRowMatcher
        {
            public FrmItemsAdd Owner;
            public int compositionType;
            public int parentItemUnitId;

            internal bool MatchesCompositionParent(DataRow row)
            {
                return Owner.IsLiveRow(row)
                    && ToIntOrDefault(row[UiStrings.CompositionTypeField()], 0) == compositionType
                    && ToIntOrDefault(row[UiStrings.ParentItemUnitIdField()], 0) == parentItemUnitId;
            }
        }

        /// <summary>
        /// Applies the same three conditions as CompositionParentRowMatcher, with the two field
        /// comparisons in the opposite order.
        /// </summary>
        private sealed class CompositionLineParentFilter
        {
            public FrmItemsAdd Owner;
            public int parentItemUnitId;
            public int compositionType;

            internal bool MatchesParentComposition(DataRow row)
            {
                return Owner.IsLiveRow(row)
                    && ToIntOrDefault(row[UiStrings.ParentItemUnitIdField()], 0) == parentItemUnitId
                    && ToIntOrDefault(row[UiStrings.CompositionTypeField()], 0) == compositionType;
            }
        }

        /// <summary>
        /// Matches on unit id alone, with no row-state check.
        /// </summary>
        private sealed class ItemUnitCodeFilter
        {
            public int itemUnitId;

            internal bool MatchesItemUnitId(DataRow row)
            {
                return ToIntOrDefault(row[UiStrings.UnitIdField()], 0) == itemUnitId;
            }
        }

        private sealed class ItemUnitFactorFilter
        {
            public int itemUnitId;

            internal bool MatchesItemUnitIdAlt(DataRow row)
            {
                return ToIntOrDefault(row[UiStrings.UnitIdField()], 0) == itemUnitId;
            }
        }

        /// <summary>
        /// Accepts every line of one composition type for which Owner.IsLiveRow holds, whatever its
        /// parent.
        /// </summary>
        private sealed class CompositionTypeFilter
        {
            public FrmItemsAdd Owner;
            public int compositionType;

            internal bool MatchesCompositionType(DataRow row)
            {
                return Owner.IsLiveRow(row)
                    && ToIntOrDefault(row[UiStrings.CompositionTypeField()], 0) == compositionType;
            }
        }

        /// <summary>
        /// Accepts a line only when five conditions hold: it is live, the type matches, the parent
        /// matches, the child unit is positive, and the quantity is above zero, with zero as the
        /// parse fallback. With type 1 and parent 10, a row with child 0 fails, and a row with
        /// child 7 and quantity "0" also fails.
        /// </summary>
        private sealed class CompositionContext
        {
            public int compositionType;
            public int parentItemUnitId;
            public FrmItemsAdd Owner;

            internal bool MatchesCompositionPositive(DataRow row)
            {
                return Owner.IsLiveRow(row)
                    && ToIntOrDefault(row[UiStrings.CompositionTypeField()], 0) == compositionType
                    && ToIntOrDefault(row[UiStrings.ParentItemUnitIdField()], 0) == parentItemUnitId
                    && ToIntOrDefault(row[UiStrings.ChildItemUnitIdField()], 0) > 0
                    && Owner.ParseDecimalOrDefault(row[UiStrings.QuantityAltField()], decimal.Zero) > decimal.Zero;
            }
        }

        /// <summary>
        /// validParentIds is searched with List.Contains, a linear scan on each row. The list must
        /// be non-null before MatchesValidParent runs.
        /// </summary>
        private sealed class ValidParentRowMatcher
        {
            public FrmItemsAdd Owner;
            public List<int> validParentIds;
            public Func<DataRow, bool> ParentPredicate;

            internal bool IsActiveRow(DataRow row)
            {
                return Owner.IsLiveRow(row);
            }

            /// <summary>
            /// A parent id that reads as the fallback 0 matches only when 0 is in validParentIds.
            /// </summary>
            internal bool MatchesValidParent(DataRow row)
            {
                return Owner.IsLiveRow(row)
                    && validParentIds.Contains(ToIntOrDefault(row[UiStrings.ParentItemUnitIdField()], 0));
            }
        }

        /// <summary>
        /// Reaches the form through ParentFilter.Owner, so ParentFilter and its Owner must both be
        /// set. The conditions match CompositionContext, with parent and type taken from parentId
        /// and type.
        /// </summary>
        private sealed class ParentTypeQuantityRowMatcher
        {
            public int parentId;
            public int type;
            public ValidParentRowMatcher ParentFilter;

            internal bool MatchesParentTypeQuantity(DataRow row)
            {
                return ParentFilter.Owner.IsLiveRow(row)
                    && ToIntOrDefault(row[UiStrings.ParentItemUnitIdField()], 0) == parentId
                    && ToIntOrDefault(row[UiStrings.CompositionTypeField()], 0) == type
                    && ToIntOrDefault(row[UiStrings.ChildItemUnitIdField()], 0) > 0
                    && ParentFilter.Owner.ParseDecimalOrDefault(row[UiStrings.QuantityAltField()], decimal.Zero) > decimal.Zero;
            }
        }

        /// <summary>
        /// Matches a live row by unit id, with IsLiveRow checked before the field is read.
        /// </summary>
        private sealed class ItemUnitRowActiveMatcher
        {
            public FrmItemsAdd Owner;
            public int itemUnitId;

            internal bool MatchesActiveItemUnit(DataRow row)
            {
                return Owner.IsLiveRow(row)
                    && ToIntOrDefault(row[UiStrings.UnitIdField()], 0) == itemUnitId;
            }
        }

        /// <summary>
        /// Holds the typed unit name, the owning form, and the grid row handle to fill. A handle of
        /// int.MinValue, the DevExpress invalid row handle, makes QuickAddUnit skip the grid
        /// update.
        /// </summary>
        private sealed class QuickAddState
        {
            public string typed;
            public FrmItemsAdd Owner;
            public int rowHandle;

            /// <summary>
            /// The stored name is trimmed and falls back to the empty text when null, then compared
            /// ignoring case under the current culture. typed is compared as is, so leading or
            /// trailing spaces in it prevent a match.
            /// </summary>
            internal bool MatchesTypedUnitName(DataRow row)
            {
                if (row.RowState != DataRowState.Deleted)
                {
                    return string.Equals(
                        (row[UiStrings.ItemNameField()] ?? UiStrings.EmptyValueText()).ToString().Trim(),
                        typed,
                        StringComparison.CurrentCultureIgnoreCase);
                }
                return false;
            }

            /// <summary>
            /// Opens the quick-add dialog seeded with the typed text and inserts the unit. It
            /// reports inactive or existing units, refreshes the lookup, and writes the new unit
            /// into the grid row. Any exception is logged and shown rather than rethrown.
            /// </summary>
            internal void QuickAddUnit()
            {
                // A modal dialog keeps processing messages, so an editor event can call this again
                // while the dialog is open. The busy flag turns that second call into a no-op.
                if (Owner._unitQuickAddBusy)
                    return;

                Owner._unitQuickAddBusy = true;
                // The finally block clears the busy flag on every exit, whether by cancel, an
                // early return or an exception. Otherwise quick add would stay blocked.
                try
                {
                    using (FrmUnitQuickAdd dlg = new FrmUnitQuickAdd(typed))
                    {
                        dlg.StartPosition = FormStartPosition.CenterParent;

                        if (dlg.ShowDialog(Owner) != DialogResult.OK)
                            return;

                        // The trimmed name is stored on the form and reused below as the grid
                        // cell's display name.
                        Owner._lastQuickAddedUnit = (dlg.UnitName ?? UiStrings.EmptyValueText()).Trim();

                        if (string.IsNullOrWhiteSpace(Owner._lastQuickAddedUnit))
                            return;

                        // InsertUnit results are read as codes: -1 means the unit exists but is
                        // inactive, and any other value of 0 or below means it already exists.
                        // Only a positive value is taken as the new unit id, so a return of 0
                        // shows the duplicate message and stops.
                        int newId = Owner.InsertUnit(Owner._lastQuickAddedUnit);
                        if (newId == -1)
                        {
                            MessageBox.Show(
                                MessageTexts.UnitInactiveMessage(),
                                UiStrings.UnitsCaption(),
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                            return;
                        }
                        if (newId <= 0)
                        {
                            MessageBox.Show(
                                MessageTexts.UnitExistsMessage(),
                                UiStrings.DuplicateCaption(),
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                            return;
                        }

                        // The lookup is reloaded before the grid cell is set to newId, so the list
                        // already holds the new unit.
                        Owner.ReloadUnitLookup();

                        // The unit grid may be absent, in which case the unit is inserted but no
                        // row is filled.
                        GridView gvUnit = Owner.GvUnit;
                        if (gvUnit != null && rowHandle != int.MinValue)
                        {
                            gvUnit.SetRowCellValue(rowHandle, UiStrings.UnitRefField(), newId);
                            // The name column is optional, so its cell is written only when the
                            // grid defines it.
                            if (gvUnit.Columns[UiStrings.ItemNameField()] != null)
                                gvUnit.SetRowCellValue(rowHandle, UiStrings.ItemNameField(), Owner._lastQuickAddedUnit);

                            // The conversion factor is kept if it reads above zero, taking a
                            // decimal as is and parsing any other value with the invariant
                            // culture. Null, DBNull, unparsable or non-positive values become 1.0.
                            // For example, "2.5" stays 2.5, while null or "-1" becomes 1.0.
                            object mul = gvUnit.GetRowCellValue(rowHandle, UiStrings.ConversionFactorField());
                            decimal mulVal = 0m;
                            if (mul != null && mul != DBNull.Value)
                            {
                                if (mul is decimal) { mulVal = (decimal)mul; }
                                else if (!decimal.TryParse(mul.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out mulVal))
                                    mulVal = 0m;
                            }
                            if (mulVal <= 0)
                                gvUnit.SetRowCellValue(rowHandle, UiStrings.ConversionFactorField(), 1.0m);

                            // Refreshes the row, posts the active editor and commits the current
                            // row, so the values reach the bound data row.
                            gvUnit.RefreshRow(rowHandle);
                            gvUnit.PostEditor();
                            gvUnit.UpdateCurrentRow();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged under the inventory category with severity Error, and
                    // then a generic message is shown. The exception is not rethrown.
                    MelroliaErrorHandling.TryLogException(
                        ex,
                        MelroliaErrorCategory.Inventory,
                        MessageTexts.QuickAddUnitFailed(),
                        UiStrings.QuickAddUnitErrorId(),
                        null,
                        MessageTexts.ItemsModuleName(),
                        null,
                        null,
                        null,
                        MelroliaErrorSeverity.Error);
                    MessageBox.Show(
                        MessageTexts.UnexpectedErrorMessage(),
                        UiStrings.DbErrorCaption(),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                finally
                {
                    Owner._unitQuickAddBusy = false;
                }
            }
        }

        /// <summary>
        /// Context for barcode checks: the row being edited, the store it belongs to, and the
        /// barcode to look for.
        /// </summary>
        private sealed class BarcodeRowContext
        {
            public DataRow curDataRow;
            public int currentStoreID;
            public FrmItemsAdd Owner;
            public string currentBarcode;

            /// <summary>
            /// Compares by reference, so a different row holding the same values still counts as
            /// not current.
            /// </summary>
            internal bool IsNotCurrentRow(DataRow row)
            {
                return !ReferenceEquals(row, curDataRow);
            }

            /// <summary>
            /// A row from another store fails before any barcode is read. The barcode is then
            /// trimmed and compared ordinally ignoring case, while currentBarcode is not trimmed
            /// here.
            /// </summary>
            internal bool MatchesCurrentBarcode(DataRow row)
            {
                if (ToIntOrDefault(row[UiStrings.StoreIdField()], 0) != currentStoreID)
                    return false;

                string barcode;
                // The store barcode column is used when the table has one. Otherwise the form
                // derives the barcode from the row's unit through GetUnitBarcodeForRow.
                if (!row.Table.Columns.Contains(UiStrings.StoreBarcodeField()))
                    barcode = Owner.GetUnitBarcodeForRow(row);
                else
                    barcode = row[UiStrings.StoreBarcodeField()]?.ToString() ?? UiStrings.EmptyValueText();

                return string.Equals(barcode.Trim(), currentBarcode, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Looks up the focused row on each call, so a focus change between calls changes which row
        /// is excluded.
        /// </summary>
        private sealed class FocusedRowExcluder
        {
            public GridView view;

            internal bool IsNotFocusedRow(DataRow row)
            {
                return !ReferenceEquals(row, view.GetDataRow(view.FocusedRowHandle));
            }
        }

        /// <summary>
        /// Only the stored barcode is trimmed, so newBarcode must already be trimmed to match. "ab"
        /// matches a stored " AB ".
        /// </summary>
        private sealed class BarcodeMatcher
        {
            public string newBarcode;

            internal bool MatchesNewBarcode(DataRow row)
            {
                return (row[UiStrings.BarcodeField()]?.ToString() ?? UiStrings.EmptyValueText())
                    .Trim()
                    .Equals(newBarcode, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Disposes the captured form, not the event sender, when that form closes.
        /// </summary>
        private sealed class QuickAddFormCloser
        {
            public FrmItemsQuickAddWpf frm;

            internal void OnFormClosed(object sender, FormClosedEventArgs e)
            {
                frm.Dispose();
            }
        }

        /// <summary>
        /// Disposes the captured host form once it has closed.
        /// </summary>
        private sealed class ItemsHostHolder
        {
            public FrmItemsWpfHost frm;

            internal void OnHostFormClosed(object sender, FormClosedEventArgs e)
            {
                frm.Dispose();
            }
        }

        /// <summary>
        /// Field&lt;string&gt; yields null for DBNull, and the empty text is substituted. Neither
        /// side is trimmed, and the comparison ignores case under the current culture.
        /// </summary>
        private sealed class CategoryInputState
        {
            public string typed;

            internal bool MatchesTypedName(DataRow row)
            {
                if (row.RowState != DataRowState.Deleted)
                {
                    return string.Equals(
                        row.Field<string>(UiStrings.NameField()) ?? UiStrings.EmptyValueText(),
                        typed,
                        StringComparison.CurrentCultureIgnoreCase);
                }
                return false;
            }
        }

        /// <summary>
        /// One-shot check: the popup is hidden only when neither it nor the search box has focus.
        /// The timer is stopped in either case, so it fires once per start.
        /// </summary>
        private sealed class PopupHideTimer
        {
            public FrmItemsAdd Owner;
            public System.Windows.Forms.Timer timer;

            internal void OnTimerTick(object sender, EventArgs e)
            {
                if (!Owner._searchPopup.Focused && !Owner.TxtSearch.Focused)
                    Owner.HideSearchPopup();
                timer.Stop();
            }
        }

        /// <summary>
        /// Records a validation failure for the caller and cancels the operation.
        /// </summary>
        private sealed class ValidationErrorThrower
        {
            public FrmItemsAdd Owner;
            public bool abortedByValidation;
            public bool isUpdate;

            /// <summary>
            /// Sets errType and errorMessage on the form before throwing, so the caller can read
            /// them after catching. Because Abort always throws, each call in SaveItem ends the
            /// save at that point. The default type is 3, and a duplicate item uses 2.
            /// </summary>
            internal void Abort(string message, int errorType = 3)
            {
                Owner.errType = errorType;
                Owner.errorMessage = message;
                abortedByValidation = true;
                throw MelroliaErrorHandling.MarkUserFacing(new OperationCanceledException(message));
            }
        }

        /// <summary>
        /// The four row lists are filled by the caller before SaveItem runs. The update path works
        /// only from these lists and never rescans row states.
        /// </summary>
        private sealed class ItemSaveWorker
        {
            public List<DataRow> unitsAddedOrModified;
            public List<DataRow> unitsDeleted;
            public List<DataRow> storesAddedOrModified;
            public List<DataRow> storesDeleted;
            public ValidationErrorThrower Validator;

            /// <summary>
            /// Two paths share one shape. An update writes the item, then added, modified and
            /// deleted units, then changed and deleted store rows. An insert checks barcodes,
            /// writes the item, then its units and store rows. Both finish by syncing the opening
            /// entry, reinitializing the form and setting errType to 1 for an update or 0 for an
            /// insert.
            /// </summary>
            internal void SaveItem()
            {
                FrmItemsAdd form = Validator.Owner;

                // The duplicate-item check runs only for an insert, and it aborts with type 2
                // before anything is written.
                if (!Validator.isUpdate && form.xItem.IsDuplicateForInsert())
                    Validator.Abort(MessageTexts.DuplicateItemMessage(), 2);

                if (Validator.isUpdate)
                {
                    form.xItem.Update();

                    foreach (DataRow unitRow in unitsAddedOrModified)
                    {
                        string barcode = ToStringOrEmpty(unitRow[UiStrings.BarcodeField()]);
                        // A new unit takes the item id, passes a barcode duplicate check and is
                        // inserted. Its temporary id is then replaced with the database id
                        // everywhere it appears. For example, a temporary 7 that becomes 42 is
                        // rewritten in composition parents, scale data and matching store rows.
                        if (unitRow.RowState == DataRowState.Added)
                        {
                            unitRow[UiStrings.ItemIdField()] = form.xItem.ItemID;
                            if (!string.IsNullOrWhiteSpace(barcode) && form.xItem.IsDuplicateForInsert(barcode))
                                Validator.Abort(UiStrings.DuplicateBarcodePrefix() + barcode + MessageTexts.DuplicateBarcodeSuffix(), 3);

                            int tempUnitId = ToIntOrDefault(unitRow[UiStrings.UnitIdField()], 0);
                            int newUnitId = form.xItem.AddUnit(unitRow);
                            unitRow[UiStrings.UnitIdField()] = newUnitId;
                            form.ReassignParentItemUnit(tempUnitId, newUnitId);
                            form.ReplaceScaleUnitId(tempUnitId, newUnitId);

                            // Store rows are renamed here, before the store loop below, so that
                            // the transactions and levels written later refer to the real unit id.
                            foreach (DataRow storeRow in form.xItem.Dt_Stores.Rows)
                            {
                                if (storeRow.RowState != DataRowState.Deleted
                                    && ToIntOrDefault(storeRow[UiStrings.UnitIdField()], 0) == tempUnitId)
                                {
                                    storeRow[UiStrings.UnitIdField()] = newUnitId;
                                }
                            }
                        }
                        else
                        {
                            // A modified unit's own id is passed to the duplicate check, so
                            // keeping its existing barcode does not count as a clash.
                            int itemUnitId = ToIntOrDefault(unitRow[UiStrings.UnitIdField()], 0);
                            if (!string.IsNullOrWhiteSpace(barcode) && form.xItem.IsBarcodeDuplicateForUpdate(barcode, itemUnitId))
                                Validator.Abort(UiStrings.DuplicateBarcodePrefix() + barcode + MessageTexts.DuplicateBarcodeSuffix(), 3);
                            form.xItem.UpdateUnit(unitRow);
                        }
                    }

                    foreach (DataRow deletedUnit in unitsDeleted)
                    {
                        // Deleted rows expose only their Original version, which is why the unit
                        // id is read with DataRowVersion.Original.
                        int itemUnitId = ToIntOrDefault(deletedUnit[UiStrings.UnitIdField(), DataRowVersion.Original], 0);
                        form.xItem.DeleteUnit(itemUnitId);
                    }

                    // Tracks the earliest replacement date across all changed store rows. If two
                    // stores yield the 5th and the 2nd of a month, the 2nd is passed to the
                    // opening-entry sync.
                    DateTime? earliestReplacementDate = null;
                    foreach (DataRow storeRow in storesAddedOrModified)
                    {
                        bool isAdded = storeRow.RowState == DataRowState.Added;
                        // A store row needs a new transaction when it is new or when
                        // IsPriceChanged reports a price change. Other modified rows only have
                        // their level upserted.
                        bool needsTransaction = isAdded || IsPriceChanged(storeRow);
                        DateTime? replacementDate = null;

                        if (!isAdded && needsTransaction)
                        {
                            // When the row has no unit id, it is resolved from the unit reference
                            // through the form.
                            int itemUnitId = ToIntOrDefault(storeRow[UiStrings.UnitIdField()], 0);
                            if (itemUnitId == 0)
                                itemUnitId = form.GetItemUnitIdByUnitId(ToIntOrDefault(storeRow[UiStrings.UnitRefField()], 0));

                            int storeId = ToIntOrDefault(storeRow[UiStrings.StoreIdField()], 0);
                            // The replacement date is resolved before the old transaction is
                            // deleted, and that date is then attached to the transaction added in
                            // its place.
                            replacementDate = form.xItem.ResolveOpeningReplacementDate(itemUnitId, storeId, null);
                            if (replacementDate.HasValue
                                && (!earliestReplacementDate.HasValue || replacementDate.Value < earliestReplacementDate.Value))
                            {
                                earliestReplacementDate = replacementDate;
                            }
                            form.xItem.DeleteTransactionByType(itemUnitId, storeId);
                        }

                        // For an added row, replacementDate stays null.
                        if (needsTransaction)
                            form.xItem.AddTransaction(storeRow, null, replacementDate);

                        // The store level is upserted for every row in the list, whether or not a
                        // transaction was written.
                        form.xItem.UpsertStoreLevel(storeRow);
                    }

                    foreach (DataRow deletedStore in storesDeleted)
                    {
                        // Deleted store rows are read through DataRowVersion.Original. Their
                        // transaction is removed before their level.
                        int itemUnitId = ToIntOrDefault(deletedStore[UiStrings.UnitIdField(), DataRowVersion.Original], 0);
                        int storeId = ToIntOrDefault(deletedStore[UiStrings.StoreIdField(), DataRowVersion.Original], 0);
                        form.xItem.DeleteTransaction(itemUnitId, storeId);
                        form.xItem.DeleteLevel(itemUnitId, storeId);
                    }

                    // The opening entry is synced inside the database's current ambient
                    // transaction, using the earliest replacement date, or null if none was found.
                    ItemOpeningStockPostingService.SyncOpeningEntryForItem(
                        form.xItem.xClsDb.CurrentAmbientTransaction,
                        form.xItem.ItemID,
                        form.xItem.ItemName,
                        earliestReplacementDate);
                    // The form is reinitialized before the profile is saved. errType 1 marks a
                    // successful update.
                    form.InitializeForm();
                    form.SavePharmaProfile();
                    form.errType = 1;
                    return;
                }

                // Every unit barcode is checked before Insert, so a duplicate aborts before the
                // item row is written.
                foreach (DataRow unitRow in form.xItem.Dt_Units.Rows)
                {
                    string barcode = ToStringOrEmpty(unitRow[UiStrings.BarcodeField()]);
                    if (!string.IsNullOrWhiteSpace(barcode) && form.xItem.IsDuplicateForInsert(barcode))
                        Validator.Abort(UiStrings.DuplicateBarcodePrefix() + barcode + MessageTexts.DuplicateBarcodeSuffix(), 3);
                }

                // Insert must run first, because ItemID is read from it for every unit below.
                form.xItem.Insert();

                // Each unit is inserted with the new item id, and its temporary id is swapped for
                // the returned id in composition parents and scale data.
                foreach (DataRow unitRow in form.xItem.Dt_Units.Rows)
                {
                    int tempUnitId = ToIntOrDefault(unitRow[UiStrings.UnitIdField()], 0);
                    unitRow[UiStrings.ItemIdField()] = form.xItem.ItemID;
                    int newUnitId = form.xItem.AddUnit(unitRow);
                    unitRow[UiStrings.UnitIdField()] = newUnitId;
                    form.ReassignParentItemUnit(tempUnitId, newUnitId);
                    form.ReplaceScaleUnitId(tempUnitId, newUnitId);
                }

                foreach (DataRow storeRow in form.xItem.Dt_Stores.Rows)
                {
                    if (storeRow.RowState != DataRowState.Deleted)
                    {
                        // Store rows get their unit id through the form's resolver, and a result
                        // of 0 or below aborts the save.
                        int itemUnitId = form.ResolveUnitIdForRow(storeRow);
                        if (itemUnitId <= 0)
                            Validator.Abort(MessageTexts.UnitNotResolvedMessage(), 3);
                        storeRow[UiStrings.UnitIdField()] = itemUnitId;
                    }
                }

                // Transactions and levels are written only after every store row's unit id has
                // been resolved.
                foreach (DataRow storeRow in form.xItem.Dt_Stores.Rows)
                {
                    form.xItem.AddTransaction(storeRow);
                    form.xItem.UpsertStoreLevel(storeRow);
                }

                // No replacement date applies to a new item, so null is passed.
                ItemOpeningStockPostingService.SyncOpeningEntryForItem(
                    form.xItem.xClsDb.CurrentAmbientTransaction,
                    form.xItem.ItemID,
                    form.xItem.ItemName,
                    null);
                form.InitializeForm();
                form.SavePharmaProfile();
                // errType 0 marks a successful insert.
                form.errType = 0;
            }
        }

        /// <summary>
        /// Matches live lines of one composition type under any parent, as long as the child is
        /// positive and the quantity is above zero.
        /// </summary>
        private sealed class CompositionQuantityMatcher
        {
            public FrmItemsAdd Owner;
            public int compositionType;

            internal bool MatchesCompositionQuantity(DataRow row)
            {
                return Owner.IsLiveRow(row)
                    && ToIntOrDefault(row[UiStrings.CompositionTypeField()], 0) == compositionType
                    && ToIntOrDefault(row[UiStrings.ChildItemUnitIdField()], 0) > 0
                    && Owner.ParseDecimalOrDefault(row[UiStrings.QuantityAltField()], decimal.Zero) > decimal.Zero;
            }
        }

        /// <summary>
        /// Matches only a line whose child equals its parent. With parent 10, a line with child 10
        /// and quantity 1 matches, while child 11 does not.
        /// </summary>
        private sealed class CompositionLineContext
        {
            public FrmItemsAdd Owner;
            public int compositionType;
            public int parentItemUnitId;

            internal bool MatchesParentUnitQuantity(DataRow row)
            {
                return Owner.IsLiveRow(row)
                    && ToIntOrDefault(row[UiStrings.CompositionTypeField()], 0) == compositionType
                    && ToIntOrDefault(row[UiStrings.ParentItemUnitIdField()], 0) == parentItemUnitId
                    && ToIntOrDefault(row[UiStrings.ChildItemUnitIdField()], 0) == parentItemUnitId
                    && Owner.ParseDecimalOrDefault(row[UiStrings.QuantityAltField()], decimal.Zero) > decimal.Zero;
            }
        }

        /// <summary>
        /// Applies the same five conditions as CompositionContext, with the fields in a different
        /// order.
        /// </summary>
        private sealed class CompositionParentQuantityMatcher
        {
            public FrmItemsAdd Owner;
            public int compositionType;
            public int parentItemUnitId;

            internal bool MatchesCompositionParentQuantity(DataRow row)
            {
                return Owner.IsLiveRow(row)
                    && ToIntOrDefault(row[UiStrings.CompositionTypeField()], 0) == compositionType
                    && ToIntOrDefault(row[UiStrings.ParentItemUnitIdField()], 0) == parentItemUnitId
                    && ToIntOrDefault(row[UiStrings.ChildItemUnitIdField()], 0) > 0
                    && Owner.ParseDecimalOrDefault(row[UiStrings.QuantityAltField()], decimal.Zero) > decimal.Zero;
            }
        }

        /// <summary>
        /// Filters live lines by composition type only. ParentSelectionContext reuses this type and
        /// Owner.
        /// </summary>
        private sealed class CompositionPanelContext
        {
            public FrmItemsAdd Owner;
            public int compositionType;

            internal bool MatchesCompositionTypeOnly(DataRow row)
            {
                return Owner.IsLiveRow(row)
                    && ToIntOrDefault(row[UiStrings.CompositionTypeField()], 0) == compositionType;
            }
        }

        /// <summary>
        /// Narrows CompositionFilter's type match to selectedParentId, so CompositionFilter and its
        /// Owner must be set first.
        /// </summary>
        private sealed class ParentSelectionContext
        {
            public int selectedParentId;
            public CompositionPanelContext CompositionFilter;

            internal bool MatchesSelectedParent(DataRow row)
            {
                return CompositionFilter.Owner.IsLiveRow(row)
                    && ToIntOrDefault(row[UiStrings.CompositionTypeField()], 0) == CompositionFilter.compositionType
                    && ToIntOrDefault(row[UiStrings.ParentItemUnitIdField()], 0) == selectedParentId;
            }
        }

        /// <summary>
        /// Matches a live row by unit id, checking IsLiveRow before the field is read.
        /// </summary>
        private sealed class ItemUnitActiveMatcher
        {
            public FrmItemsAdd Owner;
            public int itemUnitId;

            internal bool MatchesActiveItemUnitId(DataRow row)
            {
                return Owner.IsLiveRow(row)
                    && ToIntOrDefault(row[UiStrings.UnitIdField()], 0) == itemUnitId;
            }
        }

        /// <summary>
        /// Matches rows on scale profile id with 0 as the fallback, and has no row-state check.
        /// </summary>
        private sealed class ScaleProfileFilter
        {
            public int scaleProfileId;

            internal bool MatchesScaleProfile(DataRow row)
            {
                return ToIntOrDefault(row[UiStrings.ScaleProfileIdField()], 0) == scaleProfileId;
            }
        }

        private sealed partial class AddClickHandlers
        {
            /// <summary>
            /// isBundle maps to composition type 1 when true and 2 when false, and every handler
            /// below passes that type on.
            /// </summary>
            public FrmItemsAdd Owner;
            public bool isBundle;
            public CheckEdit chkClear;

            /// <summary>
            /// Does nothing while _advancedUiBinding is set. When it runs, it updates the
            /// composition state and refreshes the panel.
            /// </summary>
            internal void OnBundleChanged(object sender, EventArgs e)
            {
                if (Owner._advancedUiBinding)
                    return;

                int compositionType = isBundle ? 1 : 2;
                Owner.UpdateCompositionState(compositionType);
                Owner.RefreshCompositionPanel(compositionType, false, true);
            }

            /// <summary>
            /// Updates the composition state only. It has no binding guard and does not refresh the
            /// panel.
            /// </summary>
            internal void OnBundleChangedAlt(object sender, EventArgs e)
            {
                Owner.UpdateCompositionState(isBundle ? 1 : 2);
            }

            internal void OnBundleChangedSecond(object sender, EventArgs e)
            {
                Owner.UpdateCompositionState(isBundle ? 1 : 2);
            }

            internal void OnBundleChangedThird(object sender, EventArgs e)
            {
                Owner.UpdateCompositionState(isBundle ? 1 : 2);
            }
        }
    }
}
