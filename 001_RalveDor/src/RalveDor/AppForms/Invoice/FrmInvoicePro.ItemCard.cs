/*
 * Handles the invoice form's currency inputs, grid column visibility and per-item detail card.
 * Currency and exchange-rate edits update the rate and then recalculate the grid rows, and
 * ConvertRowAmounts splits each row amount into base and foreign values. Column visibility is
 * applied from stored preferences and recorded in _smartColumnDecision, so that
 * PersistSmartColumnVisibility saves only the changes the user makes. BuildItemCard assembles a
 * WPF card inside a WinForms ElementHost, and its close, price-tier and edit actions go through a
 * shared FlyoutRowHandlers object tied to one row. ApplyBulkPriceUpdate changes one price in the
 * database and then writes it back to that row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using MySql.Data.MySqlClient;
using UiStrings = Localization2.UiStrings;
using MessageTexts = Messages.MessageTexts;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro : DevExpress.XtraEditors.XtraForm, IMelroliaGridLayoutOwner
    {
        /// <summary>
        /// Static, so these values are shared by every instance of the form in the process.
        /// </summary>
        private static DateTime _lastShiftCheckUtc = DateTime.MinValue;
        private static int _cachedShiftUserId = -1;
        private static int _cachedShiftCashBoxId = -1;

        /// <summary>
        /// Adds the mode's integer value first and the caption second, so the holder's table must
        /// have its columns in that order.
        /// </summary>
        private static void AddSaleModeRow(InvoiceSaleMode mode, string caption, ref SaleModeTableHolder holder)
        {
            holder.dt.Rows.Add(new object[] { (int)mode, caption });
        }

        /// <summary>
        /// Returns early while the currency UI or the invoice is being loaded, so values set by
        /// code do not start rate lookups. The rate is refreshed before the rows are recalculated
        /// so the new rate is used.
        /// </summary>
        private void HandleCurrencyInputChanged(object sender, EventArgs e)
        {
            if (_loadingCurrencyUi || _loadingInvoice)
                return;
            RefreshExchangeRate();
            RecalculateGridRows();
        }

        /// <summary>
        /// Does the same as HandleCurrencyInputChanged: a guard while loading, then refresh the
        /// rate and recalculate.
        /// </summary>
        private void HandleInvoiceInputChanged(object sender, EventArgs e)
        {
            if (_loadingCurrencyUi || _loadingInvoice)
                return;
            RefreshExchangeRate();
            RecalculateGridRows();
        }

        /// <summary>
        /// The user typed the rate, so RefreshExchangeRate is not called, because it could replace
        /// the typed value. The stored exchange-rate id is cleared and the source label is reset:
        /// direct when the document currency is the base currency, otherwise central bank.
        /// </summary>
        private void HandleExchangeRateChanged(object sender, EventArgs e)
        {
            if (_loadingCurrencyUi || _loadingInvoice)
                return;
            _currentExchangeRateID = null;
            _currentRateSource = (GetDocumentCurrencyId() == _baseCurrencyId)
                ? UiStrings.DirectRateSource()
                : UiStrings.CentralBankRateSource();
            RecalculateGridRows();
        }

        /// <summary>
        /// Adds the column only when it is missing, so calling this again for the same name does
        /// nothing.
        /// </summary>
        private static void EnsureDataColumn(string name, Type type, ref ColumnSetup setup)
        {
            if (!setup.dt.Columns.Contains(name))
                setup.dt.Columns.Add(name, type);
        }

        /// <summary>
        /// Fills the base and foreign columns from the amount column. If the table has no amount
        /// column, the row is left as it is.
        /// </summary>
        private void ConvertRowAmounts(DataRow row, string amountColumn, string foreignColumn, string baseColumn, ref CurrencyConversion conversion)
        {
            if (!row.Table.Columns.Contains(amountColumn))
                return;

            // A DBNull amount counts as zero.
            decimal amount = (row[amountColumn] == DBNull.Value) ? 0m : Convert.ToDecimal(row[amountColumn]);
            decimal baseAmount, foreignAmount;
            bool isBaseCurrency = conversion.currencyId == conversion.baseCurrencyId;

            // Base-currency document, for example amount 150: the base column gets 150 and the
            // foreign column gets 0.
            if (isBaseCurrency)
            {
                baseAmount = amount;
                foreignAmount = 0m;
            }
            else if (conversion.uiAmountsAreForeign)
            {
                foreignAmount = amount;
                baseAmount = ConvertToBase(foreignAmount, conversion.currencyId, conversion.baseCurrencyId, conversion.rate);
            }
            else
            {
                baseAmount = amount;
                foreignAmount = ConvertFromBase(baseAmount, conversion.currencyId, conversion.baseCurrencyId, conversion.rate);
                row[amountColumn] = foreignAmount;
            }

            row[baseColumn] = baseAmount;
            // The foreign column stays zero whenever the document is in base currency.
            row[foreignColumn] = isBaseCurrency ? 0m : foreignAmount;
        }

        /// <summary>
        /// Overload for the holder type that carries a flag. It is also idempotent per column name.
        /// </summary>
        private static void EnsureDataColumn(string name, Type type, ref ColumnTableHolderWithFlag holder)
        {
            if (!holder.dt.Columns.Contains(name))
                holder.dt.Columns.Add(name, type);
        }

        /// <summary>
        /// A column name not found in the grid is ignored. When a column is removed from the
        /// customization form, it is also hidden so it is not left showing with no way to toggle
        /// it.
        /// </summary>
        private void SetColumnCustomizable(string fieldName, bool customizable)
        {
            GridColumn column = ((ColumnView)gridView).Columns[fieldName];
            if (column == null)
                return;
            column.OptionsColumn.ShowInCustomizationForm = customizable;
            if (!customizable && column.Visible)
                column.Visible = false;
        }

        /// <summary>
        /// Works out visibility in this order: forced beats everything, then the stored preference
        /// or defaultVisible, but only if user choice is allowed. Example: defaultVisible true with
        /// no stored value gives visible, but with allowUserChoice false and no force the column is
        /// hidden. The result is recorded so the persist handler can tell applied defaults from
        /// user changes.
        /// </summary>
        private void ApplyColumnVisibility(string fieldName, bool defaultVisible, bool forceVisible = false, bool allowUserChoice = true)
        {
            GridColumn column = ((ColumnView)gridView).Columns[fieldName];
            if (column == null)
                return;
            column.OptionsColumn.ShowInCustomizationForm = allowUserChoice || forceVisible;
            bool visible = forceVisible || (allowUserChoice && ReadPrintPreference(fieldName).GetValueOrDefault(defaultVisible));
            _smartColumnDecision[fieldName] = visible;
            // Visible is assigned only when it actually changes.
            if (column.Visible != visible)
                column.Visible = visible;
        }

        /// <summary>
        /// Skipped while defaults are being applied, so those programmatic changes are not saved as
        /// user preferences.
        /// </summary>
        private void PersistSmartColumnVisibility(object sender, EventArgs e)
        {
            if (_applyingSmartColumnDefaults)
                return;
            try
            {
                foreach (string fieldName in SmartColumnFields)
                {
                    GridColumn column = ((ColumnView)gridView).Columns[fieldName];
                    if (column == null)
                        continue;
                    // A preference is written only when no decision is recorded yet or the
                    // column's visibility differs from the recorded one. The record is then
                    // updated so the same state is not written twice.
                    if (!_smartColumnDecision.TryGetValue(fieldName, out bool decided) || decided != column.Visible)
                    {
                        _smartColumnDecision[fieldName] = column.Visible;
                        UserDocumentPrintPreferenceStore.Set(BuildPreferenceKey(fieldName), column.Visible ? UiStrings.GridColumnVisibleState() : UiStrings.GridColumnHiddenState());
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// The six grid fields whose visibility is remembered per user by
        /// PersistSmartColumnVisibility.
        /// </summary>
        private static readonly string[] SmartColumnFields =
        {
            UiStrings.BatchNoField(),
            MessageTexts.SerialNoField(),
            UiStrings.TaxField(),
            UiStrings.AverageCostField(),
            UiStrings.CostPriceField(),
            UiStrings.TotalCostField()
        };
        private static readonly object _smartPlansSync = new object();
        private static DateTime _smartPlansCheckedAtUtc = DateTime.MinValue;
        private static string _smartPlansDbKey = string.Empty;

        /// <summary>
        /// The three measurement-related grid field names.
        /// </summary>
        private static readonly string[] MeasureColumnFields =
        {
            UiStrings.MeasureQtyField(),
            UiStrings.MeterageField(),
            UiStrings.TotalMeterageField()
        };

        /// <summary>
        /// Builds the hover card for one invoice row. FlyoutRowHandlers keeps the row, unit id,
        /// item id, body panel and price grid, so the close, tier-click and edit handlers all act
        /// on the same row. Which badges, sections and tabs appear depends on the business-type
        /// flags and on what LoadItemDetails returns. The result is a 580x470 ElementHost, so the
        /// WPF content can be shown in the WinForms form.
        /// </summary>
        private System.Windows.Forms.Control BuildItemCard(DataRow row, int storeId, int itemUnitId, decimal bonusQty)
        {
            FlyoutRowHandlers card = new FlyoutRowHandlers();
            card.owner = this;
            card.row = row;
            card.unitId = itemUnitId;
            // The item id is looked up from the unit id. A non-positive id later suppresses the
            // edit button.
            card.itemId = LoadItemIdByItemUnitId(card.unitId);
            string medicalProfile = BuildMedicalProfileText(card.row, card.unitId);
            string batchSummary = BuildBatchSummary(card.row, storeId, card.unitId);
            string itemName = GetTextCell(card.row, UiStrings.SecondaryItemField(), string.Empty);
            InvoiceItemInfo itemInfo = LoadItemDetails(card.itemId, card.unitId, storeId, itemName, medicalProfile);
            // The body flows right to left, so column 0 of the grids below appears on the right.
            card.body = new System.Windows.Controls.StackPanel
            {
                Margin = new System.Windows.Thickness(10, 8, 10, 6),
                FlowDirection = System.Windows.FlowDirection.RightToLeft
            };
            // Header layout: badges take the remaining width in the star column, and the close
            // button sits in the auto column.
            System.Windows.Controls.Grid header = new System.Windows.Controls.Grid
            {
                Margin = new System.Windows.Thickness(0, 0, 0, 4)
            };
            header.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = new System.Windows.GridLength(1.0, System.Windows.GridUnitType.Star)
            });
            header.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = System.Windows.GridLength.Auto
            });
            System.Windows.Controls.WrapPanel badges = new System.Windows.Controls.WrapPanel
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            System.Windows.Controls.TextBlock title = CreateTextBlock(GetTextCell(card.row, UiStrings.ItemCodeField(), UiStrings.NameLabel()), 15.5, true);
            title.Margin = new System.Windows.Thickness(0, 0, 8, 2);
            badges.Children.Add(title);
            // These flags are read once, and they decide every optional badge, summary card and
            // tab below.
            bool showInventory = MelroliaBusinessTypeService.IsInventoryAndWarehousesVisible();
            bool showMeasure = MelroliaBusinessTypeService.IsSectorGroupVisible(UiStrings.ItemTypeField());
            bool showPharmacy = MelroliaBusinessTypeService.IsSelected(MelroliaBusinessType.Pharmacy) || MelroliaBusinessTypeService.IsSelected(MelroliaBusinessType.Comprehensive);
            bool showExpiry = MelroliaBusinessTypeService.IsExpiryBatchesVisible();
            bool showSerial = MelroliaBusinessTypeService.IsSectorGroupVisible(UiStrings.TrackSerialField());
            // Only one nature badge is shown. The service style wins, the packaging style applies
            // only when inventory is visible, and anything else gets the third colour set.
            if (itemInfo.IsService)
                badges.Children.Add(CreateBadge(itemInfo.NatureBadgeText, System.Windows.Media.Color.FromRgb(239, 246, 255), System.Windows.Media.Color.FromRgb(191, 219, 254), System.Windows.Media.Color.FromRgb(29, 78, 216)));
            else if (itemInfo.IsPackaging && showInventory)
                badges.Children.Add(CreateBadge(itemInfo.NatureBadgeText, System.Windows.Media.Color.FromRgb(255, 251, 235), System.Windows.Media.Color.FromRgb(253, 230, 138), System.Windows.Media.Color.FromRgb(180, 83, 9)));
            else
                badges.Children.Add(CreateBadge(itemInfo.NatureBadgeText, System.Windows.Media.Color.FromRgb(236, 253, 245), System.Windows.Media.Color.FromRgb(167, 243, 208), System.Windows.Media.Color.FromRgb(4, 120, 87)));
            if (showMeasure && itemInfo.IsAreaItem && !string.IsNullOrWhiteSpace(itemInfo.AreaBadgeText))
                badges.Children.Add(CreateBadge(itemInfo.AreaBadgeText, System.Windows.Media.Color.FromRgb(240, 249, 255), System.Windows.Media.Color.FromRgb(186, 230, 253), System.Windows.Media.Color.FromRgb(3, 105, 161)));
            if (showExpiry && itemInfo.IsDrugOrExpiry && !string.IsNullOrWhiteSpace(itemInfo.DrugBadgeText))
                badges.Children.Add(CreateBadge(itemInfo.DrugBadgeText, System.Windows.Media.Color.FromRgb(253, 242, 248), System.Windows.Media.Color.FromRgb(251, 207, 232), System.Windows.Media.Color.FromRgb(190, 24, 93)));
            if (showSerial && itemInfo.TracksSerial)
                badges.Children.Add(CreateBadge(MessageTexts.SerialTagBadge(), System.Windows.Media.Color.FromRgb(245, 243, 255), System.Windows.Media.Color.FromRgb(221, 214, 254), System.Windows.Media.Color.FromRgb(109, 40, 217)));
            System.Windows.Controls.Grid.SetColumn(badges, 0);
            header.Children.Add(badges);
            System.Windows.Controls.Button closeButton = new System.Windows.Controls.Button
            {
                Content = UiStrings.CloseGlyph(),
                Width = 26.0,
                Height = 26.0,
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderBrush = System.Windows.Media.Brushes.Transparent,
                Foreground = FormKit.MutedBrush(),
                FontWeight = System.Windows.FontWeights.Bold,
                FontSize = 13.0,
                ToolTip = MessageTexts.ClosePicturePopupTooltip()
            };
            closeButton.Click += new System.Windows.RoutedEventHandler(card.HideFlyDetails);
            System.Windows.Controls.Grid.SetColumn(closeButton, 1);
            header.Children.Add(closeButton);
            card.body.Children.Add(header);
            // In inventory mode the line also includes the store name. Otherwise the secondary
            // text is appended only when it is not blank.
            string infoText = showInventory
                ? UiStrings.PriceInfoLabel() + GetTextCell(card.row, UiStrings.ItemNameField(), UiStrings.NotSetText()) + MessageTexts.PopupInfoDotSeparator() + TrimOrDefault(GetStoreName(storeId)) + MessageTexts.PopupInfoSalePart() + GetTextCell(card.row, UiStrings.SecondaryItemField(), UiStrings.NotSetText())
                : UiStrings.PriceInfoLabel() + GetTextCell(card.row, UiStrings.ItemNameField(), UiStrings.NotSetText()) + (string.IsNullOrWhiteSpace(GetTextCell(card.row, UiStrings.SecondaryItemField(), string.Empty)) ? string.Empty : MessageTexts.PopupInfoPurchasePart() + GetTextCell(card.row, UiStrings.SecondaryItemField(), UiStrings.NotSetText()));
            card.body.Children.Add(CreateTextBlock(infoText, 11.0, false));
            if (itemInfo.HasExtraBarcodes)
            {
                // Shows at most the first five extra barcodes.
                string extraBarcodesText = MessageTexts.PopupExtraBarcodes() + string.Join(
                    UiStrings.ExtraBarcodeSeparator(),
                    Enumerable.Take(itemInfo.ExtraBarcodes, 5));
                card.body.Children.Add(CreateTextBlock(extraBarcodesText, 10.5, true));
            }
            bool canAdjustPrice = CanAdjustPriceFor(card.row);
            card.body.Children.Add(CreateTextBlock(canAdjustPrice ? MessageTexts.PopupPriceHelp() : MessageTexts.PopupHoldMouseForMargins(), 10.5, false));
            card.priceGrid = new System.Windows.Controls.Primitives.UniformGrid
            {
                Columns = 4,
                Margin = new System.Windows.Thickness(0, 6, 0, 6)
            };
            // Tiers are numbered 1 to 4. Each tier's price column name is the price prefix
            // followed by the tier number, and the value is converted from base currency for
            // display.
            string[] tierNames = { UiStrings.WholesaleLabel(), UiStrings.SemiWholesaleLabel(), UiStrings.ProvincialLabel(), UiStrings.SpecialLabel() };
            for (int i = 0; i < tierNames.Length; i++)
            {
                // A separate handler per tier, so each click carries its own tier number and the
                // shared card.
                PriceTierClickHandler tierHandler = new PriceTierClickHandler();
                tierHandler.cell = card;
                tierHandler.tier = i + 1;
                System.Windows.Controls.StackPanel tierPanel = new System.Windows.Controls.StackPanel();
                tierPanel.Children.Add(CreateTextBlock(FormatDecimalAmount(ConvertFromBaseCurrency(GetDecimalValue2(tierHandler.cell.row, UiStrings.PricePrefixField() + tierHandler.tier.ToString()))), 15.0, true));
                tierPanel.Children.Add(CreateTextBlock(tierNames[i], 10.5, false));
                System.Windows.Controls.Border tierBorder = new System.Windows.Controls.Border
                {
                    Child = tierPanel,
                    Padding = new System.Windows.Thickness(7, 5, 7, 5),
                    Margin = new System.Windows.Thickness(2.5),
                    CornerRadius = new System.Windows.CornerRadius(9.0),
                    Background = FormKit.SoftInfoBrush(),
                    BorderBrush = FormKit.SoftInfoBorderBrush(),
                    BorderThickness = new System.Windows.Thickness(1.0)
                };
                tierBorder.Tag = tierHandler.tier;
                // The row's current sale tier gets a thicker border, 2 against 1.
                tierBorder.BorderThickness = new System.Windows.Thickness(ResolveSaleTier(tierHandler.cell.row) == tierHandler.tier ? 2 : 1);
                // The click handler is attached only when the row allows price changes, the unit
                // id is positive and the permission check passes. Otherwise the tier is shown for
                // display only.
                if (canAdjustPrice && tierHandler.cell.unitId > 0 && CheckPermissions(DelegateCache.Instance.HasPriceChangeRight, DelegateCache.Instance.RequiresPriceSupervisor))
                {
                    tierBorder.ToolTip = MessageTexts.PriceTierTooltipPrefix() + tierNames[i] + MessageTexts.PriceTierTooltipSuffix();
                    tierBorder.Cursor = System.Windows.Input.Cursors.Hand;
                    tierBorder.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(tierHandler.HandlePriceTierClick);
                }
                tierHandler.cell.priceGrid.Children.Add(tierBorder);
            }
            card.body.Children.Add(card.priceGrid);
            System.Windows.Controls.Grid statsGrid = new System.Windows.Controls.Grid
            {
                Margin = new System.Windows.Thickness(0, 1, 0, 5)
            };
            // Three equal columns for the summary cards.
            statsGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            statsGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            statsGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            // Inventory layout: row 0 holds quantity, bonus and amount, and row 1 holds the
            // discount value plus the two cost cards if the user can view cost. Simple layout: a
            // single row with quantity, amount and the discount value in column 2.
            AddSummaryCard(statsGrid, MessageTexts.PopupQtyLabel(), FormatDecimalValue(this.GetDecimalCell(card.row, UiStrings.QuantityField(), 0m)), 0, 0);
            if (showInventory)
                AddSummaryCard(statsGrid, MessageTexts.PopupBonusLabel(), FormatDecimalValue(bonusQty), 0, 1);
            AddSummaryCard(statsGrid, MessageTexts.PopupAmountLabel(), FormatDecimalAmount(this.GetDecimalCell(card.row, UiStrings.TotalField(), 0m)), 0, showInventory ? 2 : 1);
            AddSummaryCard(statsGrid, UiStrings.ItemNameHeader(), FormatDecimalAmount(this.GetDecimalCell(card.row, UiStrings.DiscountField(), 0m)), showInventory ? 1 : 0, showInventory ? 0 : 2);
            if (showInventory && PermissionService.For(UiStrings.ItemFormKey()).CanViewCost)
            {
                AddSummaryCard(statsGrid, UiStrings.OperationalCostLabel(), FormatDecimalAmount(this.GetDecimalCell(card.row, UiStrings.CostPriceField(), 0m)), 1, 1);
                AddSummaryCard(statsGrid, UiStrings.TotalCostLabel(), FormatDecimalAmount(this.GetDecimalCell(card.row, UiStrings.TotalCostField(), 0m)), 1, 2);
            }
            card.body.Children.Add(statsGrid);
            // The unit list appears only in inventory mode when the item has more than one unit.
            if (showInventory && itemInfo.HasMultipleUnits)
            {
                string unitsText = string.Join(UiStrings.PackageLineSeparator(), Enumerable.Select<ItemUnit, string>(itemInfo.Units, DelegateCache.Instance.FormatUnitLabel));
                System.Windows.Controls.Border unitsBorder = new System.Windows.Controls.Border
                {
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 250, 252)),
                    BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240)),
                    BorderThickness = new System.Windows.Thickness(1),
                    CornerRadius = new System.Windows.CornerRadius(7),
                    Padding = new System.Windows.Thickness(8, 4, 8, 4),
                    Margin = new System.Windows.Thickness(2, 1, 2, 3),
                    Child = CreateTextBlock(MessageTexts.PopupPackagesLabel() + unitsText, 10.5, true)
                };
                card.body.Children.Add(unitsBorder);
            }
            // Per-store balances appear only when IsInOtherStore reports stock outside the current
            // store.
            if (showInventory && itemInfo.IsInOtherStore(storeId))
            {
                string storesText = string.Join(UiStrings.PackageLineSeparator(), Enumerable.Select<StoreBalance, string>(itemInfo.StoreBalances, DelegateCache.Instance.FormatStoreLabel));
                System.Windows.Controls.Border storesBorder = new System.Windows.Controls.Border
                {
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 253, 244)),
                    BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(187, 247, 208)),
                    BorderThickness = new System.Windows.Thickness(1),
                    CornerRadius = new System.Windows.CornerRadius(7),
                    Padding = new System.Windows.Thickness(8, 4, 8, 4),
                    Margin = new System.Windows.Thickness(2, 1, 2, 3),
                    Child = CreateTextBlock(MessageTexts.PopupStockLabel() + storesText, 10.5, true)
                };
                card.body.Children.Add(storesBorder);
            }
            // The main tab is always first. The measurement, pharmacy, batch and description tabs
            // are added only when they have content.
            System.Windows.Controls.TabControl tabs = FormKit.CompactTabs();
            tabs.Items.Add(new System.Windows.Controls.TabItem
            {
                Header = showInventory ? MessageTexts.PopupMainTabInventory() : UiStrings.PopupMainTabSimple(),
                Content = card.body
            });
            // The measure lookup runs only when the measurement sector is visible. A null result
            // means no measurement tab. The number is formatted with the invariant culture.
            MeasureItemInfo measureInfo = showMeasure ? MeasureItemService.GetByItem(card.itemId) : null;
            if (measureInfo != null)
            {
                tabs.Items.Add(new System.Windows.Controls.TabItem
                {
                    Header = UiStrings.MeasurementLabel(),
                    Content = BuildPagedTextView(MessageTexts.MeasurePopupDetailPrefix() + measureInfo.MeasurePerPiece.ToString(UiStrings.DecimalNumberFormat(), CultureInfo.InvariantCulture) + MessageTexts.MeasurePopupDetailUnitPart() + measureInfo.BaseUnit.UnitName)
                });
            }
            if (showPharmacy && !string.IsNullOrWhiteSpace(medicalProfile))
            {
                tabs.Items.Add(new System.Windows.Controls.TabItem
                {
                    Header = MessageTexts.PopupPharmaTab(),
                    Content = BuildPagedTextView(medicalProfile)
                });
            }
            if (showExpiry && !string.IsNullOrWhiteSpace(batchSummary))
            {
                tabs.Items.Add(new System.Windows.Controls.TabItem
                {
                    Header = UiStrings.BatchExpiryLabel(),
                    Content = BuildPagedTextView(batchSummary)
                });
            }
            string description = GetTextCell(card.row, UiStrings.DescriptionField(), string.Empty);
            if (!string.IsNullOrWhiteSpace(description))
            {
                tabs.Items.Add(new System.Windows.Controls.TabItem
                {
                    Header = UiStrings.DescriptionLabel(),
                    Content = BuildPagedTextView(description)
                });
            }
            System.Windows.Controls.Button editButton = null;
            // The open-card button needs quick-edit permission and a positive item id.
            if (PermissionService.For(UiStrings.ItemQuickEditFormKey()).CanEdit && card.itemId > 0)
            {
                System.Windows.Controls.Button openCardButton = FormKit.SecondaryButton(MessageTexts.OpenItemCard(), 0.0);
                openCardButton.Margin = new System.Windows.Thickness(0, 6, 0, 0);
                openCardButton.Click += new System.Windows.RoutedEventHandler(card.EditItemAndRefresh);
                editButton = openCardButton;
            }

            System.Windows.Controls.Grid root = new System.Windows.Controls.Grid
            {
                Background = System.Windows.Media.Brushes.White
            };
            // Row 0 holds the content, and the auto-height row 1 holds the optional edit button.
            root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
            root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            System.Windows.Documents.TextElement.SetFontFamily(root, FormKit.UiFont());
            tabs.FontFamily = FormKit.UiFont();
            // When only the main tab exists, the body is detached from its TabItem so it can be
            // placed directly in root. A WPF element cannot have two logical parents.
            if (tabs.Items.Count == 1)
                ((System.Windows.Controls.TabItem)tabs.Items[0]).Content = null;

            root.Children.Add((tabs.Items.Count == 1) ? card.body : (System.Windows.UIElement)tabs);
            if (editButton != null)
            {
                editButton.FontFamily = FormKit.UiFont();
                editButton.Margin = new System.Windows.Thickness(12, 2, 12, 8);
                System.Windows.Controls.Grid.SetRow(editButton, 1);
                root.Children.Add(editButton);
            }

            // Hosting the WPF tree in an ElementHost lets the WinForms form show it.
            return new System.Windows.Forms.Integration.ElementHost
            {
                Child = root,
                Width = 580,
                Height = 470
            };
        }

        /// <summary>
        /// Splits text into words on spaces and line breaks and packs them into pages. A new page
        /// starts when the current page plus the next word would pass UNDO_SAVE_COOLDOWN_MS
        /// characters. Words are never split, so one long word can make a page longer than that
        /// limit. The PageNavigator keeps the pages, the current index and the text blocks that its
        /// next and previous handlers use.
        /// </summary>
        private static System.Windows.FrameworkElement BuildPagedTextView(string text)
        {
            PageNavigator navigator = new PageNavigator();
            // A null text is replaced by the empty-value text before splitting.
            string[] words = (text ?? UiStrings.EmptyValueText()).Split(new char[] { ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            navigator.pages = new List<string>();
            string page = UiStrings.EmptyValueText();
            foreach (string word in words)
            {
                if (page.Length + word.Length > UNDO_SAVE_COOLDOWN_MS && page.Length > 0)
                {
                    navigator.pages.Add(page);
                    page = UiStrings.EmptyValueText();
                }
                page = page + word + UiStrings.FieldSeparator();
            }
            // The last page is always added, so the list is never empty and pages[0] is always
            // valid.
            navigator.pages.Add(page);
            navigator.index = 0;
            System.Windows.Controls.StackPanel panel = new System.Windows.Controls.StackPanel
            {
                Margin = new System.Windows.Thickness(12.0)
            };
            navigator.value = CreateTextBlock(navigator.pages[0], 12.0, false);
            panel.Children.Add(navigator.value);
            // The pager and page counter are built only when there is more than one page.
            if (navigator.pages.Count > 1)
            {
                System.Windows.Controls.StackPanel pager = new System.Windows.Controls.StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Margin = new System.Windows.Thickness(0.0, 12.0, 0.0, 0.0)
                };
                System.Windows.Controls.Button nextButton = FormKit.SecondaryButton(UiStrings.NextPageLabel(), 90.0);
                System.Windows.Controls.Button previousButton = FormKit.SecondaryButton(UiStrings.PreviousPageLabel(), 90.0);
                PageNavigator counterOwner = navigator;
                string separator = MessageTexts.PageSeparator();
                int pageCount = navigator.pages.Count;
                // The counter label starts as the separator followed by the total page count.
                counterOwner.count = CreateTextBlock(separator + pageCount.ToString(), 11.0, false);
                nextButton.Click += new System.Windows.RoutedEventHandler(navigator.ShowNextPage);
                previousButton.Click += new System.Windows.RoutedEventHandler(navigator.ShowPreviousPage);
                pager.Children.Add(nextButton);
                pager.Children.Add(navigator.count);
                pager.Children.Add(previousButton);
                panel.Children.Add(pager);
            }
            return panel;
        }

        /// <summary>
        /// A null text becomes an empty string. Emphasized text is semibold in the text brush, and
        /// other text is normal weight in the muted brush. All text wraps.
        /// </summary>
        private static System.Windows.Controls.TextBlock CreateTextBlock(string text, double fontSize, bool emphasized = false)
        {
            return new System.Windows.Controls.TextBlock
            {
                Text = text ?? string.Empty,
                FontSize = fontSize,
                FontFamily = FormKit.UiFont(),
                FontWeight = emphasized ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
                Foreground = emphasized ? FormKit.TextBrush() : FormKit.MutedBrush(),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0.0, 2.0, 0.0, 2.0)
            };
        }

        /// <summary>
        /// Adds auto-height rows until rowIndex exists, so callers can place a card in any row. The
        /// column at columnIndex must already be defined by the caller.
        /// </summary>
        private static void AddSummaryCard(System.Windows.Controls.Grid grid, string caption, string value, int rowIndex, int columnIndex)
        {
            while (grid.RowDefinitions.Count <= rowIndex)
                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition
                {
                    Height = System.Windows.GridLength.Auto
                });
            System.Windows.Controls.StackPanel content = new System.Windows.Controls.StackPanel();
            content.Children.Add(CreateTextBlock(caption, 10.0, false));
            content.Children.Add(CreateTextBlock(value, 14.0, true));
            System.Windows.Controls.Border border = new System.Windows.Controls.Border
            {
                Child = content,
                Padding = new System.Windows.Thickness(9, 5, 9, 5),
                Margin = new System.Windows.Thickness(3.0),
                CornerRadius = new System.Windows.CornerRadius(8.0),
                Background = FormKit.SoftBackgroundBrush()
            };
            System.Windows.Controls.Grid.SetColumn(border, columnIndex);
            System.Windows.Controls.Grid.SetRow(border, rowIndex);
            grid.Children.Add(border);
        }

        /// <summary>
        /// Reads the last-price record for the unit and copies four fields from its first row. A
        /// field is copied only if the target table has that column. When the query returns no
        /// rows, the row is left unchanged.
        /// </summary>
        private static void CopyDefaultsFromDatabase(DataRow row, int itemUnitId)
        {
            using (DatabaseAccess db = new DatabaseAccess())
            {
                DataTable dataTable = new DataTable();
                db.GetData(MessageTexts.SelectLastPriceSql(), new MySqlParameter[] { new MySqlParameter(UiStrings.UnitIdParam(), itemUnitId) }, dataTable);
                if (dataTable.Rows.Count == 0)
                    return;
                string[] fieldsToCopy = new string[] { UiStrings.LastPurchasePriceField(), UiStrings.LastSalePriceField(), UiStrings.LastPurchaseDateField(), UiStrings.LastDocumentNoField() };
                foreach (string field in fieldsToCopy)
                {
                    if (row.Table.Columns.Contains(field))
                        row[field] = dataTable.Rows[0][field];
                }
            }
        }

        /// <summary>
        /// Changes one price field for one item unit. fieldIndex serves both as the BulkPriceField
        /// value and as the sale tier passed to ApplySaleTier. Every failure, including the
        /// user-facing errors thrown below, ends in MelroliaUiGuard.Report.
        /// </summary>
        private void ApplyBulkPriceUpdate(DataRow row, int itemUnitId, int fieldIndex)
        {
            try
            {
                // Without price-edit permission the method returns silently.
                if (!HasPriceEditPermission())
                    return;
                BulkPriceField field = (BulkPriceField)fieldIndex;
                string column = BulkPriceUpdateService.FieldColumn(field);
                decimal currentPrice;
                using (DatabaseAccess db = new DatabaseAccess())
                    currentPrice = Convert.ToDecimal(db.ExecuteScalar(UiStrings.SelectPricePrefixSql() + column + MessageTexts.StockSalePriceSelectFrom(),
                        new MySqlParameter[] { new MySqlParameter(UiStrings.ItemUnitIdParam(), itemUnitId) }));
                // The flyout is closed at once before the dialog opens. If no flyout exists,
                // nothing happens.
                flyDetails?.HideImmediately();
                string input = MelroliaDialogs.Ask(this, MessageTexts.ChangeBulkPriceDialogTitle(), MessageTexts.DialogBulkPriceFieldTitlePrefix() + BulkPriceUpdateService.FieldCaption(field) + UiStrings.ArabicWordsSeparator() + GetTextCell(row, UiStrings.ItemNameField(), UiStrings.EmptyValueText()), currentPrice.ToString(UiStrings.DecimalNumberFormat(), CultureInfo.InvariantCulture), UiStrings.MonetaryAmountLabel());
                // A null input means the dialog was cancelled, and nothing changes.
                if (input == null)
                    return;
                // Input that is not a valid decimal or is negative, such as -5, is raised as a
                // user-facing error and never sent to the service.
                if (!FormKit.TryParseStrictDecimal(input, out decimal newPrice) || newPrice < 0m)
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(MessageTexts.NewSalePriceMustBeValid()));
                // The request is limited to this one unit and this one field. The new value is
                // sent as an absolute price together with the price read above.
                BulkPriceResult result = new BulkPriceUpdateService().Execute(new BulkPriceRequest
                {
                    Fields = new List<BulkPriceField> { field },
                    OnlyItemUnitIds = new List<int> { itemUnitId },
                    AbsoluteSalePrice = newPrice,
                    ExpectedSalePrice = currentPrice,
                    Scope = new BulkPriceScope { DefaultUnitOnly = false, DisplayText = MessageTexts.ChangeBulkPriceDialogScopeText() }
                });
                if (!result.Success)
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(result.Message));
                // The row is updated only after the service reports success. After that the tier
                // is reapplied and the details panel is rebuilt from the row.
                row[column] = newPrice;
                ApplySaleTier(row, itemUnitId, fieldIndex);
                PopulateDetailsPanel(row);
                MelroliaDialogs.Success(this, MessageTexts.BulkPriceChanged());
            }
            catch (Exception ex)
            {
                MelroliaUiGuard.Report(ex, MessageTexts.OperationFailed(), UiStrings.ItemFormKey(), MessageTexts.OperationFailedHint(), MelroliaErrorCategory.Ui, MelroliaErrorSeverity.Error);
            }
        }
    }
}
