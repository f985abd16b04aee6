/*
 * Drives the item editor's visible layout and its save path. RefreshVisibility reads the
 * business-type flags and the selected item type, then shows or collapses cards, checkboxes, tabs
 * and hint text, and returns to the first tab if the selected tab becomes hidden. Save validates
 * the name and category and commits pending grid edits. It then calls CollectFormValues to copy
 * every field, grid row and removed scale link into the shared _aggregate, and passes that to a
 * command service for create or update. On success it saves unit warranty policies, refreshes the
 * list and reloads the item by the returned id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Models;
using RalveDor;

namespace ItemEditor
{
    internal sealed partial class ItemEditorControl : UserControl
    {
        /// <summary>
        /// Every visibility below is recomputed from current business flags and control state, so
        /// the method sets each control fresh on each call rather than relying on earlier results.
        /// </summary>
        private void RefreshVisibility()
        {
            var allowSaleBusiness = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
            var showPosBusiness = MelroliaBusinessTypeService.IsPosVisible();
            var showRecipesOrManufacturingBusiness = MelroliaBusinessTypeService.IsRecipesOrManufacturingVisible();

            // The second argument is Stock when the inventory business is enabled and Service
            // otherwise.
            var itemType = GetSelectedLookupId(_cmbType, allowSaleBusiness ? ItemTypePolicy.Stock : ItemTypePolicy.Service);
            // The stores card needs both the inventory business and a stock-tracked type, so a
            // stock-tracked type under a business without inventory still hides it.
            var stockLine = allowSaleBusiness && ItemTypePolicy.IsStockTracked(itemType);
            _storesCard.Visibility = stockLine ? Visibility.Visible : Visibility.Collapsed;

            if (_tabUnitsStores?.Header is TextBlock tabHeader)
                tabHeader.Text = allowSaleBusiness ? ItemEditorWizardText.TabUnitsStoresRetail : ItemEditorWizardText.TabUnitsStoresServicesOnly;

            if (_chkShowInPos != null)
                _chkShowInPos.Visibility = showPosBusiness ? Visibility.Visible : Visibility.Collapsed;
            if (_posCheckSpacer != null)
                _posCheckSpacer.Visibility = showPosBusiness ? Visibility.Visible : Visibility.Collapsed;

            if (_packagingCheckHost != null)
                _packagingCheckHost.Visibility = allowSaleBusiness ? Visibility.Visible : Visibility.Collapsed;
            if (_chkPackagingMaterial != null)
                _chkPackagingMaterial.Visibility = allowSaleBusiness ? Visibility.Visible : Visibility.Collapsed;

            // && binds tighter than ||, so the account field shows when manufacturing or recipes
            // are enabled, or when an account id above zero is already selected. This keeps an
            // existing value visible even when that business is off.
            var showRawMatInv = showRecipesOrManufacturingBusiness || _cmbRawMatInvAcc?.SelectedValue is int rawSel && rawSel > 0;
            if (_rawMatInvFieldHost != null)
                _rawMatInvFieldHost.Visibility = showRawMatInv ? Visibility.Visible : Visibility.Collapsed;
            if (_cmbRawMatInvAcc != null)
                _cmbRawMatInvAcc.Visibility = showRawMatInv ? Visibility.Visible : Visibility.Collapsed;
            if (_rawMatInvHintHost != null)
                _rawMatInvHintHost.Visibility = showRawMatInv ? Visibility.Visible : Visibility.Collapsed;
            if (_rawMatInvHint != null)
            {
                _rawMatInvHint.Visibility = showRawMatInv ? Visibility.Visible : Visibility.Collapsed;
            }

            UpdateCardVisibility(itemType);
            // The hint text is only rewritten while the hint is shown.
            if (_rawMatInvHint != null && showRawMatInv)
            {
                // RawMaterial gets the production hint. Any other type gets a sentence built from
                // the prefix, the type's display name and the middle text.
                var isProd = itemType == ItemTypePolicy.RawMaterial;
                _rawMatInvHint.Text = isProd
                    ? ItemEditorWizardText.RawMatInvHintProduction
                    : ItemEditorWizardText.RawMatInvHintPrefix + ItemTypePolicy.GetDisplayName(itemType) + ItemEditorWizardText.RawMatInvHintMidTypePolicy;
            }

            // قسم «حسابات التشغيل» يبقى مرئيًا ومفتوحًا دائمًا؛ يتغيّر عنوانه الفرعي فقط.
            if (_accountsCard != null)
            {
                // The card is forced visible whatever the item type; only its subtitle varies.
                _accountsCard.Visibility = Visibility.Visible;

                // Each flag is true when the combo has no int selection or the id is zero or
                // below.
                var noRev = !(_cmbRevenueAcc?.SelectedValue is int v1 && v1 > 0);
                var noExp = !(_cmbExpenseAcc?.SelectedValue is int v2 && v2 > 0);
                var noCc = !(_cmbCostCenter?.SelectedValue is int v3 && v3 > 0);
                var noRawInv = !(_cmbRawMatInvAcc?.SelectedValue is int v4 && v4 > 0);
                var notesEmpty = string.IsNullOrWhiteSpace(_txtAccNotes?.Text);
                // hasValues is true if any one of the four account combos holds an id above zero
                // or the notes are non-blank. For example, blank combos with notes "x" still count
                // as having values.
                var hasValues = !(noRev && noExp && noCc && noRawInv && notesEmpty);
                _setAccountsExpanded?.Invoke(true);
                // Service items always get the service subtitle. hasValues only chooses between
                // the other two texts.
                _setAccountsSubtitle?.Invoke(
                    itemType == ItemTypePolicy.Service
                        ? ItemEditorWizardText.AccountsSubtitleService
                        : hasValues
                            ? ItemEditorWizardText.AccountsSubtitleHasValues
                            : ItemEditorWizardText.AccountsSubtitleWhenEmpty);
            }

            try
            {
                // The pharmacy card appears for both the Pharmacy and Comprehensive business
                // types.
                var isPharmacyMode = MelroliaBusinessTypeService.IsSelected(MelroliaBusinessType.Pharmacy)
                    || MelroliaBusinessTypeService.IsSelected(MelroliaBusinessType.Comprehensive);
                if (_pharmacyCard != null)
                    _pharmacyCard.Visibility = isPharmacyMode ? Visibility.Visible : Visibility.Collapsed;

                // Comparing with true turns a null composition list into false instead of a null
                // bool.
                var bundleFlow = (_compositionVms?.Any(c => c.Mode != ItemCompositionMode.Recipe && c.ParentItemUnitId > 0)) == true;
                var hasCompositionRows = (_compositionVms?.Any(c => c.Lines.Count > 0)) == true;
                var recipeProductType = ItemTypePolicy.IsRecipeProduct(itemType);

                // An existing non-recipe composition whose parent unit id is above zero keeps the
                // bundles tab visible. For example, a raw material with such a row still shows it
                // even though the type rule alone would hide it.
                bool showBundles = bundleFlow || (allowSaleBusiness && itemType != ItemTypePolicy.RawMaterial);

                // The recipes tab shows for any composition that has lines, for recipe-product
                // types, or when manufacturing or recipes are enabled and the type is neither
                // RawMaterial nor Service.
                bool showRecipes = hasCompositionRows || recipeProductType
                                   || (showRecipesOrManufacturingBusiness && itemType != ItemTypePolicy.RawMaterial && itemType != ItemTypePolicy.Service);
                if (_tabBundles != null)
                    _tabBundles.Visibility = showBundles ? Visibility.Visible : Visibility.Collapsed;
                if (_tabRecipes != null)
                    _tabRecipes.Visibility = showRecipes ? Visibility.Visible : Visibility.Collapsed;
                RefreshTabHeaders();
                // If hiding a tab left it selected, selection falls back to the first tab.
                if (_editorTabs != null && _editorTabs.SelectedItem is TabItem selTabByManual && selTabByManual.Visibility != Visibility.Visible)
                    _editorTabs.SelectedIndex = 0;

                if (_scaleCard != null)
                {
                    // بطاقة الميزان تظهر لأصناف نوع «ميزان» أو عند وجود سطر ميزان حالي.
                    var showScaleBlock = itemType == ItemTypePolicy.WeightedStock || (_scaleRows != null && _scaleRows.Count > 0);
                    _scaleCard.Visibility = showScaleBlock ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A null message falls back to the default validation text.
        /// </summary>
        private void ShowIssue(string message)
        {
            _issuesText.Text = message ?? ItemEditorWizardText.ValidationRootDefault;
            _issuesBar.Visibility = Visibility.Visible;
        }

        private void HideIssues()
        {
            _issuesBar.Visibility = Visibility.Collapsed;
        }

        public void Save()
        {
            // A disabled save button means nothing is saved. New items get the awaiting-review
            // message and existing items get the no-changes message.
            if (!_btnSave.IsEnabled)
            {
                ShowIssue(_isNewItem
                    ? ItemEditorWizardText.SaveBlockedAwaitingReview
                    : "لا حاجة للحفظ حاليًا؛ لم تجرِ تغييرات جديدة على هذا الصنف لحفظها.");
                return;
            }

            // Earlier issue and field errors are cleared first, so only the problem found in this
            // attempt is shown.
            HideIssues();
            FormKit.ClearFieldError(_txtName);
            FormKit.ClearFieldError(_cmbCategory);

            // Either the name or the Latin name is enough; the check fails only when both are
            // blank.
            if (string.IsNullOrWhiteSpace(_txtName.Text) && string.IsNullOrWhiteSpace(_txtLatin.Text))
            {
                FormKit.SetFieldError(_txtName, ItemEditorWizardText.ValidationNameRequired);
                FormKit.FocusField(_txtName);
                return;
            }

            // The category must be an int above zero, so a null selection or id 0 both stop the
            // save.
            if (!(_cmbCategory.SelectedValue is int catPick && catPick > 0))
            {
                FormKit.SetFieldError(_cmbCategory, ItemEditorWizardText.ValidationCategoryRequired);
                FormKit.FocusField(_cmbCategory);
                return;
            }

            try
            {
                // The cell is committed before the row so that an in-progress cell edit reaches
                // the bound row before values are read.
                _unitsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                _unitsGrid.CommitEdit(DataGridEditingUnit.Row, true);
                _storesGrid.CommitEdit(DataGridEditingUnit.Row, true);

                CollectFormValues();
                var svc = new ItemEditorCommandService();
                var result = _isNewItem ? svc.Create(_aggregate) : svc.Update(_aggregate);
                if (!result.Success)
                {
                    ShowIssue(result.Message);
                    return;
                }

                // A media failure is only a warning. The item save already succeeded, so the flow
                // continues.
                if (result.MediaFailed)
                    MelroliaDialogs.Warn(this, ItemEditorWizardText.MediaDialogTitle, result.MediaMessage, null);

                // Warranty policies are saved only after a successful create or update. The editor
                // is then reloaded from the id the service returned, which covers a newly created
                // item as well.
                SaveUnitWarrantyPolicies();
                _toast.Show(result.Message, true);
                RefreshItemsList();
                LoadItemForEditing(result.ItemId);
            }
            catch (Exception ex) when (MelroliaErrorHandling.IsUserFacingValidation(ex))
            {
                // Exceptions classified as user-facing validation show their own message and are
                // not logged.
                ShowIssue(ex.Message);
            }
            catch (Exception ex)
            {
                // Any other exception is logged under the inventory category and then shown as a
                // user-friendly message.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Inventory,
                    ItemEditorWizardText.LogTryLogTitleSaveItem,
                    MelroliaErrorMessages.TryLogHintCheckData,
                    null,
                    ItemEditorWizardText.LogContextMelroliaUiItemEditorView,
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
                ShowIssue(MelroliaErrorHandling.ToUserFriendlyMessage(
                    ex,
                    ItemEditorWizardText.SaveFailedOperation,
                    MelroliaErrorCategory.Inventory));
            }
        }

        /// <summary>
        /// Fills _aggregate from the form in a fixed order: grid commits, header, units, stores,
        /// accounts, compositions, scale links, SaveToAggregate, then the pharmacy profile.
        /// </summary>
        private void CollectFormValues()
        {
            _unitsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            _storesGrid.CommitEdit(DataGridEditingUnit.Row, true);
            RefreshEditing();

            var h = _aggregate.Header;
            h.Name = (_txtName.Text ?? "").Trim();
            h.LatinName = (_txtLatin.Text ?? "").Trim();
            h.UseLatinAsDefault = _chkUseLatin.IsChecked == true;
            h.Code = (_txtCode.Text ?? "").Trim();
            // A selection that is not an int is stored as 0, for both category and type.
            h.CategoryId = _cmbCategory.SelectedValue is int catVal ? catVal : 0;
            h.ItemType = _cmbType.SelectedValue is int itemTypeVal ? itemTypeVal : 0;
            h.IsActive = _chkActive.IsChecked == true;
            // When the POS checkbox does not exist, ShowInPos defaults to true.
            h.ShowInPos = _chkShowInPos == null || _chkShowInPos.IsChecked == true;
            h.VatExempt = _chkVatExempt.IsChecked == true;
            // The VAT rate is parsed with the invariant culture, so "15.5" gives 15.5 and a comma
            // counts as a thousands separator. Blank or unparsable text gives null rather than 0.
            h.VatRatePercent = decimal.TryParse(
                (_txtVatRate.Text ?? "").Trim(),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var vatRatePercent)
                ? vatRatePercent
                : (decimal?)null;

            // When the packaging box is checked, the marker is appended to each unit row's notes
            // unless it is already there, matched case-insensitively. For example, notes "box"
            // become "box; " followed by the marker.
            if (_chkPackagingMaterial?.IsChecked == true)
            {
                foreach (var row in _unitRows)
                {
                    var trimmedUnitNotes = (row.Notes ?? "").Trim();
                    if (trimmedUnitNotes.IndexOf("مواد-تغليف", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        // The outer Trim removes the leading space when the notes were empty,
                        // leaving "; " followed by the marker.
                        row.Notes = (trimmedUnitNotes + "; مواد-تغليف").Trim();
                    }
                }
            }

            // Deleted unit and store rows are sent along with the live ones, so the service
            // receives removals as well.
            _aggregate.Units = _unitRows.Concat(_deletedUnitRows).Select(ToUnitDto).ToList();
            _aggregate.StoreLevels = _storeRows.Concat(_deletedStoreRows).Select(ToStoreDto).ToList();
            // Account combos with no selection are stored as id 0.
            _aggregate.OperationalAccounts = new ItemOperationalAccountsDto
            {
                RevenueAccountId = _cmbRevenueAcc.SelectedValue is int r1 ? r1 : 0,
                ExpenseAccountId = _cmbExpenseAcc.SelectedValue is int x1 ? x1 : 0,
                CostCenterId = _cmbCostCenter.SelectedValue is int c1 ? c1 : 0,
                RawMaterialInventoryAccountId = _cmbRawMatInvAcc.SelectedValue is int m1 ? m1 : 0,
                IsActive = _chkAccActive.IsChecked == true,
                UseDirectExpenseOnPurchase = _chkDirectExpense.IsChecked == true,
                Notes = (_txtAccNotes.Text ?? "").Trim()
            };

            // The bundle grids are accessed null-conditionally. The composition and scale grids
            // are used directly.
            _bundlesGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
            _bundlesGrid?.CommitEdit(DataGridEditingUnit.Row, true);
            _bundleLinesGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
            _bundleLinesGrid?.CommitEdit(DataGridEditingUnit.Row, true);
            _compositionsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            _compositionsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            _compositionLinesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            _compositionLinesGrid.CommitEdit(DataGridEditingUnit.Row, true);
            _scaleGrid.CommitEdit(DataGridEditingUnit.Row, true);

            _aggregate.Compositions = _compositionVms.Select(ToCompositionDto).ToList();
            var currentScaleRows = _scaleRows.Select(ToScaleDto).ToList();
            // Keys take the form "unitId|profileId", so unit 12 with profile 3 gives "12|3". They
            // are compared ordinally against the keys recorded on load.
            var currentScaleKeys = new HashSet<string>(
                currentScaleRows.Select(r => $"{r.ItemUnitId}|{r.ScaleProfileId}"),
                StringComparer.Ordinal);

            // اعتبار أى رابط قديم غاب من الشاشة حذفًا صريحًا، حتى لا يبقى فى مسار الوزن بعد حفظ الصنف.
            foreach (var oldKey in _originalScaleKeys.Where(k => !currentScaleKeys.Contains(k)))
            {
                // A key that does not split into exactly two integers is skipped.
                var parts = oldKey.Split('|');
                if (parts.Length == 2
                    && int.TryParse(parts[0], out var oldUnitId)
                    && int.TryParse(parts[1], out var oldProfileId))
                {
                    // A removed link is sent inactive with an empty PLU and label, and with every
                    // flag false.
                    currentScaleRows.Add(new ItemScaleSettingDto
                    {
                        ItemUnitId = oldUnitId,
                        ScaleProfileId = oldProfileId,
                        ScalePlu = string.Empty,
                        LabelPrintName = string.Empty,
                        AcceptScaleLabel = false,
                        AllowManualSale = false,
                        PreventMergeLines = false,
                        IsActive = false,
                    });
                }
            }

            _aggregate.ScaleSettings = currentScaleRows;

            // SaveToAggregate runs after the scale settings are assigned and before the pharmacy
            // profile is built.
            SaveToAggregate();

            // Alert days that do not parse as an int become 0.
            int.TryParse((_phAlertDays.Text ?? "").Trim(), out var alertDays);
            _aggregate.Pharmacy = new ItemPharmacyProfileDto
            {
                IsEnabled = _phEnabled.IsChecked == true,
                ScientificName = (_phScientific.Text ?? "").Trim(),
                ActiveIngredient = (_phIngredient.Text ?? "").Trim(),
                Concentration = (_phConcentration.Text ?? "").Trim(),
                Alternatives = (_phAlternatives.Text ?? "").Trim(),
                Dosage = (_phDosage.Text ?? "").Trim(),
                Manufacturer = (_phManufacturer.Text ?? "").Trim(),
                PharmaCompany = (_phCompany.Text ?? "").Trim(),
                PharmaForm = (_phForm.Text ?? "").Trim(),
                PharmaCategory = (_phCategory.Text ?? "").Trim(),
                StorageConditions = (_phStorage.Text ?? "").Trim(),
                Notes = (_phNotes.Text ?? "").Trim(),
                PrescriptionRequired = _phPrescription.IsChecked == true,
                ControlledDrug = _phControlled.IsChecked == true,
                ColdStorage = _phCold.IsChecked == true,
                DefaultExpiryAlertDays = alertDays
            };
        }
    }
}
