/*
 * Handles the VAT and pharmacy-profile sections of the item form, along with validation of bundle
 * and recipe composition lines, unit-grid refreshing and the start of background loading. VAT
 * values move between the shared xItem and a checkbox plus spin editor: LoadVatFromItem fills the
 * editors and SaveVatToItem writes them back. Pharmacy data moves between
 * ItemPharmacyProfileService and the _pharma* editors: InitPharmaSection creates the expiry editor
 * and wires the enable checkbox, LoadPharmaProfile fills the editors and SavePharmaProfile builds
 * a profile from them. Composition checks read the line rows held in
 * _advancedConfigData.CompositionLines. Most helpers skip editors that are null, so they can run
 * before every control exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using AccountModels;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using DevExpress.XtraTab;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Items
{
    public partial class FrmItemsAdd : FrmTmp
    {
        /// <summary>
        /// Holds three DataTables for the advanced settings: account settings, compositions and
        /// composition lines. EnsureLinesColumn and ValidateComposition read the lines table
        /// through _advancedConfigData.
        /// </summary>
        private sealed class AdvancedConfigData
        {
            public DataTable AccountSettings { get; set; }
            public DataTable Compositions { get; set; }
            public DataTable CompositionLines { get; set; }
        }

        /// <summary>
        /// Pairs an update flag with two DataTables, one for units and one for stores.
        /// </summary>
        private sealed class GridWorkData
        {
            public bool IsUpdate { get; set; }
            public DataTable UnitsWork { get; set; }
            public DataTable StoresWork { get; set; }
        }
        /// <summary>
        /// One entry in an item lookup list. ToString returns DisplayText, so any control that
        /// renders entries through ToString shows that text.
        /// </summary>
        private class ItemLookupRow
        {
            public int ItemID { get; set; }
            public string DisplayText { get; set; }
            public string ItemName { get; set; }
            public string ItemNameOriginal { get; set; }
            public string ItemNameLatin { get; set; }
            public bool UseLatinNameAsDefault { get; set; }
            public string ItemCode { get; set; }
            public string CategoryName { get; set; }
            public string Barcodes { get; set; }
            public override string ToString() => DisplayText;
        }

        /// <summary>
        /// The null guard covers the event firing before both editors exist. Checking exempt
        /// disables the rate editor and zeroes it. Unchecking only re-enables it, so the earlier
        /// rate is not restored.
        /// </summary>
        private void OnVatExemptChanged(object sender, EventArgs e)
        {
            if (SpnVatRate == null || ChkVatExempt == null) return;
            bool exempt = ChkVatExempt.Checked;
            SpnVatRate.Enabled = !exempt;   // Disable the editor, not the item
            if (exempt) SpnVatRate.Value = 0m;
        }

        /// <summary>
        /// A null VatRatePercent loads as 0. The rate is clamped before assignment so the spin
        /// editor never receives a value outside its range; with a range of 0 to 100, a stored 120
        /// shows as 100.
        /// </summary>
        private void LoadVatFromItem()
        {
            if (xItem == null || ChkVatExempt == null || SpnVatRate == null) return;
            ChkVatExempt.Checked = xItem.VatExempt;
            SpnVatRate.Value     = ClampToVatRange(xItem.VatRatePercent ?? 0m);
            SpnVatRate.Enabled   = !xItem.VatExempt;
        }

        /// <summary>
        /// Clamps only when MaxValue is greater than MinValue. If they are equal, as when no range
        /// is set, the value passes through unchanged. Example: min 0, max 100, v = -5 returns 0; v
        /// = 7.5 returns 7.5.
        /// </summary>
        private decimal ClampToVatRange(decimal v)
        {
            if (SpnVatRate == null || SpnVatRate.Properties == null) return v;
            var min = SpnVatRate.Properties.MinValue;
            var max = SpnVatRate.Properties.MaxValue;
            if (max > min)
            {
                if (v < min) return min;
                if (v > max) return max;
            }
            return v;
        }

        /// <summary>
        /// Zero is clamped as well, so an editor whose minimum is above zero starts at that
        /// minimum. With a minimum of 5, the reset value is 5.
        /// </summary>
        private void ResetVatFields()
        {
            if (ChkVatExempt == null || SpnVatRate == null) return;
            ChkVatExempt.Checked = false;
            SpnVatRate.Value = ClampToVatRange(0m);
            SpnVatRate.Enabled = true;
        }

        /// <summary>
        /// A null item is a silent no-op, but missing VAT editors throw, so a save never quietly
        /// drops the VAT choice. Mapping: exempt gives null; not exempt with rate 0 gives null;
        /// rate 15 gives 15. LoadVatFromItem later reads null back as 0.
        /// </summary>
        private void SaveVatToItem()
        {
            if (xItem == null) return;
            if (ChkVatExempt == null || SpnVatRate == null)
                throw new InvalidOperationException("VAT UI was not initialized.");
            bool exempt = ChkVatExempt.Checked;
            decimal rate = SpnVatRate.Value;
            xItem.VatExempt = exempt;
            xItem.VatRatePercent = exempt ? (decimal?)null : (rate > 0m ? rate : (decimal?)null);
        }

        /// <summary>
        /// Returns early if the editor already exists, so repeated calls add only one control. It
        /// also returns early when the host layout control or group is missing. The spin editor
        /// takes whole numbers from 0 to 3650 days and starts at 30. It is added to
        /// layoutControl7's controls and then wrapped in a captioned item in layoutControlGroup9.
        /// </summary>
        private void CreatePharmaExpiryEditor()
        {
            if (_pharmaDefaultExpiryAlertDays != null) return;
            if (layoutControl7 == null || layoutControlGroup9 == null) return;

            _pharmaDefaultExpiryAlertDays = new SpinEdit
            {
                Name = "_pharmaDefaultExpiryAlertDays",
                RightToLeft = RightToLeft.Yes
            };
            _pharmaDefaultExpiryAlertDays.Properties.IsFloatValue = false;
            _pharmaDefaultExpiryAlertDays.Properties.MinValue = 0;
            _pharmaDefaultExpiryAlertDays.Properties.MaxValue = 3650;
            _pharmaDefaultExpiryAlertDays.Properties.Increment = 1;
            _pharmaDefaultExpiryAlertDays.Properties.EditMask = "n0";
            // An empty editor shows 30, which matches the fallback ReadExpiryAlertDays returns for
            // an empty value, so what is displayed agrees with what gets saved.
            _pharmaDefaultExpiryAlertDays.Properties.NullText = "30";
            _pharmaDefaultExpiryAlertDays.EditValue = 30;
            _pharmaDefaultExpiryAlertDays.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            _pharmaDefaultExpiryAlertDays.Properties.Appearance.Options.UseFont = true;
            _pharmaDefaultExpiryAlertDays.StyleController = layoutControl7;
            layoutControl7.Controls.Add(_pharmaDefaultExpiryAlertDays);

            _pharmaDefaultExpiryAlertDaysItem = layoutControlGroup9.AddItem("حد التنبيه للصلاحية (أيام)", _pharmaDefaultExpiryAlertDays);
            _pharmaDefaultExpiryAlertDaysItem.Name = "_pharmaDefaultExpiryAlertDaysItem";
            _pharmaDefaultExpiryAlertDaysItem.TextVisible = true;
            _pharmaDefaultExpiryAlertDaysItem.AppearanceItemCaption.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            _pharmaDefaultExpiryAlertDaysItem.AppearanceItemCaption.Options.UseFont = true;
        }

        /// <summary>
        /// Fills the cell and aligns the text to the far side and the bottom, with 4 pixels of
        /// right padding and a fixed grey-blue colour. Null text becomes empty, and a null label is
        /// ignored.
        /// </summary>
        private void StyleLabel(LabelControl lbl, string text)
        {
            if (lbl == null) return;
            lbl.Dock = DockStyle.Fill;
            lbl.Text = text ?? string.Empty;
            lbl.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            lbl.Appearance.ForeColor = Color.FromArgb(74, 86, 108);
            lbl.Appearance.Options.UseFont = true;
            lbl.Appearance.Options.UseForeColor = true;
            lbl.Appearance.Options.UseTextOptions = true;
            lbl.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            lbl.Appearance.TextOptions.VAlignment = VertAlignment.Bottom;
            lbl.AutoSizeMode = LabelAutoSizeMode.None;
            lbl.Padding = new Padding(0, 0, 4, 0);
        }

        /// <summary>
        /// A blank Name gets the shared fallback name, so several editors styled here can end up
        /// with the same Name. The placeholder is shown through NullValuePrompt while the editor is
        /// empty.
        /// </summary>
        private void StyleTextEdit(TextEdit ed, string placeholder, int tabIdx)
        {
            if (ed == null) return;
            ed.Dock = DockStyle.Fill;
            if (string.IsNullOrWhiteSpace(ed.Name))
                ed.Name = "_pharmaEdit_";
            ed.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            ed.Properties.Appearance.Options.UseFont = true;
            ed.Properties.NullValuePrompt = placeholder;
            ed.RightToLeft = RightToLeft.Yes;
            ed.TabIndex = tabIdx;
        }

        /// <summary>
        /// Same styling as StyleTextEdit, applied to multi-line memo editors.
        /// </summary>
        private void StyleMemoEdit(MemoEdit ed, string placeholder, int tabIdx)
        {
            if (ed == null) return;
            ed.Dock = DockStyle.Fill;
            if (string.IsNullOrWhiteSpace(ed.Name))
                ed.Name = "_pharmaEdit_";
            ed.Properties.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 9f);
            ed.Properties.Appearance.Options.UseFont = true;
            ed.Properties.NullValuePrompt = placeholder;
            ed.RightToLeft = RightToLeft.Yes;
            ed.TabIndex = tabIdx;
        }

        /// <summary>
        /// Does nothing when the enable checkbox is missing. Removing the handler before adding it
        /// keeps one subscription however often this runs. ClearPharmaFields ends by applying the
        /// enabled state, so the dependent fields start disabled.
        /// </summary>
        private void InitPharmaSection()
        {
            if (_pharmaEnabled == null) return;
            CreatePharmaExpiryEditor();
            _pharmaEnabled.CheckedChanged -= OnPharmaEnabledChanged;
            _pharmaEnabled.CheckedChanged += OnPharmaEnabledChanged;
            ClearPharmaFields();
        }

        private void OnPharmaEnabledChanged(object sender, EventArgs e)
        {
            ApplyPharmaEnabledState();
        }

        /// <summary>
        /// A missing enable checkbox counts as unchecked. The 15 dependent controls are enabled or
        /// disabled together and any that are null are skipped. Only Enabled changes; their values
        /// are kept.
        /// </summary>
        private void ApplyPharmaEnabledState()
        {
            bool enabled = _pharmaEnabled != null && _pharmaEnabled.Checked;
            Control[] arr = new Control[]
            {
                _pharmaPrescriptionRequired, _pharmaControlled, _pharmaColdStorage,
                _pharmaScientificName, _pharmaActiveIngredient, _pharmaConcentration, _pharmaAlternatives,
                _pharmaDosage, _pharmaManufacturer, _pharmaCompany, _pharmaForm, _pharmaCategory,
                _pharmaStorageConditions, _pharmaNotes, _pharmaDefaultExpiryAlertDays
            };
            foreach (Control c in arr)
            {
                if (c != null) c.Enabled = enabled;
            }
        }

        /// <summary>
        /// Setting Checked to false raises CheckedChanged only if it was true. The explicit
        /// ApplyPharmaEnabledState at the end covers the case where it was already false, so the
        /// dependent controls are always disabled afterwards. The expiry editor resets to 30 and
        /// all text fields are emptied.
        /// </summary>
        private void ClearPharmaFields()
        {
            if (_pharmaEnabled == null) return;
            _pharmaEnabled.Checked = false;
            if (_pharmaPrescriptionRequired != null) _pharmaPrescriptionRequired.Checked = false;
            if (_pharmaControlled != null) _pharmaControlled.Checked = false;
            if (_pharmaColdStorage != null) _pharmaColdStorage.Checked = false;
            if (_pharmaDefaultExpiryAlertDays != null)
                _pharmaDefaultExpiryAlertDays.EditValue = 30;
            WriteTextValue(_pharmaScientificName, string.Empty);
            WriteTextValue(_pharmaActiveIngredient, string.Empty);
            WriteTextValue(_pharmaConcentration, string.Empty);
            WriteTextValue(_pharmaAlternatives, string.Empty);
            WriteTextValue(_pharmaDosage, string.Empty);
            WriteTextValue(_pharmaManufacturer, string.Empty);
            WriteTextValue(_pharmaCompany, string.Empty);
            WriteTextValue(_pharmaForm, string.Empty);
            WriteTextValue(_pharmaCategory, string.Empty);
            WriteMemoValue(_pharmaStorageConditions, string.Empty);
            WriteMemoValue(_pharmaNotes, string.Empty);
            ApplyPharmaEnabledState();
        }

        /// <summary>
        /// Skipped for items not yet saved (ItemID of 0 or less). A missing profile clears the
        /// section. An alert-days value of 0 or less is shown as 30. On any exception the error is
        /// logged with the item id and an alert is shown, and fields already written stay filled.
        /// </summary>
        private void LoadPharmaProfile()
        {
            if (_pharmaEnabled == null || xItem == null || xItem.ItemID <= 0) return;
            try
            {
                ItemPharmacyProfile p = ItemPharmacyProfileService.Load(xItem.xClsDb, xItem.ItemID);
                if (p == null)
                {
                    ClearPharmaFields();
                    return;
                }
                // Setting this checkbox can fire the enabled-state handler mid-fill; the
                // ApplyPharmaEnabledState call at the end applies the final state once all values
                // are written.
                _pharmaEnabled.Checked = p.IsEnabled;
                if (_pharmaPrescriptionRequired != null) _pharmaPrescriptionRequired.Checked = p.PrescriptionRequired;
                if (_pharmaControlled != null) _pharmaControlled.Checked = p.ControlledDrug;
                if (_pharmaColdStorage != null) _pharmaColdStorage.Checked = p.ColdStorage;
                if (_pharmaDefaultExpiryAlertDays != null)
                    _pharmaDefaultExpiryAlertDays.EditValue = p.DefaultExpiryAlertDays > 0 ? p.DefaultExpiryAlertDays : 30;
                WriteTextValue(_pharmaScientificName, p.ScientificName);
                WriteTextValue(_pharmaActiveIngredient, p.ActiveIngredient);
                WriteTextValue(_pharmaConcentration, p.Concentration);
                WriteTextValue(_pharmaAlternatives, p.Alternatives);
                WriteTextValue(_pharmaDosage, p.Dosage);
                WriteTextValue(_pharmaManufacturer, p.Manufacturer);
                WriteTextValue(_pharmaCompany, p.PharmaCompany);
                WriteTextValue(_pharmaForm, p.PharmaForm);
                WriteTextValue(_pharmaCategory, p.PharmaCategory);
                WriteMemoValue(_pharmaStorageConditions, p.StorageConditions);
                WriteMemoValue(_pharmaNotes, p.Notes);
                ApplyPharmaEnabledState();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Inventory,
                    "FrmItemsAdd.PopulatePharmacyFields",
                    "FrmItemsAdd.cs",
                    null,
                    "Item_ID=" + xItem.ItemID);
                xClsMain.ShowErrorAlert("تعذّر تحميل بيانات الصيدلية.");
            }
        }

        /// <summary>
        /// Returns true when the profile table is ready. On failure it logs the exception, shows an
        /// alert and returns false, so the caller can stop before saving.
        /// </summary>
        private bool EnsurePharmaTable()
        {
            try
            {
                ItemPharmacyProfileService.EnsureTable(xItem.xClsDb);
                return true;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Inventory,
                    "FrmItemsAdd.SavePharmacy",
                    "FrmItemsAdd.cs");
                xClsMain.ShowErrorAlert("تعذّر تجهيز جدول ملف الصيدلية.");
                return false;
            }
        }

        /// <summary>
        /// Uses the same guard as loading, so nothing is saved for an unsaved item. The profile is
        /// saved even when IsEnabled is false, which keeps the other values. Text is trimmed. This
        /// method does not catch exceptions from the service, so they reach the caller.
        /// </summary>
        private void SavePharmaProfile()
        {
            if (_pharmaEnabled == null || xItem == null || xItem.ItemID <= 0) return;
            ItemPharmacyProfile p = new ItemPharmacyProfile
            {
                ItemID = xItem.ItemID,
                IsEnabled = _pharmaEnabled.Checked,
                PrescriptionRequired = _pharmaPrescriptionRequired != null && _pharmaPrescriptionRequired.Checked,
                ControlledDrug = _pharmaControlled != null && _pharmaControlled.Checked,
                ColdStorage = _pharmaColdStorage != null && _pharmaColdStorage.Checked,
                ScientificName = ReadTextValue(_pharmaScientificName),
                ActiveIngredient = ReadTextValue(_pharmaActiveIngredient),
                Concentration = ReadTextValue(_pharmaConcentration),
                Alternatives = ReadTextValue(_pharmaAlternatives),
                Dosage = ReadTextValue(_pharmaDosage),
                Manufacturer = ReadTextValue(_pharmaManufacturer),
                PharmaCompany = ReadTextValue(_pharmaCompany),
                PharmaForm = ReadTextValue(_pharmaForm),
                PharmaCategory = ReadTextValue(_pharmaCategory),
                StorageConditions = ReadMemoValue(_pharmaStorageConditions),
                Notes = ReadMemoValue(_pharmaNotes),
                DefaultExpiryAlertDays = ReadExpiryAlertDays()
            };
            ItemPharmacyProfileService.Save(xItem.xClsDb, p);
        }

        /// <summary>
        /// Falls back to 30 when the editor is missing or empty, when the value does not parse as
        /// an integer, or when it is 0 or negative. Example: "45" gives 45, "0" gives 30, "abc"
        /// gives 30. NumberStyles.Any with the invariant culture also accepts "1,000" as 1000.
        /// </summary>
        private int ReadExpiryAlertDays()
        {
            if (_pharmaDefaultExpiryAlertDays == null || _pharmaDefaultExpiryAlertDays.EditValue == null || _pharmaDefaultExpiryAlertDays.EditValue == DBNull.Value)
                return 30;
            int value;
            if (!int.TryParse(Convert.ToString(_pharmaDefaultExpiryAlertDays.EditValue), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                return 30;
            return value > 0 ? value : 30;
        }

        /// <summary>
        /// Null controls and null text both read as an empty string, and whitespace at either end
        /// is removed.
        /// </summary>
        private static string ReadTextValue(TextEdit t)
        {
            return t != null ? ((t.Text ?? string.Empty).Trim()) : string.Empty;
        }
        private static string ReadMemoValue(MemoEdit m)
        {
            return m != null ? ((m.Text ?? string.Empty).Trim()) : string.Empty;
        }
        /// <summary>
        /// Writes null as an empty string and ignores a null control.
        /// </summary>
        private static void WriteTextValue(TextEdit t, string text)
        {
            if (t != null) t.Text = text ?? string.Empty;
        }
        private static void WriteMemoValue(MemoEdit m, string text)
        {
            if (m != null) m.Text = text ?? string.Empty;
        }

        // Validation delegates
        private bool IsEditableRow(DataRow row) => IsLiveRow(row);
        /// <summary>
        /// Like IsEditableRow, each of these row predicates returns IsLiveRow's result unchanged,
        /// so all of them accept exactly the same rows.
        /// </summary>
        private bool IsActiveRow(DataRow row) => IsLiveRow(row);
        private bool IsVisibleRow(DataRow row) => IsLiveRow(row);
        /// <summary>
        /// Every scale-setting editor routes to the same capture, so any single edit re-reads all
        /// the scale settings from the UI.
        /// </summary>
        private void OnScaleProfileEdited(object sender, EventArgs e) => CaptureScaleSettingsFromUi();
        private void OnScalePluEdited(object sender, EventArgs e) => CaptureScaleSettingsFromUi();
        private void OnScaleLabelNameEdited(object sender, EventArgs e) => CaptureScaleSettingsFromUi();
        private void OnScaleActiveEdited(object sender, EventArgs e) => CaptureScaleSettingsFromUi();
        private void OnScaleAcceptLabelEdited(object sender, EventArgs e) => CaptureScaleSettingsFromUi();
        private void OnScaleAllowManualSaleEdited(object sender, EventArgs e) => CaptureScaleSettingsFromUi();
        private void OnScalePreventMergeEdited(object sender, EventArgs e) => CaptureScaleSettingsFromUi();
        private void OnScalePriceSourceEdited(object sender, EventArgs e) => CaptureScaleSettingsFromUi();
        private void OnScaleNotesEdited(object sender, EventArgs e) => CaptureScaleSettingsFromUi();
        /// <summary>
        /// Each account-setting change, and each clearing of an account or cost centre below, saves
        /// the account settings immediately rather than waiting for the form's save.
        /// </summary>
        private void OnCostCenterEditValueChanged(object sender, EventArgs e) => SaveAccountSettings();
        private void OnAccountNotesEditValueChanged(object sender, EventArgs e) => SaveAccountSettings();
        private void OnAccountActiveCheckedChanged(object sender, EventArgs e) => SaveAccountSettings();
        private void OnClearAccountDataCheckedChanged(object sender, EventArgs e) => SaveAccountSettings();
        private void SaveAfterRevenueAccountCleared() => SaveAccountSettings();
        private void SaveAfterExpenseAccountCleared() => SaveAccountSettings();
        private void SaveAfterCostCenterCleared() => SaveAccountSettings();
        /// <summary>
        /// Composition type 1 is the bundle and type 2 is the recipe, matching the tab pages
        /// ValidateComposition selects.
        /// </summary>
        private void ResetBundle() => ResetBundleOrRecipe(1, true);
        private void ResetRecipe() => ResetBundleOrRecipe(2, true);
        /// <summary>
        /// Adds the column only when it is absent, so repeated calls are harmless. The default is
        /// set only when one is given. The lines table must already exist.
        /// </summary>
        private void EnsureLinesColumn(string name, Type type, object defaultValue)
        {
            if (_advancedConfigData.CompositionLines.Columns.Contains(name))
            {
                return;
            }
            DataColumn column = _advancedConfigData.CompositionLines.Columns.Add(name, type);
            if (defaultValue != null)
            {
                column.DefaultValue = defaultValue;
            }
        }
        /// <summary>
        /// Checks one composition type and stops at the first failure. It shows an alert, switches
        /// to the bundle or recipe tab and returns false. Output quantity falls back to 1 when the
        /// editor is missing or unparsable. It is rejected only when the composition is dirty and
        /// the quantity is 0 or less.
        /// </summary>
        private bool ValidateComposition(int compositionType)
        {
            CompositionContext selectionContext = new CompositionContext
            {
                Owner = this,
                compositionType = compositionType,
                parentItemUnitId = compositionType == 1 ? GetLookupId(_lkpBundleParentUnit) : GetLookupId(_lkpRecipeParentUnit)
            };
            decimal outputQty = selectionContext.compositionType == 1
                ? ParseDecimalOrDefault(_spnBundleOutputQty?.EditValue, 1m)
                : ParseDecimalOrDefault(_spnRecipeOutputQty?.EditValue, 1m);
            if (IsCompositionDirty(selectionContext.compositionType) && outputQty <= 0m)
            {
                xClsMain.ShowValidationAlert(selectionContext.compositionType == 1 ? "كمية المجموعة يجب أن تكون أكبر من صفر" : "كمية المادة الصافية يجب أن تكون أكبر من صفر");
                _mainTabs.SelectedTabPage = selectionContext.compositionType == 1 ? _pageBundles : _pageRecipes;
                return false;
            }
            List<DataRow> orderedLines = _advancedConfigData.CompositionLines.Rows
                .Cast<DataRow>()
                .Where(selectionContext.MatchesCompositionPositive)
                .ToList();
            // Lines are grouped by child unit, and a unit id of 0 is ignored. Two lines with unit
            // 17 fail the check; two lines with unit 0 pass.
            IGrouping<int, DataRow> duplicateLines = orderedLines
                .GroupBy(x => ToIntOrDefault(x[nameof(Item.ItemUnitID)], 0))
                .FirstOrDefault(g => g.Key > 0 && g.Count() > 1);
            if (duplicateLines != null)
            {
                xClsMain.ShowValidationAlert("لا يمكن تكرار نفس الوحدة داخل نفس التركيبة");
                _mainTabs.SelectedTabPage = selectionContext.compositionType == 1 ? _pageBundles : _pageRecipes;
                return false;
            }
            foreach (DataRow orderedLine in orderedLines)
            {
                int orderedLineChildItemUnitId = ToIntOrDefault(orderedLine[nameof(Item.ItemUnitID)], 0);
                // A child unit equal to the parent unit is rejected only for recipes, and only
                // when a parent unit is selected.
                if (orderedLineChildItemUnitId == selectionContext.parentItemUnitId && selectionContext.parentItemUnitId > 0 && selectionContext.compositionType != 1)
                {
                    xClsMain.ShowValidationAlert("وحدة المادة داخل التركيبة يجب أن تختلف عن وحدة المنتج الصافي");
                    _mainTabs.SelectedTabPage = selectionContext.compositionType == 1 ? _pageBundles : _pageRecipes;
                    return false;
                }
                // A zero quantity is allowed and only negatives fail. An unparsable value counts
                // as 0 and passes.
                if (ParseDecimalOrDefault(orderedLine[nameof(Item.Qty)], 0m) < 0m)
                {
                    xClsMain.ShowValidationAlert("الكمية داخل التركيبة يجب أن تكون صفرًا أو أكبر");
                    _mainTabs.SelectedTabPage = selectionContext.compositionType == 1 ? _pageBundles : _pageRecipes;
                    return false;
                }
                // nameof yields the member name itself as the column name. Both this column and
                // the addition-cost column are optional, so the check runs only when the column
                // exists.
                if (orderedLine.Table.Columns.Contains(nameof(ClsConstants.Items_ConsumptionPercentage)) &&
                    ParseDecimalOrDefault(orderedLine[nameof(ClsConstants.Items_ConsumptionPercentage)], 0m) < 0m)
                {
                    xClsMain.ShowValidationAlert("نسبة الهدر يجب أن تكون صفرًا أو أكبر");
                    _mainTabs.SelectedTabPage = selectionContext.compositionType == 1 ? _pageBundles : _pageRecipes;
                    return false;
                }
                if (orderedLine.Table.Columns.Contains(nameof(ClsConstants.Items_AdditionCostPerUnit)) &&
                    ParseDecimalOrDefault(orderedLine[nameof(ClsConstants.Items_AdditionCostPerUnit)], 0m) < 0m)
                {
                    xClsMain.ShowValidationAlert("تكلفة الإضافة لكل 100 يجب أن تكون صفرًا أو أكبر");
                    _mainTabs.SelectedTabPage = selectionContext.compositionType == 1 ? _pageBundles : _pageRecipes;
                    return false;
                }
            }

            // For bundles only: a stock-tracked item with a parent unit selected must have
            // composition lines for that unit, as HasCompositionLines reports.
            if (selectionContext.compositionType == 1 && selectionContext.parentItemUnitId > 0 && IsStockTrackedType() && !HasCompositionLines(selectionContext.compositionType, selectionContext.parentItemUnitId))
            {
                xClsMain.ShowValidationAlert("تعذر ضمان التوافق القياسي بين مكونات المجموعة ووحدة الأب. برجاء التأكد من إعداد وحدات الأب والمكونات.");
                _mainTabs.SelectedTabPage = _pageBundles;
                return false;
            }
            return true;
        }
        private bool IsSelectableRow(DataRow row) => IsLiveRow(row);
        private void SaveAccountSettingsToDb()
        {
            ReplaceStoredAccountSettings();
        }
        private bool IsMatchingRow(DataRow row) => IsLiveRow(row);
        private bool IsPendingRow(DataRow row) => IsLiveRow(row);
        /// <summary>
        /// Packs the row with its trimmed UnitName and a flag that is true when either IsActive or
        /// IsDefault is truthy. Both columns must exist, or the DataRow indexer throws.
        /// </summary>
        private ActiveRowPlu<DataRow, string, bool> CreateRowEntry(DataRow row)
        {
            return new ActiveRowPlu<DataRow, string, bool>(
                row,
                ToStringOrEmpty(row["UnitName"]).Trim(),
                IsTruthy(row["IsActive"]) || IsTruthy(row["IsDefault"]));
        }
        private bool IsCurrentRow(DataRow row) => IsLiveRow(row);
        /// <summary>
        /// Both delete buttons share DeleteFocusedRow; the unit grid passes true and the store grid
        /// passes false.
        /// </summary>
        private void OnUnitButtonPressed(object sender, ButtonPressedEventArgs e) => DeleteFocusedRow(GvUnit, GcUnit, true);
        private void OnStoreButtonPressed(object sender, ButtonPressedEventArgs e) => DeleteFocusedRow(GvStore, GcStore, false);
        /// <summary>
        /// Does nothing once the form is disposing. Closing the editor and updating the current row
        /// first commits a value still being typed before the data source refreshes. The unit panel
        /// refreshes only while both split panels are visible. Disposal and invalid-operation
        /// errors that occur during teardown are swallowed.
        /// </summary>
        private void RefreshAllGrids()
        {
            if (this.IsDisposed || this.Disposing) return;
            try
            {
                GvUnit?.CloseEditor();
                GvUnit?.UpdateCurrentRow();
                GcUnit?.RefreshDataSource();
                RefreshUnitLookUp();
                RefreshAdvancedUi();
                LoadScaleRow();
                if (_unitSplit != null && _unitSplit.PanelVisibility == SplitPanelVisibility.Both)
                {
                    RefreshUnitPanel();
                }
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }
        /// <summary>
        /// Unlike RefreshAllGrids, this has no null or disposal guards and does not refresh the
        /// data source, so GvUnit must exist when it is called.
        /// </summary>
        private void RefreshUnitGrid()
        {
            GvUnit.CloseEditor();
            GvUnit.UpdateCurrentRow();
            RefreshUnitLookUp();
        }
        /// <summary>
        /// Converts using MelroliaDecimalPrecision's zero-fallback conversion.
        /// </summary>
        internal static decimal ToDecimalValue(object value)
        {
            return MelroliaDecimalPrecision.ToDecimalOrZero(value);
        }
        /// <summary>
        /// Uses the invariant culture so the decimal separator is always a point. For example, 1.5m
        /// gives "1.5" and 1.50m keeps its scale as "1.50".
        /// </summary>
        internal static string FormatDecimal(decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Focuses the first row only when rows exist and none is focused. The three loads sit
        /// outside the try, so they run even if the focusing step threw, but not once the form is
        /// disposing.
        /// </summary>
        private void FocusFirstUnitRow()
        {
            if (this.IsDisposed || this.Disposing) return;
            try
            {
                if (GvUnit != null && GvUnit.GridControl != null && !GvUnit.GridControl.IsDisposed)
                {
                    if (GvUnit.RowCount > 0 && GvUnit.FocusedRowHandle < 0)
                    {
                        GvUnit.FocusedRowHandle = 0;
                    }
                }
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            LoadAccountActiveState();
            LoadScaleRow();
            RefreshUnitPanel();
        }
        /// <summary>
        /// A row is blank when its item id is 0 or less, or it has no unit name. When the UnitName
        /// column is absent or empty, the unit barcode is used instead. Example: ItemID 5 with an
        /// empty name and empty barcode is blank. The ItemID column must exist.
        /// </summary>
        private bool IsRowBlank(DataRow row)
        {
            int itemId = ParseIntOrZero(row[nameof(Item.ItemID)]);
            string unitName = ToTrimmedString(row.Table.Columns.Contains(nameof(DTO.ViewItemsUnitsComposition.UnitName)) ? row[nameof(DTO.ViewItemsUnitsComposition.UnitName)] : null);
            if (string.IsNullOrWhiteSpace(unitName))
            {
                unitName = GetUnitBarcodeForRow(row);
            }
            return itemId <= 0 || string.IsNullOrWhiteSpace(unitName);
        }
        /// <summary>
        /// An id that is already pending is kept; ItemID is recorded only when none is pending. The
        /// worker starts only when idle, because RunWorkerAsync throws on a busy worker. The theme
        /// is queued with BeginInvoke so it runs on the UI thread after the current message. It is
        /// skipped when there is no handle yet.
        /// </summary>
        private void StartLoad()
        {
            EnsureModernLayout();
            if (IsEditMode || ItemID > 0)
            {
                if (ItemID > 0 && !pendingItemIdToLoad.HasValue) { pendingItemIdToLoad = ItemID; }
            }
            if (!bgwLoad.IsBusy)
            {
                UseWaitCursor = true;
                bgwLoad.RunWorkerAsync();
            }

            if (!this.IsHandleCreated || this.IsDisposed || this.Disposing) return;
            try
            {
                this.BeginInvoke(new Action(ApplyTheme));
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }
        /// <summary>
        /// Any exception from theming is swallowed, so a styling failure never interrupts loading
        /// or showing the form.
        /// </summary>
        private void ApplyTheme()
        {
            try
            {
                if (this.IsDisposed || this.Disposing) return;
                RalveDor.Classes.MelroliaInvoiceThemeService.ApplyModernButtonsAndFields(this);
            }
            catch (Exception) { }
        }
    }
}
