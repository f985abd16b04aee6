/*
 * Builds and runs the item editor's measure card, which handles buying, selling and stocking an
 * item by area or length instead of by piece. CreateMeasureCard must run first: it creates every
 * control, stores them in fields and wires their events, and the other methods return early while
 * those fields are still null. LoadFromAggregate fills the controls from _aggregate.Measure and
 * the visible unit rows. During the load, _msBinding stays true so that the change handlers skip
 * their recalculations. SaveToAggregate writes a new ItemMeasureSpecDto back. UpdateCardVisibility
 * and SetInputsEditable decide whether the card is shown and which inputs can be edited.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalveDor;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;

namespace ItemEditor
{
    internal sealed partial class ItemEditorControl : UserControl
    {
        /// <summary>يبني بطاقة التعامل الحجمي.</summary>
        private UIElement CreateMeasureCard()
        {
            var stack = new StackPanel();
            // Besides being the master switch, this checkbox serves as the "card was built"
            // marker: several methods treat a null _msEnabled as "nothing to do".
            _msEnabled = FormKit.Check("تعامل حجمي: هذه المادة تشتريها أو تبيعها بالقياس (بدل القطعة/الكرتون/الطبقة)");
            _msEnabled.FontWeight = System.Windows.FontWeights.SemiBold;
            _msEnabled.Checked += (_, __) => UpdateBodyVisibility();
            _msEnabled.Unchecked += (_, __) => UpdateBodyVisibility();
            stack.Children.Add(_msEnabled);

            _msBody = new StackPanel();
            stack.Children.Add(_msBody);

            // الصف: النوع | الطول | العرض (يُخفى في الطولي) | المقاس القياسي
            var grid = new Grid();
            // A 4×4 grid of equal-width columns: dimensions, per-piece measure and override, pack
            // sizes, and the four sale prices.
            for (var i = 0; i < 4; i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (var i = 0; i < 4; i++) grid.RowDefinitions.Add(new RowDefinition());

            // Sets the margin, top alignment and optional column span, then positions the element
            // in the grid. It returns the element so a caller can keep it, as is done for the
            // width field, which is later hidden for length items.
            FrameworkElement Place(FrameworkElement el, int row, int col, int span = 1)
            {
                el.Margin = new Thickness(4);
                el.VerticalAlignment = VerticalAlignment.Top;
                if (span > 1) Grid.SetColumnSpan(el, span);
                grid.Children.Add(el);
                Grid.SetRow(el, row);
                Grid.SetColumn(el, col);
                return el;
            }

            Place(FormKit.ComboField("النوع", out _msKind), 0, 0);
            // Kind ids are 1 for area and 2 for length; GetSelectedKind maps 2 to Length and every
            // other value to Area.
            _msKind.ItemsSource = new List<LookupOption> { new LookupOption { Id = 1, Name = "مساحة" }, new LookupOption { Id = 2, Name = "طول" } };
            _msKind.SelectedValue = 1;
            _msKind.SelectionChanged += (_, __) => UpdateKindDependentFields();

            Place(FormKit.Field("الطول (سم)", out _msLength), 0, 1);
            _msWidthField = Place(FormKit.Field("العرض (سم)", out _msWidth), 0, 2);
            Place(FormKit.ComboField("مقاس قياسي", out _msPreset), 0, 3);
            _msPreset.ItemsSource = MeasurePresets;
            _msPreset.ToolTip = "express arbitrary dimensions";
            // A preset writes into the length and width boxes, and their TextChanged handlers
            // below then recompute the per-piece measure.
            _msPreset.SelectionChanged += (_, __) => ApplyPresetToFields();
            _msLength.TextChanged += (_, __) => UpdateKindDependentFields();
            _msWidth.TextChanged += (_, __) => UpdateKindDependentFields();

            Place(FormKit.Field("السماكة (مم)", out _msThickness), 1, 0);
            Place(FormKit.Field("المقاس المعتمد (م²/م)", out _msPerPiece), 1, 1);
            // The derived measure is read-only until the override box is checked.
            _msPerPiece.IsReadOnly = true;
            _msPerPiece.TextChanged += (_, __) => UpdateMeasureSummary();
            _msOverride = FormKit.Check("تعديل المقاس (للابتلاء / تأكيد الكرتونة)");
            _msOverride.ToolTip = "operator override reason";
            _msOverride.Checked += (_, __) => { _msPerPiece.IsReadOnly = false; UpdateMeasureSummary(); };
            // Unchecking the override makes the box read-only again and recomputes the value from
            // the dimensions, so a manually typed value is overwritten.
            _msOverride.Unchecked += (_, __) => { _msPerPiece.IsReadOnly = true; UpdateKindDependentFields(); };
            Place(WrapCheckBox(_msOverride), 1, 2, 2);

            Place(FormKit.Field("وحدات الكرتون", out _msPiecesPerCarton), 2, 0);
            Place(FormKit.ComboField("الكرتونة تباع كـ", out _msCartonUnit), 2, 1);
            Place(FormKit.Field("كراتين لكل طبقة", out _msCartonsPerPallet), 2, 2);
            Place(FormKit.ComboField("الطبقة تباع كـ", out _msPalletUnit), 2, 3);
            _msPiecesPerCarton.TextChanged += (_, __) => UpdateMeasureSummary();
            _msCartonsPerPallet.TextChanged += (_, __) => UpdateMeasureSummary();

            Place(FormKit.Field("سعر البيع (1)", out _msPrice1), 3, 0);
            Place(FormKit.Field("سعر البيع (2)", out _msPrice2), 3, 1);
            Place(FormKit.Field("سعر البيع (3)", out _msPrice3), 3, 2);
            Place(FormKit.Field("سعر البيع (4)", out _msPrice4), 3, 3);
            foreach (var tb in new[] { _msPrice1, _msPrice2, _msPrice3, _msPrice4 }) tb.TextChanged += (_, __) => UpdateMeasureSummary();

            // قاعدة الجرد — واسمها ظاهر.
            var baseField = FormKit.ComboField("جرد المادة بـ", out _msInventoryBase);
            // Id 0 stocks the item by piece and id 1 by measure; changing it writes the spec to
            // the aggregate straight away.
            _msInventoryBase.ItemsSource = new List<LookupOption> { new LookupOption { Id = 0, Name = "القطعة" }, new LookupOption { Id = 1, Name = "المقاس" } };
            _msInventoryBase.SelectedValue = 0;
            _msInventoryBase.SelectionChanged += (_, __) => SaveToAggregate();
            _msBody.Children.Add(baseField);

            _msFixBase = FormKit.PrimaryButton("تصحيح نسبة الطبقة للمقاس", 250);
            // Forces the inventory base to measure before rebuilding units and prices, so
            // SaveUnitsAndPrices sees the new base.
            _msFixBase.Click += (_, __) => { _msInventoryBase.SelectedValue = 1; SaveUnitsAndPrices(true); };
            _msBody.Children.Add(_msFixBase);

            _msBody.Children.Add(grid);

            var bottom = new Grid();
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _msCostField = FormKit.Field("سعر الشراء (إظهار فقط)", out _msCost);
            _msCostField.Margin = new Thickness(4);
            bottom.Children.Add(_msCostField);
            _msSellLoose = FormKit.Check("بيع جزئي (كسور المقاس)");
            _msSellLoose.IsChecked = true;
            // These handlers are skipped while loading, so the rebuild only happens when the user
            // toggles the box.
            _msSellLoose.Checked += (_, __) => { if (!_msBinding) RefreshEditing(); };
            _msSellLoose.Unchecked += (_, __) => { if (!_msBinding) RefreshEditing(); };
            var loose = WrapCheckBox(_msSellLoose);
            loose.Margin = new Thickness(4);
            Grid.SetColumn(loose, 1);
            bottom.Children.Add(loose);
            _msApply = FormKit.PrimaryButton("ضبط الوحدات من الأسعار", 210);
            _msApply.ToolTip = "ضبط الوحدات من السعر";
            _msApply.Margin = new Thickness(4, 22, 4, 4);
            _msApply.VerticalAlignment = VerticalAlignment.Top;
            _msApply.Click += (_, __) => SaveUnitsAndPrices(true);
            Grid.SetColumn(_msApply, 2);
            bottom.Children.Add(_msApply);
            _msBody.Children.Add(bottom);

            _msSummary = new TextBlock();
            var summaryBar = FormKit.InfoBar(_msSummary);
            summaryBar.Margin = new Thickness(4, 8, 4, 0);
            _msBody.Children.Add(summaryBar);

            _msConfirmPacks = FormKit.PrimaryButton("تأكيد قياس الكرتونة والطبقة من المستودع", 210);
            _msConfirmPacks.ToolTip = "اعتماد وحدات الكرتون والطبقة بعد قياسها فعلياً في المستودع";
            _msConfirmPacks.Margin = new Thickness(4, 8, 4, 0);
            _msConfirmPacks.Visibility = Visibility.Collapsed;
            _msConfirmPacks.Click += (_, __) => ConfirmLegacyPacks();
            _msBody.Children.Add(_msConfirmPacks);

            _measureCard = CreateSectionCard("تعامل حجمي — البيع والشراء والجرد بالقياس لا بالقطعة", stack);
            // Syncs the body's visibility with the initial checkbox state before the card is
            // returned.
            UpdateBodyVisibility();
            return _measureCard;
        }

        /// <summary>يعبّئ البطاقة من التجميعة (وضع التحميل).</summary>
        private void LoadFromAggregate()
        {
            if (_msEnabled == null) return; // غير مزروعة — لا شيء
            // Setting control values below fires their change handlers; the flag makes those
            // handlers skip their recalculation, and finally clears it even if loading throws.
            _msBinding = true;
            try
            {
                RefreshUnitChoices();
                var measure = _aggregate.Measure ?? new ItemMeasureSpecDto();
                // مادة جديدة غير مفعّلة القياس: تُهيّأ مفعّلة تلقائياً لنشاط البلاط.
                var measureOn = measure.Enabled;
                // A new item whose spec is off starts with the box checked when the tiles business
                // type is selected and the measure module gate is enabled. Only the checkbox
                // changes: baseIsMeasure and the loose-sale default still read the stored
                // measure.Enabled.
                if (_isNewItem && !measure.Enabled
                    && MelroliaBusinessTypeService.IsSelected(MelroliaBusinessType.Tiles)
                    && RalveDor.AppClasses.Items.Measure.MeasureModuleGate.IsEnabled())
                {
                    measureOn = true;
                }
                _msEnabled.IsChecked = measureOn;
                // Any stored kind other than 2 is shown as area.
                _msKind.SelectedValue = measure.Kind == 2 ? 2 : 1;
                // Zero or negative stored dimensions show the empty-value text instead of 0.
                _msLength.Text = measure.LengthCm > 0m ? FormatQuantity(measure.LengthCm) : Localization2.UiStrings.EmptyValueText();
                _msWidth.Text = measure.WidthCm.GetValueOrDefault() > 0m ? FormatQuantity(measure.WidthCm.Value) : Localization2.UiStrings.EmptyValueText();
                _msThickness.Text = measure.ThicknessMm.GetValueOrDefault() > 0m ? FormatQuantity(measure.ThicknessMm.Value) : Localization2.UiStrings.EmptyValueText();
                _msOverride.IsChecked = measure.MeasureOverridden;
                _msPerPiece.IsReadOnly = !measure.MeasureOverridden;
                _msPerPiece.Text = measure.MeasurePerPiece > 0m ? FormatQuantity(measure.MeasurePerPiece) : Localization2.UiStrings.EmptyValueText();
                _msPreset.SelectedIndex = -1;

                // Depends on the checkbox set above: when it is checked, a unit named as a measure
                // unit is preferred as the smallest unit.
                var smallestUnit = FindDefaultUnitRow();
                // Visible selectable units sorted by factor. The smallest is treated as the carton
                // and the largest as the pallet, but a pallet exists only when there are at least
                // two units.
                var ladder = GetVisibleUnitRows().Where(IsSelectableUnitRow).OrderBy(u => u.UnitFactor).ToList();
                var cartonUnit = ladder.FirstOrDefault();
                var palletUnit = ladder.Count > 1 ? ladder[ladder.Count - 1] : null;

                // The inventory base counts as measure only when the spec is enabled and the
                // smallest unit carries a measure unit name.
                var baseIsMeasure = measure.Enabled && smallestUnit != null
                                    && MeasureCalculator.IsMeasureUnitName(smallestUnit.UnitName);
                _msInventoryBase.SelectedValue = baseIsMeasure ? 1 : 0;

                // Unit factors count measure units when the base is measure, so one base unit
                // equals 1; otherwise they count pieces. Piece base: carton factor 6 with 0.36 per
                // piece gives 6×0.36/0.36 = 6 pieces. Measure base: carton factor 1.44 gives
                // 1.44×1/0.36 = 4 pieces.
                var perMj = baseIsMeasure ? 1m : measure.MeasurePerPiece;
                _msPiecesPerCarton.Text = cartonUnit != null && measure.MeasurePerPiece > 0m
                                              ? FormatQuantity(cartonUnit.UnitFactor * perMj / measure.MeasurePerPiece)
                                              : Localization2.UiStrings.EmptyValueText();
                // Cartons per pallet is the ratio of the factors, for example 288/6 = 48. A zero
                // carton factor leaves the box empty rather than dividing by zero.
                _msCartonsPerPallet.Text = cartonUnit != null && palletUnit != null && cartonUnit.UnitFactor > 0m
                                              ? FormatQuantity(palletUnit.UnitFactor / cartonUnit.UnitFactor)
                                              : Localization2.UiStrings.EmptyValueText();
                if (cartonUnit != null) _msCartonUnit.SelectedValue = cartonUnit.UnitId;
                if (palletUnit != null) _msPalletUnit.SelectedValue = palletUnit.UnitId;

                var reference = perMj;
                // Prices come from the smallest unit and are converted with the same reference as
                // the pack sizes; a missing unit shows a price of 0.
                _msPrice1.Text = FormatPerUnitPrice(smallestUnit?.SalePrice1 ?? 0m, reference);
                _msPrice2.Text = FormatPerUnitPrice(smallestUnit?.SalePrice2 ?? 0m, reference);
                _msPrice3.Text = FormatPerUnitPrice(smallestUnit?.SalePrice3 ?? 0m, reference);
                _msPrice4.Text = FormatPerUnitPrice(smallestUnit?.SalePrice4 ?? 0m, reference);
                _msCost.Text = FormatPerUnitPrice(smallestUnit?.PurPrice ?? 0m, reference);

                _msLegacyNotice = BuildLegacyNotice();
                // For an enabled spec, loose sale is on when no rounding unit is stored (null or
                // 0); otherwise it comes from a setting that defaults to true.
                _msSellLoose.IsChecked = measure.Enabled
                    ? !measure.SaleRoundItemUnitId.HasValue || measure.SaleRoundItemUnitId.Value == 0
                    : MelroliaSettingsService.GetBool(Localization2.UiStrings.hEN(), true);
            }
            finally
            {
                _msBinding = false;
            }
            // Runs after binding ends, so the summary and per-piece recalculation happen once,
            // with every field already loaded.
            UpdateBodyVisibility();
            UpdateKindDependentFields();
        }

        private void RefreshEditing()
        {
            // Rebuilds units and prices without the explicit-apply flag, and only while the
            // measure box is checked and the card is visible.
            if (_msEnabled == null || _msEnabled.IsChecked != true || !IsMeasureCardVisible()) return;
            SaveUnitsAndPrices(false);
        }

        /// <summary>يحفظ البطاقة في التجميعة — يُستدعى وقت الحفظ.</summary>
        private void SaveToAggregate()
        {
            if (_msEnabled == null) return;
            // A spec counts as enabled only when the box is checked and the card is visible.
            var on = _msEnabled.IsChecked == true && IsMeasureCardVisible();
            var spec = new ItemMeasureSpecDto { Enabled = on };
            if (!on)
            {
                // البطاقة مخفية والمادة مفعّلة القياس → لا تمسح مواصفاتها الموجودة.
                // البطاقة ظاهرة → يُحفظ التعطيل صريحاً.
                if (!IsMeasureCardVisible() && _aggregate.Measure != null && _aggregate.Measure.Enabled) return;
                _aggregate.Measure = spec;
                return;
            }
            var kind = GetSelectedKind();
            spec.Kind = (int)kind;
            spec.LengthCm = ParseDecimal(_msLength.Text);
            // Width is stored only for area items, and thickness is stored as null when it is zero
            // or less.
            spec.WidthCm = kind == MeasureKind.Area ? ParseDecimal(_msWidth.Text) : (decimal?)null;
            var thickness = ParseDecimal(_msThickness.Text);
            spec.ThicknessMm = thickness > 0m ? thickness : (decimal?)null;
            spec.MeasureOverridden = _msOverride.IsChecked == true;
            spec.MeasurePerPiece = ComputeMeasurePerPiece();
            // With loose sale off, the rounding unit is the visible unit with the smallest factor
            // that passes IsSelectableUnitRow2, or null when none does; with loose sale on it
            // stays unset.
            if (_msSellLoose.IsChecked != true)
            {
                var roundUnit = GetVisibleUnitRows().Where(IsSelectableUnitRow2).OrderBy(u => u.UnitFactor).FirstOrDefault();
                spec.SaleRoundItemUnitId = roundUnit?.ItemUnitId;
            }
            _aggregate.Measure = spec;
        }

        private void UpdateCardVisibility(int itemType)
        {
            if (_measureCard == null) return;
            var hub = false;
            try
            {
                // If the gate check throws, the error is logged as non-critical and hub stays
                // false.
                hub = RalveDor.AppClasses.Items.Measure.MeasureModuleGate.IsEnabled() && (itemType == ItemTypePolicy.Stock || itemType == ItemTypePolicy.RawMaterial);
            }
            catch (System.Exception ex)
            {
                RalveDor.Models.DaqiqErrorHandling.LogNonCritical(ex, Localization2.UiStrings.iBt(),
                    RalveDor.Models.DaqiqErrorCategory.Ui,
                    Localization2.UiStrings.aGN(), null, RalveDor.Models.DaqiqErrorSeverity.Info);
            }
            // Even with the module gate off, a stock or raw-material item whose spec is enabled
            // keeps its card visible, so its settings remain reachable.
            if (!hub)
            {
                // مادة مفعّلة القياس تبقى بطاقتها ظاهرة ولو كانت الوحدة معطّلة.
                if (_aggregate?.Measure != null && _aggregate.Measure.Enabled && (itemType == ItemTypePolicy.Stock || itemType == ItemTypePolicy.RawMaterial))
                    hub = true;
            }
            _measureCard.Visibility = hub ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SetInputsEditable(bool editing, bool canPrice, bool save)
        {
            if (_msEnabled == null) return; // غير مزروعة
            // Prices and cost are read-only unless editing; the cost field is hidden entirely
            // without price permission.
            foreach (var tb in new[] { _msPrice1, _msPrice2, _msPrice3, _msPrice4, _msCost })
                tb.IsReadOnly = !editing;
            _msCostField.Visibility = canPrice ? Visibility.Visible : Visibility.Collapsed;
            _msApply.IsEnabled = save;
            // Confirming packs requires a current permission with CanEdit, whatever the other
            // flags are.
            _msCanConfirmPacks = CurrentPermission != null && CurrentPermission.CanEdit;
            UpdateConfirmPacksButton();
        }

        private bool IsMeasureCardVisible() => _measureCard != null && _measureCard.Visibility == Visibility.Visible;

        private void UpdateBodyVisibility()
        {
            if (_msBody == null) return;
            // The summary is not refreshed while loading; LoadFromAggregate refreshes it once
            // binding has ended.
            _msBody.Visibility = _msEnabled.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            if (!_msBinding) UpdateMeasureSummary();
        }

        private MeasureKind GetSelectedKind()
        {
            var k = _msKind.SelectedValue;
            // SelectedValue holds a boxed int, so a null or non-int value falls back to Area.
            return k is int ki && ki == 2 ? MeasureKind.Length : MeasureKind.Area;
        }

        private void UpdateKindDependentFields()
        {
            if (_msKind == null) return;
            var kind = GetSelectedKind();
            _msWidthField.Visibility = kind == MeasureKind.Area ? Visibility.Visible : Visibility.Collapsed;
            _msPreset.IsEnabled = kind == MeasureKind.Area;
            ((TextBlock)((StackPanel)_msPerPiece.Parent).Children[0]).Text = Localization2.UiStrings.iBU()
                                                    + MeasureCalculator.Symbol(kind) + Localization2.UiStrings.EU();
            // The derived value is recomputed only outside loading and when no override is active;
            // a non-positive result shows the empty-value text.
            if (!_msBinding && _msOverride.IsChecked != true)
                _msPerPiece.Text = (MeasureCalculator.MeasurePerPiece(kind, ParseDecimal(_msLength.Text), kind == MeasureKind.Area ? ParseDecimal(_msWidth.Text) : (decimal?)null)) is var v && v > 0m
                    ? FormatQuantity(v) : Localization2.UiStrings.EmptyValueText();
            if (!_msBinding) UpdateMeasureSummary();
        }

        private void ApplyPresetToFields()
        {
            // Presets are strings of the form length×width, for example "60×60", which gives
            // length 60 and width 60; anything else is ignored, as are changes made during
            // loading.
            if (_msBinding || !(_msPreset.SelectedItem is string preset)) return;
            var parts = preset.Split('×');
            if (parts.Length != 2) return;
            _msLength.Text = parts[0];
            _msWidth.Text = parts[1];
        }

        private decimal ComputeMeasurePerPiece()
        {
            // Mirrors what the card shows: the typed value when overridden, otherwise the value
            // derived from the dimensions, with width only for area items.
            return _msOverride.IsChecked == true
                ? ParseDecimal(_msPerPiece.Text)
                : MeasureCalculator.MeasurePerPiece(GetSelectedKind(), ParseDecimal(_msLength.Text), GetSelectedKind() == MeasureKind.Area ? ParseDecimal(_msWidth.Text) : (decimal?)null);
        }

        private ItemEditorUnitRow FindDefaultUnitRow()
        {
            // When the box is checked, the first visible unit with a measure unit name wins;
            // otherwise, or if there is none, the first unit with factor 1 is used. The result can
            // be null.
            return (_msEnabled != null && _msEnabled.IsChecked == true
                        ? GetVisibleUnitRows().FirstOrDefault(u => MeasureCalculator.IsMeasureUnitName(u.UnitName))
                        : null)
                   ?? GetVisibleUnitRows().FirstOrDefault(u => u.UnitFactor == 1m);
        }

        /// <summary>
        /// Rows marked deleted are excluded from every unit lookup on this card.
        /// </summary>
        private IEnumerable<ItemEditorUnitRow> GetVisibleUnitRows() => _unitRows.Where(u => u.RowState != ItemEditRowState.Deleted);
    }
}
