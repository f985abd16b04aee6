/*
 * Turns what the user types or scans in the item box into invoice lines, and supplies the item
 * picker with rows, price tiers and a screen position. A scan goes from ProcessBarcodeInput to
 * SearchAndAddByBarcode. That method tries a store item row first, then a scale label through
 * TryAddScaleLabelItem, then the quick-add dialog if the user has permission and agrees; every
 * successful path ends in AddItemLine. Picker rows are cached for up to two seconds, and unless
 * all units are shown, DeduplicatePickerRows collapses them to one row per group. Line prices come
 * from GetRowSalePrice, which uses a purchase-price chain for purchase-priced types and otherwise
 * the tier chain in GetPriceForTier. In this code, _pendingPickedItemContext and
 * _pendingScaleLabelContext are set just for the span of an AddItemLine call, and _init is raised
 * around programmatic changes to the tier lookup.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.Items;
using WpfPoint = System.Windows.Point;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : DevExpress.XtraEditors.XtraForm, IMelroliaGridLayoutOwner
    {
        #region Picker Query

        /// <summary>
        /// Returns picker rows for a store, tier and query, reusing the last result if the same
        /// request comes again within two seconds. On a miss it builds fresh rows, optionally
        /// deduplicates them, and stores the table, its key and the time in three fields that later
        /// calls read.
        /// </summary>
        private DataTable GetPickerSource(int storeId, int tier, string query)
        {
            // A null query and a whitespace-only query both become empty, so they share one cache
            // key and one picker request.
            query = (query ?? string.Empty).Trim();
            bool showAllUnits = PickerShowAllUnits;

            // The key joins store id, tier, the show-all-units flag value and the trimmed query
            // with kc(), all in invariant culture. A change in any one of these gives a new key
            // and forces a rebuild.
            string cacheKey = storeId.ToString(CultureInfo.InvariantCulture) + Localization2.UiStrings.kc() + tier.ToString(CultureInfo.InvariantCulture) + Localization2.UiStrings.kc() + (showAllUnits ? Localization2.UiStrings.bov() : Messages.MessageTexts.Pl()) + Localization2.UiStrings.kc() + query;
            // On a hit the very same DataTable instance is returned again, so callers share it. A
            // change one caller makes to the table is seen by the next caller that hits the cache
            // within the window.
            if (_lastPickerSourceCache != null &&
                string.Equals(_lastPickerSourceCacheKey, cacheKey, StringComparison.Ordinal) &&
                (DateTime.Now - _lastPickerSourceCacheAt).TotalSeconds <= 2d)
            {
                return _lastPickerSourceCache;
            }

            DataTable source = _invoicePickerSource.BuildPickerSource(storeId, tier, query, false, default(int?), 0, 0, false);
            // With show-all-units off, the unit rows are collapsed before caching, so the cached
            // table already matches the flag that is part of the key.
            if (!showAllUnits)
            {
                source = DeduplicatePickerRows(source, query);
            }

            // A null result is replaced by an empty table named Hnv(), so neither the cache nor
            // the caller ever receives null from this method.
            _lastPickerSourceCache = source ?? new DataTable(Localization2.UiStrings.Hnv());
            _lastPickerSourceCacheKey = cacheKey;
            _lastPickerSourceCacheAt = DateTime.Now;
            return _lastPickerSourceCache;
        }
        #endregion

        #region Internal Helpers

        /// <summary>
        /// Keeps one row per group of rows that share the hW and bot values, and keeps every
        /// composition row. The returned table keeps the rows in their source order. A row whose
        /// barcode or code exactly equals the query wins its group; otherwise the row with the
        /// lowest bundle priority wins.
        /// </summary>
        private static DataTable DeduplicatePickerRows(DataTable source, string query)
        {
            // A null table is returned as null and an empty one as is; GetPickerSource turns null
            // into an empty table.
            if (source == null || source.Rows.Count == 0)
            {
                return source;
            }

            // The bot column forms the group key and the unit id column is the last tie-break, so
            // without either one the table is returned untouched.
            if (!source.Columns.Contains(Localization2.UiStrings.bot()) || !source.Columns.Contains(Localization2.UiStrings.UnitIdField()))
            {
                return source;
            }

            string exact = (query ?? string.Empty).Trim();
            // These flags are computed once so that the grouping loop and the sort lambdas can
            // skip columns that the table does not have.
            bool hasComposition = source.Columns.Contains(Localization2.UiStrings.cet());
            bool hasMode = source.Columns.Contains(Localization2.UiStrings.fMQ());
            bool hasFactor = source.Columns.Contains(Localization2.UiStrings.BYo());
            bool hasDefault = source.Columns.Contains(Localization2.UiStrings.ByJ());
            bool hasBarcode = source.Columns.Contains(Localization2.UiStrings.MZ());
            bool hasCode = source.Columns.Contains(Localization2.UiStrings.My());
            bool hasUnitID = source.Columns.Contains(Localization2.UiStrings.hW());

            // The set holds row references, so the final pass can test each source row for
            // membership by identity.
            HashSet<DataRow> picked = new HashSet<DataRow>();
            Dictionary<string, List<DataRow>> groups = new Dictionary<string, List<DataRow>>(StringComparer.Ordinal);

            foreach (DataRow r in source.Rows)
            {
                // Reading a deleted row's values throws DeletedRowInaccessibleException. Such rows
                // are skipped here, never enter picked, and so are left out of the result.
                if (r.RowState == DataRowState.Deleted)
                {
                    continue;
                }

                // Composition rows bypass grouping and are always kept, so several bundle rows of
                // one item can all appear.
                bool isComp = RowContractSupport.IsCompositionRow(r);
                if (isComp)
                {
                    picked.Add(r);
                    continue;
                }

                string key;
                List<DataRow> rows;

                int xD = hasUnitID ? SafeConvert.ToInt(r[Localization2.UiStrings.hW()]) : 0;
                // Example: hW 5 and bot 42 give "5", kc() and "42" joined together. If the table
                // has no hW column, the first part is 0, and rows are then grouped by bot alone.
                key = xD.ToString(CultureInfo.InvariantCulture) + Localization2.UiStrings.kc() + SafeConvert.ToInt(r[Localization2.UiStrings.bot()]).ToString(CultureInfo.InvariantCulture);
                if (!groups.TryGetValue(key, out rows))
                {
                    groups[key] = rows = new List<DataRow>();
                }

                rows.Add(r);
            }

            foreach (List<DataRow> list in groups.Values)
            {
                DataRow chosen = null;

                // The exact-match step runs only for a non-empty query. It picks the first
                // matching row in source order.
                if (exact.Length > 0)
                {
                    chosen = list.FirstOrDefault((DataRow r) =>
                    {
                        // DBNull.ToString() yields an empty string, so a row with no barcode or
                        // code never matches a non-empty query.
                        bool matchBarcode = hasBarcode && string.Equals((r[Localization2.UiStrings.MZ()] ?? string.Empty).ToString().Trim(), exact, StringComparison.Ordinal);
                        bool matchCode = hasCode && string.Equals((r[Localization2.UiStrings.My()] ?? string.Empty).ToString().Trim(), exact, StringComparison.Ordinal);
                        return matchBarcode || matchCode;
                    });
                }

                if (chosen == null)
                {
                    // Example: rows with factor 1 and factor 12, with no mode or composition, have
                    // priorities 1 and 12, so the factor-1 row is picked. If priorities tie, a row
                    // flagged as default comes first, then the lower unit id.
                    chosen = list.OrderBy((DataRow r) => PickerList.BundlePriorityDecimal(r, hasComposition, hasMode, hasFactor))
                    .ThenByDescending((DataRow r) => hasDefault && SafeConvert.ToBool(r[Localization2.UiStrings.ByJ()]))
                    .ThenBy((DataRow r) => SafeConvert.ToInt(r[Localization2.UiStrings.UnitIdField()]))
                    .First();
                }

                picked.Add(chosen);
            }

            // Clone copies only the schema. The second pass walks the source rows, so the output
            // keeps their original order.
            DataTable outTbl = source.Clone();
            foreach (DataRow r in source.Rows)
            {
                if (picked.Contains(r))
                {
                    outTbl.ImportRow(r);
                }
            }

            return outTbl;
        }

        private int ResolveSaleModeWithoutDefault()
        {
            return ResolveSaleMode(false);
        }

        /// <summary>
        /// Reloads the price tier from settings and clears the user-override flag. An out-of-range
        /// value such as 0 or 7 becomes tier 1 before it is stored in _currentTier,
        /// _globalDefaultTier and the lookup.
        /// </summary>
        private void ApplyTierFromSettings()
        {
            _priceTierOverriddenByUser = false;
            int userTier = GetPriceTier();
            if (userTier < 1 || userTier > 4)
            {
                userTier = 1;
            }
            _currentTier = userTier;

            // _init is raised while the lookup value is set, so code that checks the flag during
            // EditValueChanged can tell the change is programmatic. The previous value is restored
            // in finally, so an outer caller that already set it is not cleared early.
            bool oldInit = _init;
            _init = true;
            try
            {
                _globalDefaultTier = userTier;
                if (LkpDefaultPriceType != null)
                    LkpDefaultPriceType.EditValue = userTier;
            }
            finally
            {
                _init = oldInit;
            }
        }

        /// <summary>
        /// Handles the text in the item box. Text that is not a barcode candidate goes to
        /// AddItemByCode. A barcode goes through SearchAndAddByBarcode, and the outcome decides
        /// what feedback the user gets.
        /// </summary>
        private void ProcessBarcodeInput()
        {
            try
            {
                // Blank input returns without any message, so pressing Enter on an empty box does
                // nothing.
                string s = (txtItem.Text ?? Localization2.UiStrings.EmptyValueText()).Trim();
                if (string.IsNullOrWhiteSpace(s))
                    return;

                if (!IsBarcodeCandidate(s))
                {
                    AddItemByCode(s);
                    return;
                }

                switch (SearchAndAddByBarcode(s))
                {
                    // Only the refused case shows an alert. The cancelled and no-permission cases
                    // were already handled inside the search, so they just refocus and select the
                    // text, letting the next scan replace it.
                    case BarcodeSearchResult.NotFoundAndRefused:
                        xClsMain.ShowValidationAlert(Messages.MessageTexts.PP());
                        txtItem.Focus();
                        txtItem.SelectAll();
                        break;
                    case BarcodeSearchResult.NotFoundAndCancelled:
                        txtItem.Focus();
                        txtItem.SelectAll();
                        break;
                    case BarcodeSearchResult.NotFoundNoPermission:
                        txtItem.Focus();
                        txtItem.SelectAll();
                        break;
                    case BarcodeSearchResult.AddedSuccessfully:
                        break;
                }
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                ShowWarningMessage(ex.Message);
            }
            catch (Exception ex2)
            {
                MelroliaErrorHandling.TryLogException(ex2, MelroliaErrorCategory.Business, Messages.MessageTexts.Pp(), Localization2.UiStrings.aDr(), null, Messages.MessageTexts.PQ(), null, null, null, MelroliaErrorSeverity.Error);
                ShowWarningMessage(Messages.MessageTexts.Pq());
            }
        }

        /// <summary>
        /// Tries to read the input as a scale label for the given store and, on success, adds a
        /// line using the label's quantity and prices.
        /// </summary>
        private BarcodeSearchResult TryAddScaleLabelItem(string normalizedInput, int mainID)
        {
            // Tier 0 or below is sent to the resolver as tier 1, so the label is always priced
            // against a real tier.
            ScaleLabelSaleMatchResult scaleContext = _scaleLabels.TryResolve(normalizedInput, mainID, _currentTier <= 0 ? 1 : _currentTier);
            // A null result and a failed result both return NotFoundAndRefused. A failure reason,
            // if present, is shown first.
            if (scaleContext == null || !scaleContext.Success)
            {
                if (scaleContext != null && !string.IsNullOrWhiteSpace(scaleContext.FailureReason))
                {
                    ShowWarningMessage(scaleContext.FailureReason);
                }

                // This exact value tells SearchAndAddByBarcode to go on to the quick-add path. Any
                // other return value stops the search there.
                return BarcodeSearchResult.NotFoundAndRefused;
            }

            try
            {
                // The label context is visible to AddItemLine only for this call.
                _pendingScaleLabelContext = scaleContext;
                AddItemLine(mainID, scaleContext.ItemUnitID, scaleContext.RawBarcode, scaleContext.EffectiveItemName, scaleContext.UnitName, scaleContext.Quantity, scaleContext.UnitPrice, scaleContext.Cost, scaleContext.SalePrice1, scaleContext.SalePrice2, scaleContext.SalePrice3, scaleContext.SalePrice4);
            }
            finally
            {
                // Both pending contexts are cleared in finally, so a throwing AddItemLine cannot
                // leave a stale context for the next line that is added.
                _pendingScaleLabelContext = null;
                _pendingPickedItemContext = null;
            }

            txtItem.Text = string.Empty;
            txtItem.Focus();
            return BarcodeSearchResult.AddedSuccessfully;
        }

        /// <summary>
        /// Resolves a scanned barcode in stages: item row in the default store, then scale label,
        /// then a permission check and confirmation that lead to the quick-add dialog. Unexpected
        /// errors are logged and return Error, which ProcessBarcodeInput's switch does not handle
        /// further.
        /// </summary>
        private BarcodeSearchResult SearchAndAddByBarcode(string b)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(b))
                {
                    return BarcodeSearchResult.NotFoundAndRefused;
                }
                int mainID = ResolveDefaultStoreId();
                // A row found here is added with quantity 1, and its price comes from
                // GetRowSalePrice. That call can throw a user-facing exception, which the first
                // catch shows.
                DataRow drItem = FindItemRow(b, mainID);
                if (drItem != null)
                {
                    int itemUnitID = SafeConvert.ToInt(drItem[Localization2.UiStrings.UnitIdField()]);
                    string code = drItem[Localization2.UiStrings.ItemCodeField()]?.ToString() ?? Localization2.UiStrings.EmptyValueText();
                    string barcode = drItem[Localization2.UiStrings.ItemNameField()]?.ToString() ?? Localization2.UiStrings.EmptyValueText();
                    decimal price = GetRowSalePrice(drItem);
                    decimal cost = SafeConvert.ToDecimal(drItem[Localization2.UiStrings.IF()]);
                    decimal salePrice1 = SafeConvert.ToDecimal(drItem[Localization2.UiStrings.aXz()]);
                    decimal salePrice2 = SafeConvert.ToDecimal(drItem[Localization2.UiStrings.axA()]);
                    decimal salePrice3 = SafeConvert.ToDecimal(drItem[Localization2.UiStrings.axa()]);
                    decimal salePrice4 = SafeConvert.ToDecimal(drItem[Localization2.UiStrings.axB()]);

                    // The picked-item context from the row is set just before AddItemLine and
                    // cleared right after it.
                    _pendingPickedItemContext = ToPickedItem(drItem);

                    AddItemLine(mainID, itemUnitID, b, code, barcode, 1m, price, cost, salePrice1, salePrice2, salePrice3, salePrice4);
                    _pendingPickedItemContext = null;
                    txtItem.Text = Localization2.UiStrings.EmptyValueText();
                    txtItem.Focus();
                    ClearAndFocusItemInput();
                    return BarcodeSearchResult.AddedSuccessfully;
                }

                // Scale labels are tried only after the plain item lookup finds no row.
                BarcodeSearchResult scaleResult = TryAddScaleLabelItem(b, mainID);
                if (scaleResult != BarcodeSearchResult.NotFoundAndRefused)
                {
                    return scaleResult;
                }

                // A user who may not add invoice lines is warned with the barcode and never
                // reaches the quick-add dialog.
                if (!CanAddInvoiceLines())
                {
                    ShowWarning(Localization2.UiStrings.XI(), b);
                    return BarcodeSearchResult.NotFoundNoPermission;
                }
                if (MelroliaDialogs.Confirm(this, Localization2.UiStrings.fmP(), Localization2.UiStrings.fmq() + b + Messages.MessageTexts.PR(), Messages.MessageTexts.Pr(), Localization2.UiStrings.aI(), true, false))
                {
                    // The dialog opens with the scanned barcode filled in; the line is added only
                    // if the dialog reports that an item was added.
                    FrmQuickAddItem.QuickItemResult result = FrmQuickAddItem.OpenQuickAdd(this, b, Localization2.UiStrings.EmptyValueText());
                    if (result.Added)
                    {
                        // Matches GetRowSalePrice: purchase-priced types price the line at purchase
                        // price, other modes at the first sale tier. The dialog's quantity is used
                        // only when positive, otherwise 1.
                        decimal invoicePrice = IsPurchasePricedType(GetCurrentTypeId()) ? result.PurPrice : result.SalePrice1;
                        decimal quantity = result.InvoiceQuantity > 0m ? result.InvoiceQuantity : 1m;
                        // LookupBarcodeById is called with result.UnitID. Its text goes in the
                        // argument position where the other callers pass the unit name.
                        AddItemLine(mainID, result.ItemUnitID, result.Barcode, result.ItemName, LookupBarcodeById(result.UnitID), quantity, invoicePrice, result.PurPrice, result.SalePrice1, result.SalePrice2, result.SalePrice3, result.SalePrice4);
                        txtItem.Text = Localization2.UiStrings.EmptyValueText();
                        txtItem.Focus();
                        ClearAndFocusItemInput();
                        return BarcodeSearchResult.AddedSuccessfully;
                    }
                    txtItem.Focus();
                    txtItem.SelectAll();
                    return BarcodeSearchResult.NotFoundAndCancelled;
                }
                txtItem.Focus();
                txtItem.SelectAll();
                return BarcodeSearchResult.NotFoundAndRefused;
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                ShowWarningMessage(ex.Message);
                return BarcodeSearchResult.Error;
            }
            catch (Exception ex2)
            {
                MelroliaErrorHandling.TryLogException(ex2, MelroliaErrorCategory.Business, Messages.MessageTexts.PS(), Localization2.UiStrings.aDr(), null, Messages.MessageTexts.Ps(), null, null, null, MelroliaErrorSeverity.Error);
                ShowWarningMessage(Messages.MessageTexts.PT());
                return BarcodeSearchResult.Error;
            }
        }

        /// <summary>
        /// Runs the Pt() query with one Int32 parameter and returns the ItemNameField value of the
        /// first row. It returns the empty value text if there are no rows or if anything throws.
        /// </summary>
        private string LookupBarcodeById(int itemUnitID)
        {
            try
            {
                DataTable dtItem = new DataTable();
                string qryGetItemInfo = Messages.MessageTexts.Pt();
                MySqlParameter[] pars = new MySqlParameter[]
                {
                    new MySqlParameter(Localization2.UiStrings.Lho(), MySqlDbType.Int32) { Value = itemUnitID }
                };
                database.GetData(qryGetItemInfo, pars, dtItem);
                if (dtItem.Rows.Count > 0)
                {
                    return dtItem.Rows[0][Localization2.UiStrings.ItemNameField()]?.ToString() ?? Localization2.UiStrings.EmptyValueText();
                }
            }
            catch (Exception)
            {
            }
            return Localization2.UiStrings.EmptyValueText();
        }

        /// <summary>
        /// Values 1 to 4 pass through unchanged; 0 becomes 1 through the second branch. Anything
        /// else, such as -2 or 9, becomes 1, so the result is always between 1 and 4.
        /// </summary>
        private int NormalizeTier(int v)
        {
            if (v >= 1 && v <= 4) return v;
            if (v >= 0 && v <= 3) return v + 1;
            return 1;
        }

        private string GetTierName(int tier)
        {
            int t = NormalizeTier(tier);
            switch (t)
            {
                case 1: return Localization2.UiStrings.FTK();
                case 2: return Localization2.UiStrings.FTk();
                case 3: return Messages.MessageTexts.PU();
                case 4: return Localization2.UiStrings.fic();
                default: return Localization2.UiStrings.FTK();
            }
        }

        /// <summary>
        /// Fills the default-price-type lookup with the four fixed tiers. It keeps the current
        /// value if that value is valid and wires the change handler.
        /// </summary>
        private void BindPriceTierLookup()
        {
            try
            {
                if (LkpDefaultPriceType == null) return;

                List<PriceTierItem> tiers = new List<PriceTierItem>
                {
                    new PriceTierItem { TierID = 1, TierName = Localization2.UiStrings.FTK() },
                    new PriceTierItem { TierID = 2, TierName = Localization2.UiStrings.FTk() },
                    new PriceTierItem { TierID = 3, TierName = Messages.MessageTexts.PU() },
                    new PriceTierItem { TierID = 4, TierName = Localization2.UiStrings.fic() }
                };

                LkpDefaultPriceType.Properties.DataSource = tiers;
                LkpDefaultPriceType.Properties.DisplayMember = Localization2.UiStrings.Ifx();
                LkpDefaultPriceType.Properties.ValueMember = Localization2.UiStrings.IfX();
                LkpDefaultPriceType.Properties.NullText = Localization2.UiStrings.EmptyValueText();
                LkpDefaultPriceType.Properties.ShowHeader = false;
                LkpDefaultPriceType.Properties.ShowFooter = false;

                LkpDefaultPriceType.Properties.Columns.Clear();
                LkpDefaultPriceType.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo(Localization2.UiStrings.Ifx(), Messages.MessageTexts.Pu()));
                // The value column is added but hidden, so the dropdown shows only tier names
                // while EditValue holds the tier id.
                LkpDefaultPriceType.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo(Localization2.UiStrings.IfX(), Localization2.UiStrings.bWi(), 0) { Visible = false });

                // The existing EditValue is normalized; the result is also written to
                // _globalDefaultTier, so the field and the lookup agree after binding.
                int current = NormalizeTier(SafeConvert.ToInt(LkpDefaultPriceType.EditValue));
                if (current < 1 || current > 4)
                    current = (_globalDefaultTier >= 1 && _globalDefaultTier <= 4) ? _globalDefaultTier : 1;

                _globalDefaultTier = current;

                // As in ApplyTierFromSettings, _init is raised while the value is set and restored
                // in finally.
                bool oldInit = _init;
                _init = true;
                try
                {
                    LkpDefaultPriceType.EditValue = current;
                }
                finally
                {
                    _init = oldInit;
                }

                // Removing the handler before adding it means calling this method again does not
                // subscribe OnDefaultPriceTierChanged twice.
                LkpDefaultPriceType.EditValueChanged -= OnDefaultPriceTierChanged;
                LkpDefaultPriceType.EditValueChanged += OnDefaultPriceTierChanged;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the tier chosen in the lookup, normalized into 1 to 4. A missing lookup control
        /// is read through the null-conditional operator instead of throwing.
        /// </summary>
        private int GetEffectiveTier()
        {
            int tier = NormalizeTier(SafeConvert.ToInt(LkpDefaultPriceType?.EditValue));
            if (tier >= 1 && tier <= 4)
            {
                return tier;
            }
            if (_globalDefaultTier >= 1 && _globalDefaultTier <= 4)
            {
                return _globalDefaultTier;
            }
            return 1;
        }

        /// <summary>
        /// Asks the user whether to apply a change from oldTier to newTier. The text shows both
        /// tier names taken from GetTierName.
        /// </summary>
        private DialogResult ConfirmTierChange(int oldTier, int newTier)
        {
            string msg = Messages.MessageTexts.Pv() + GetTierName(oldTier) + Localization2.UiStrings.aZr() + GetTierName(newTier) + Localization2.UiStrings.eP() + Environment.NewLine + Messages.MessageTexts.PW();

            switch (MelroliaDialogs.ConfirmYesNoCancel(this, Messages.MessageTexts.PV(), msg, Messages.MessageTexts.Pw(), Messages.MessageTexts.PX(), Messages.MessageTexts.Px()))
            {
                case MelroliaDialogResult.Yes:
                    return DialogResult.Yes;
                case MelroliaDialogResult.No:
                    return DialogResult.No;
                // Any result other than Yes or No, including closing the dialog, is treated as
                // Cancel.
                default:
                    return DialogResult.Cancel;
            }
        }

        /// <summary>
        /// Fallback chain: the requested tier's column, then tier 1, then each optional column in
        /// turn if present, moving on only while the value is still zero or negative. An unknown
        /// tier reads tier 1. Example: tier 3 is 0 and tier 1 is 12.50, giving 12.50. The final
        /// value goes through ConvertFromBaseCurrency even if it is still zero or negative.
        /// </summary>
        private decimal GetPriceForTier(DataRow r, int tier)
        {
            decimal val;
            switch (tier)
            {
                case 1:
                    val = SafeConvert.ToDecimal(r[Localization2.UiStrings.aXz()]);
                    break;
                case 2:
                    val = SafeConvert.ToDecimal(r[Localization2.UiStrings.axA()]);
                    break;
                case 3:
                    val = SafeConvert.ToDecimal(r[Localization2.UiStrings.axa()]);
                    break;
                case 4:
                    val = SafeConvert.ToDecimal(r[Localization2.UiStrings.axB()]);
                    break;
                default:
                    val = SafeConvert.ToDecimal(r[Localization2.UiStrings.aXz()]);
                    break;
            }

            if (val <= 0m)
            {
                val = SafeConvert.ToDecimal(r[Localization2.UiStrings.aXz()]);
            }
            // The three fallback columns are checked with Columns.Contains, so tables without them
            // do not throw. The four tier columns are read without such a check, so every table
            // passed here must contain them.
            if (val <= 0m && r.Table.Columns.Contains(Localization2.UiStrings.aEX()))
            {
                val = SafeConvert.ToDecimal(r[Localization2.UiStrings.aEX()]);
            }
            if (val <= 0m && r.Table.Columns.Contains(Localization2.UiStrings.kwW()))
            {
                val = SafeConvert.ToDecimal(r[Localization2.UiStrings.kwW()]);
            }
            if (val <= 0m && r.Table.Columns.Contains(Localization2.UiStrings.aEy()))
            {
                val = SafeConvert.ToDecimal(r[Localization2.UiStrings.aEy()]);
            }

            return ConvertFromBaseCurrency(val);
        }

        /// <summary>
        /// For purchase-priced types the purchase price comes from the first of two optional columns that
        /// is present and not DBNull, otherwise from the cost column. A stored zero is used as is
        /// here, unlike the tier path, which skips non-positive values. Other modes use the saved
        /// tier when it is 1 to 4, otherwise the effective tier.
        /// </summary>
        private decimal GetRowSalePrice(DataRow r)
        {
            try
            {
                if (IsPurchasePricedType(GetCurrentTypeId()))
                {
                    decimal purchasePriceFromRow = ((r.Table.Columns.Contains(Localization2.UiStrings.kwW()) && r[Localization2.UiStrings.kwW()] != DBNull.Value)
                        ? SafeConvert.ToDecimal(r[Localization2.UiStrings.kwW()])
                        : ((r.Table.Columns.Contains(Localization2.UiStrings.aEy()) && r[Localization2.UiStrings.aEy()] != DBNull.Value)
                            ? SafeConvert.ToDecimal(r[Localization2.UiStrings.aEy()])
                            : SafeConvert.ToDecimal(r[Localization2.UiStrings.IF()])));
                    return ConvertFromBaseCurrency(purchasePriceFromRow);
                }

                // A saved tier outside 1 to 4, for example 0, is replaced by the tier from the
                // lookup through GetEffectiveTier.
                int t = GetPriceTier();
                if (t < 1 || t > 4)
                    t = GetEffectiveTier();

                return GetPriceForTier(r, t);
            }
            catch (Exception ex) when (!MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                // The item code, when present and not DBNull, names the item in the message;
                // otherwise the Pt() text stands in.
                string name = r != null && r.Table.Columns.Contains(Localization2.UiStrings.ItemCodeField()) && r[Localization2.UiStrings.ItemCodeField()] != DBNull.Value
                    ? Convert.ToString(r[Localization2.UiStrings.ItemCodeField()])
                    : null;
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, Messages.MessageTexts.PY(), Localization2.UiStrings.aDr(), null, Messages.MessageTexts.Py(), null, null, null, MelroliaErrorSeverity.Error);
                // The new exception keeps the original as its inner exception and is marked
                // user-facing. Callers such as SearchAndAddByBarcode then show its message instead
                // of logging it again.
                throw MelroliaErrorHandling.MarkUserFacing(
                    new InvalidOperationException(Messages.MessageTexts.PZ() + (string.IsNullOrWhiteSpace(name) ? Localization2.UiStrings.Pt() : name.Trim()) + Messages.MessageTexts.Pz() + Environment.NewLine + Messages.MessageTexts.pA() + Environment.NewLine + Messages.MessageTexts.pa(),
                    ex));
            }
        }

        /// <summary>
        /// Opens the item picker below the item box, using the current text as the initial search.
        /// The picker is given callbacks for counting, paging, tier and cost visibility, so it
        /// pulls data from this form on demand.
        /// </summary>
        private void OpenItemPicker(bool multiSelect)
        {
            try
            {
                int storeId = ResolveDefaultStoreId();
                string currentInput = (txtItem.Text ?? Localization2.UiStrings.EmptyValueText()).Trim();
                List<FrmItemPicker.PickedItem> results = FrmItemPicker.PickItems(
                    (Form)this,
                    new Func<string, int, int>(CountPickerItemsB),
                    new Func<string, int, int, int, DataTable>(LoadLookupTableWideB),
                    new Func<int>(GetCurrentTypeId),
                    storeId,
                    new Point?(GetPickerScreenLocation()),
                    currentInput,
                    50,
                    new Func<bool>(IsShowAllUnitsEnabledB),
                    new Action<bool>(SetShowAllUnits),
                    new Func<bool>(CanViewCostAmountsB),
                    new Func<string, int, int, DataTable>(LoadLookupTableNarrowB),
                    new Func<int>(ComputeTier),
                    new Func<string>(GetTierLabel));
                // multiSelect is not passed to the picker; it only decides how the returned items
                // are added.
                AddPickedItems(results, multiSelect);
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                ShowWarningMessage(ex.Message);
            }
            catch (Exception ex2)
            {
                MelroliaErrorHandling.TryLogException(ex2, MelroliaErrorCategory.Business, Messages.MessageTexts.pB(), Localization2.UiStrings.aDr(), null, Messages.MessageTexts.pb(), null, null, null, MelroliaErrorSeverity.Error);
                ShowWarningMessage(Messages.MessageTexts.pC());
            }
        }

        /// <summary>
        /// Returns the screen point where the picker should open. It tries the WPF barcode box,
        /// then the WinForms text box, then a point derived from the form's own bounds.
        /// </summary>
        private Point GetPickerScreenLocation()
        {
            if (_headerWpfSurface?.TxtItemBarcode != null && _headerWpfSurface.TxtItemBarcode.IsLoaded)
            {
                try
                {
                    // Both bottom corners are converted to screen coordinates. Which one lies
                    // further right on screen can depend on layout direction.
                    WpfPoint topLeft = _headerWpfSurface.TxtItemBarcode.PointToScreen(new WpfPoint(0, _headerWpfSurface.TxtItemBarcode.ActualHeight));
                    WpfPoint topRight = _headerWpfSurface.TxtItemBarcode.PointToScreen(new WpfPoint(_headerWpfSurface.TxtItemBarcode.ActualWidth, _headerWpfSurface.TxtItemBarcode.ActualHeight));
                    // Taking the maximum picks the right-most and lowest of the two converted
                    // points, whichever corner produced it.
                    int x = (int)Math.Max(topLeft.X, topRight.X);
                    int y = (int)Math.Max(topLeft.Y, topRight.Y);
                    return new Point(x, y);
                }
                catch
                {
                }
            }

            // Used when the WPF box is missing, not loaded or fails to convert. The point is the
            // bottom-right corner of txtItem.
            if (txtItem != null && txtItem.IsHandleCreated)
            {
                try
                {
                    Point p = txtItem.PointToScreen(new Point(0, txtItem.Height));
                    return new Point(p.X + txtItem.Width, p.Y);
                }
                catch
                {
                }
            }

            // Last fallback: 50 pixels in from the form's right edge and 140 below its top.
            return new Point(base.Right - 50, base.Top + 140);
        }

        /// <summary>
        /// Loads the first page of picker rows. On failure it logs, warns and returns an empty
        /// table, so callers bind no rows instead of crashing.
        /// </summary>
        private DataTable LoadPickerSource(string query, int storeId, int pageSize)
        {
            try
            {
                // The page size is clamped to at least 1, so a page size of 0 loads one row.
                return LoadPickerPage(query, storeId, 1, Math.Max(1, pageSize));
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, Messages.MessageTexts.pc(), Localization2.UiStrings.aDr(), null, Messages.MessageTexts.pD(), null, null, null, MelroliaErrorSeverity.Error);
                ShowWarningMessage(Messages.MessageTexts.pd());
                return new DataTable();
            }
        }

        private string GetDialogCaption()
        {
            return Messages.MessageTexts.pE();
        }

        /// <summary>
        /// Builds the four picker query parameters in order: trimmed query (null becomes the empty
        /// value text), store, page and page size.
        /// </summary>
        private MySqlParameter[] BuildPickerParameters(string query, int storeID, int page, int pageSize)
        {
            return new MySqlParameter[]
            {
                new MySqlParameter(Localization2.UiStrings.fVg(), (query ?? Localization2.UiStrings.EmptyValueText()).Trim()),
                new MySqlParameter(Localization2.UiStrings.bRL(), storeID),
                new MySqlParameter(Localization2.UiStrings.fVH(), page),
                new MySqlParameter(Localization2.UiStrings.fVh(), pageSize)
            };
        }

        /// <summary>
        /// Ensures the cost column exists on a non-empty table, applies the page cost through
        /// xItem, then fills remaining gaps row by row.
        /// </summary>
        private void ApplyCostsToTable(DataTable dt, int storeId, int costPolicy)
        {
            if (dt.Rows.Count > 0)
            {
                if (!dt.Columns.Contains(Localization2.UiStrings.IF()))
                {
                    dt.Columns.Add(Localization2.UiStrings.IF(), typeof(decimal));
                }
                xItem.ApplyCostForPage(dt);
            }
            // FillMissingCosts runs even when the table is empty; it then finds no rows and reads
            // no columns.
            FillMissingCosts(dt);
        }

        /// <summary>
        /// Fills zero or missing costs in two fallback steps. Example: cost is DBNull, aXZ holds 0
        /// and the costing engine returns 7.25, so the cost becomes 7.25. If the engine also
        /// returns 0, the cost keeps the value copied from aXZ.
        /// </summary>
        private void FillMissingCosts(DataTable t)
        {
            foreach (DataRow r in t.Rows)
            {
                decimal cost = (r[Localization2.UiStrings.IF()] == DBNull.Value) ? 0m : Convert.ToDecimal(r[Localization2.UiStrings.IF()]);
                if (cost <= 0m && t.Columns.Contains(Localization2.UiStrings.aXZ()))
                {
                    // The aXZ value is copied even when it is DBNull or zero. The cost is then
                    // read again to decide whether the engine is needed.
                    r[Localization2.UiStrings.IF()] = r[Localization2.UiStrings.aXZ()];
                    cost = (r[Localization2.UiStrings.IF()] == DBNull.Value) ? 0m : Convert.ToDecimal(r[Localization2.UiStrings.IF()]);
                }

                if (cost <= 0m && t.Columns.Contains(Localization2.UiStrings.UnitIdField()) && r[Localization2.UiStrings.UnitIdField()] != DBNull.Value)
                {
                    // The engine is asked only when the row has a unit id. Its result is written
                    // only if it is positive, so a failed lookup leaves the row unchanged.
                    decimal engineCost = GetItemUnitCost(SafeConvert.ToInt(r[Localization2.UiStrings.UnitIdField()]));
                    if (engineCost > 0m)
                    {
                        r[Localization2.UiStrings.IF()] = engineCost;
                    }
                }
            }
        }

        /// <summary>
        /// Returns 0 for a unit id of 0 or less, when the costing engine is disabled, or when the
        /// engine throws. Callers treat 0 as meaning there is no cost.
        /// </summary>
        private decimal GetItemUnitCost(int itemUnitId)
        {
            try
            {
                if (itemUnitId <= 0 || !ItemCostingEngine.IsEnabled())
                {
                    return 0m;
                }

                // Cost is read for the default store, not for any store carried by the table rows.
                return ItemCostingEngine.GetCurrentUnitCost(itemUnitId, ResolveDefaultStoreId());
            }
            catch (Exception)
            {
                return 0m;
            }
        }

        /// <summary>
        /// A null or empty list is ignored. In multi-select mode all items go through
        /// PreloadAndAddItems; otherwise only the first item is used.
        /// </summary>
        private void AddPickedItems(List<FrmItemPicker.PickedItem> items, bool multiSelect)
        {
            if (items == null || items.Count == 0)
                return;

            if (multiSelect)
            {
                PreloadAndAddItems(items);
                return;
            }

            AddPickedItem(items[0], multiSelect);
        }

        /// <summary>
        /// Adds one quantity-1 line per picked item and then clears the item box and moves focus to
        /// quantity once, after the last item.
        /// </summary>
        private void PreloadAndAddItems(List<FrmItemPicker.PickedItem> items)
        {
            try
            {
                // Behaviors are preloaded for all valid unit ids in one call before the lines are
                // added. Any preload failure is swallowed, so the lines are still added.
                _invoiceBehaviorResolver?.PreloadBehaviors(items
                    .Where(item => item != null && item.ItemUnitID > 0)
                    .Select(item => item.ItemUnitID));
            }
            catch (Exception)
            {
            }

            // Each line uses the item's own StoreID. This loop has no try/catch, so an exception
            // reaches OpenItemPicker's handlers, and items added before it stay on the invoice.
            foreach (FrmItemPicker.PickedItem item in items)
            {
                decimal invoicePrice = ResolveItemPrice(item);
                _pendingPickedItemContext = item;
                AddItemLine(item.StoreID, item.ItemUnitID, item.Barcode ?? Localization2.UiStrings.EmptyValueText(), item.ItemName ?? Localization2.UiStrings.EmptyValueText(), item.UnitName ?? Localization2.UiStrings.EmptyValueText(), 1m, invoicePrice, item.Cost, SafeConvert.ToDecimal(item.SalePrice1), SafeConvert.ToDecimal(item.SalePrice2), SafeConvert.ToDecimal(item.SalePrice3), SafeConvert.ToDecimal(item.SalePrice4));
                _pendingPickedItemContext = null;
            }
            ClearItemText();
            FocusQuantityAfterItem();
        }

        /// <summary>
        /// Puts the picked item's name in the item box and resolves its price. A line is added
        /// through AddLine only when multiSelect is true.
        /// </summary>
        private void AddPickedItem(FrmItemPicker.PickedItem pickedItem, bool multiSelect)
        {
            try
            {
                txtItem.Text = pickedItem.ItemName ?? Localization2.UiStrings.EmptyValueText();
                // The price is resolved before the branch, so a pricing failure is shown as a
                // warning in either mode.
                decimal invoicePrice = ResolveItemPrice(pickedItem);
                if (multiSelect)
                {
                    AddLine(pickedItem.ItemUnitID, pickedItem.Barcode ?? Localization2.UiStrings.EmptyValueText(), pickedItem.ItemName ?? Localization2.UiStrings.EmptyValueText(), pickedItem.UnitName ?? Localization2.UiStrings.EmptyValueText(), 1m, invoicePrice, pickedItem.Cost, SafeConvert.ToDecimal(pickedItem.SalePrice1), SafeConvert.ToDecimal(pickedItem.SalePrice2), SafeConvert.ToDecimal(pickedItem.SalePrice3), SafeConvert.ToDecimal(pickedItem.SalePrice4));
                    ClearItemText();
                    FocusQuantityAfterItem();
                }
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                ShowWarningMessage(ex.Message);
            }
            catch (Exception ex2)
            {
                MelroliaErrorHandling.TryLogException(ex2, MelroliaErrorCategory.Business, Messages.MessageTexts.pe(), Localization2.UiStrings.aDr(), null, Messages.MessageTexts.pF(), null, null, null, MelroliaErrorSeverity.Error);
                ShowWarningMessage(Messages.MessageTexts.pf());
            }
        }
        #endregion

        /// <summary>Picker rows that stand for a composition (a bundle or recipe of the item).</summary>
        private static class RowContractSupport
        {
            /// <summary>
            /// A table without the composition column has no composition rows. Any value above zero
            /// in that column marks a composition row.
            /// </summary>
            internal static bool IsCompositionRow(DataRow row)
            {
                return row.Table.Columns.Contains(Localization2.UiStrings.cet())
                    && SafeConvert.ToInt(row[Localization2.UiStrings.cet()]) > 0;
            }
        }

        /// <summary>
        /// Order of the rows one item offers in the picker: plain rows before mode rows before
        /// composition rows, and within them the smaller unit factor first.
        /// </summary>
        private static class PickerList
        {
            /// <summary>
            /// Builds a sort key from three bands. Example: a mode row with factor 6 scores 100006
            /// and a plain row with factor 12 scores 12, so the plain row sorts first.
            /// </summary>
            internal static decimal BundlePriorityDecimal(DataRow row, bool hasComposition, bool hasMode, bool hasFactor)
            {
                decimal priority = 0m;
                if (hasComposition && SafeConvert.ToInt(row[Localization2.UiStrings.cet()]) > 0) priority += 1000000m;
                if (hasMode && SafeConvert.ToInt(row[Localization2.UiStrings.fMQ()]) > 0) priority += 100000m;
                if (hasFactor) priority += SafeConvert.ToDecimal(row[Localization2.UiStrings.BYo()]);
                return priority;
            }
        }
    }
}
