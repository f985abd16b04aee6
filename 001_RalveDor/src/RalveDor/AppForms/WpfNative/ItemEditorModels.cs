/*
 * Defines the editable rows and view models behind an item editor: units with barcodes, prices and
 * serial policy, per-store quantities, compositions with component lines, and scale settings.
 * Unit, composition and line types raise PropertyChanged so WPF bindings refresh. Several setters
 * also raise change for values derived from the same fields, such as SerialPolicyMode or
 * LineTotalCost. Unit and store rows carry a RowState that MarkTouched moves from Unchanged to
 * Modified, while AcceptLoadedState and LoadSerialPolicy set state without that marking.
 * Compositions and their lines report edits through a ChangedCallback delegate instead of a row
 * state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// Id and name pair for lookup lists. ToString returns Name, so a list control that shows the
    /// object without a display member shows the name.
    /// </summary>
    public sealed class ItemEditorLookupItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public override string ToString() => Name;
    }

    /// <summary>
    /// One unit of an item. Price, factor and barcode setters always notify, even for an unchanged
    /// value, and never call MarkTouched. The default, serial and warranty-month setters return
    /// early on an equal value and mark the row touched only on a real change.
    /// </summary>
    public sealed class ItemEditorUnitRow : INotifyPropertyChanged
    {
        private string _primaryBarcode;
        private decimal _unitFactor = 1;
        private decimal _purPrice;
        private decimal _salePrice1;
        private decimal _salePrice2;
        private decimal _salePrice3;
        private decimal _salePrice4;
        private bool _isDefault;
        private bool _tracksSerial;
        /// <summary>
        /// Both required flags start true. A fresh row that only has TracksSerial set to true
        /// therefore reports SerialPolicyMode 4.
        /// </summary>
        private bool _serialReqIn = true;
        private bool _serialReqOut = true;
        private int _warrantyMonths;
        private int _warrantyPolicyId;

        public int ItemUnitId { get; set; }
        public ItemEditRowState RowState { get; set; }
        public int UnitId { get; set; }
        public string UnitName { get; set; }
        public string PrimaryBarcode
        {
            get => _primaryBarcode;
            set
            {
                _primaryBarcode = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PrimaryBarcode)));
            }
        }
        public decimal UnitFactor
        {
            get => _unitFactor;
            set
            {
                _unitFactor = value;
                RaisePriceChanged(nameof(UnitFactor));
            }
        }
        public decimal PurPrice
        {
            get => _purPrice;
            set
            {
                _purPrice = value;
                RaisePriceChanged(nameof(PurPrice));
            }
        }
        public decimal SalePrice1
        {
            get => _salePrice1;
            set
            {
                _salePrice1 = value;
                RaisePriceChanged(nameof(SalePrice1));
            }
        }
        public decimal SalePrice2
        {
            get => _salePrice2;
            set
            {
                _salePrice2 = value;
                RaisePriceChanged(nameof(SalePrice2));
            }
        }
        public decimal SalePrice3
        {
            get => _salePrice3;
            set
            {
                _salePrice3 = value;
                RaisePriceChanged(nameof(SalePrice3));
            }
        }
        public decimal SalePrice4
        {
            get => _salePrice4;
            set
            {
                _salePrice4 = value;
                RaisePriceChanged(nameof(SalePrice4));
            }
        }
        public string Color { get; set; }
        public string Size { get; set; }

        public bool IsDefault
        {
            get => _isDefault;
            set
            {
                if (_isDefault == value) return;
                _isDefault = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDefault)));
                // Because of the early return above, the row is marked only for a real change, and
                // marking happens after the notification.
                MarkTouched();
            }
        }
        public bool TracksSerial
        {
            get => _tracksSerial;
            set
            {
                if (_tracksSerial == value) return;
                _tracksSerial = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TracksSerial)));
                // SerialPolicyMode is computed from the three serial flags, so each of their
                // setters also announces it.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SerialPolicyMode)));
                MarkTouched();
            }
        }
        public bool SerialRequiredOnIn
        {
            get => _serialReqIn;
            set
            {
                if (_serialReqIn == value) return;
                _serialReqIn = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SerialRequiredOnIn)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SerialPolicyMode)));
                MarkTouched();
            }
        }
        public bool SerialRequiredOnOut
        {
            get => _serialReqOut;
            set
            {
                if (_serialReqOut == value) return;
                _serialReqOut = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SerialRequiredOnOut)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SerialPolicyMode)));
                MarkTouched();
            }
        }

        /// <summary>
        /// Packs the three serial flags into one number: 0 is not tracked, 1 is tracked with no
        /// requirement, 2 is required on in only, 3 is required on out only, and 4 is required both
        /// ways. When tracking is off, the getter returns 0 whatever the required flags hold.
        /// </summary>
        public int SerialPolicyMode
        {
            get
            {
                if (!_tracksSerial) return 0;
                if (_serialReqIn && _serialReqOut) return 4;
                if (_serialReqIn) return 2;
                if (_serialReqOut) return 3;
                return 1;
            }
            set
            {
                // Values outside 0 to 4 become 0. For example, 3 gives tracks true, reqIn false
                // and reqOut true. Mode 0 clears all three flags, whereas setting TracksSerial to
                // false leaves the required flags as they were.
                int mode = value < 0 || value > 4 ? 0 : value;
                bool tracks = mode != 0;
                bool reqIn = mode == 2 || mode == 4;
                bool reqOut = mode == 3 || mode == 4;
                // Nothing is raised or marked when the decoded flags equal the current ones.
                if (_tracksSerial == tracks && _serialReqIn == reqIn && _serialReqOut == reqOut)
                    return;
                _tracksSerial = tracks;
                _serialReqIn = reqIn;
                _serialReqOut = reqOut;
                // All three fields are written before any event fires, so handlers see a
                // consistent set. All four names are raised because each one may have changed.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TracksSerial)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SerialRequiredOnIn)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SerialRequiredOnOut)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SerialPolicyMode)));
                MarkTouched();
            }
        }

        public int WarrantyMonths
        {
            get => _warrantyMonths;
            set
            {
                if (_warrantyMonths != value)
                {
                    _warrantyMonths = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WarrantyMonths)));
                    MarkTouched();
                }
            }
        }

        /// <summary>
        /// Unlike WarrantyMonths, a change here raises PropertyChanged but does not call
        /// MarkTouched.
        /// </summary>
        public int WarrantyPolicyID
        {
            get => _warrantyPolicyId;
            set
            {
                if (_warrantyPolicyId != value)
                {
                    _warrantyPolicyId = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WarrantyPolicyID)));
                }
            }
        }

        public string Notes { get; set; }
        /// <summary>
        /// This is a plain list, so adding or removing entries raises nothing. Call
        /// RaiseAlternatesChanged afterwards so bindings re-read AlternatesSummary.
        /// </summary>
        public List<ItemUnitAltBarcodeDto> Alternates { get; set; } = new List<ItemUnitAltBarcodeDto>();

        /// <summary>
        /// Returns an empty string when there are no alternates; otherwise it returns the count
        /// followed by a fixed label.
        /// </summary>
        public string AlternatesSummary => Alternates.Count == 0 ? "" : Alternates.Count + " باركود بديل";

        public event PropertyChangedEventHandler PropertyChanged;

        public void RaiseAlternatesChanged() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AlternatesSummary)));

        /// <summary>
        /// Only an Unchanged row becomes Modified. Any other state is left as it is.
        /// </summary>
        public void MarkTouched()
        {
            if (RowState == ItemEditRowState.Unchanged)
                RowState = ItemEditRowState.Modified;
        }

        /// <summary>
        /// Loads stored serial settings without touching RowState. Required flags are forced false
        /// when tracks is false, and negative warranty months become 0. For example, tracks false,
        /// requiredIn true and warranty -3 give both required flags false and 0 months. All five
        /// dependent names are then raised so bindings show the loaded values.
        /// </summary>
        public void LoadSerialPolicy(bool tracks, bool requiredIn, bool requiredOut, int warrantyMonths)
        {
            _tracksSerial = tracks;
            _serialReqIn = tracks && requiredIn;
            _serialReqOut = tracks && requiredOut;
            _warrantyMonths = Math.Max(0, warrantyMonths);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TracksSerial)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SerialRequiredOnIn)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SerialRequiredOnOut)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SerialPolicyMode)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WarrantyMonths)));
        }

        /// <summary>
        /// Sets RowState directly, with none of the Unchanged-only rule that MarkTouched applies.
        /// </summary>
        public void AcceptLoadedState(ItemEditRowState state)
        {
            RowState = state;
        }

        /// <summary>
        /// Raises PropertyChanged for the given name only, so price and factor edits leave RowState
        /// unchanged.
        /// </summary>
        private void RaisePriceChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Quantities for one item unit in one store, held as plain properties with no change
    /// notification. An edit is recorded only when code calls MarkTouched, which follows the same
    /// Unchanged-to-Modified rule as the unit row.
    /// </summary>
    public sealed class ItemEditorStoreRow
    {
        public int StoreId { get; set; }
        public int ItemUnitId { get; set; }
        public ItemEditRowState RowState { get; set; }
        public decimal OpeningQty { get; set; }
        public decimal OriginalOpeningQty { get; set; }
        public decimal CurrentQty { get; set; }
        public decimal MinQty { get; set; }
        public decimal MaxQty { get; set; }
        public decimal ReorderQty { get; set; }

        public void MarkTouched()
        {
            if (RowState == ItemEditRowState.Unchanged)
                RowState = ItemEditRowState.Modified;
        }
    }

    /// <summary>
    /// Header of one composition, with its component Lines. Every property setter here ignores
    /// equal values; on a change it raises PropertyChanged and then invokes ChangedCallback. Most
    /// string setters store null as empty, so null and empty compare equal.
    /// </summary>
    public sealed class ItemEditorCompositionVm : INotifyPropertyChanged
    {
        private string _pickerCaption = "";
        private string _saleVariantCode = "";
        private string _saleVariantBarcode = "";
        private decimal _bundleSalePrice;
        private ItemCompositionMode _mode = ItemCompositionMode.Bundle;
        private int _parentItemUnitId;
        private string _name = "";
        private decimal _outputQty = 1;
        private bool _isActive = true;

        /// <summary>
        /// CompositionId and HeaderNotes are public fields, so writing them directly raises no
        /// event and skips ChangedCallback. BundleNote is the notifying way to change HeaderNotes.
        /// </summary>
        public long CompositionId;
        public string HeaderNotes;

        /// <summary>HeaderNotes as the bundles grid binds it (the note column).</summary>
        public string BundleNote
        {
            get => HeaderNotes;
            set
            {
                if (HeaderNotes != value)
                {
                    HeaderNotes = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BundleNote)));
                    ChangedCallback?.Invoke();
                }
            }
        }
        /// <summary>
        /// Invoked after each real change of a header property; when it is null, nothing is called.
        /// Adding or removing Lines does not go through it.
        /// </summary>
        public Action ChangedCallback;
        public ObservableCollection<ItemEditorCompositionLineVm> Lines { get; } = new ObservableCollection<ItemEditorCompositionLineVm>();

        public string PickerCaption
        {
            get => _pickerCaption;
            set
            {
                string v = value ?? "";
                if (_pickerCaption != v)
                {
                    _pickerCaption = v;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PickerCaption)));
                    ChangedCallback?.Invoke();
                }
            }
        }

        public string SaleVariantCode
        {
            get => _saleVariantCode;
            set
            {
                string v = value ?? "";
                if (_saleVariantCode != v)
                {
                    _saleVariantCode = v;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SaleVariantCode)));
                    ChangedCallback?.Invoke();
                }
            }
        }

        public string SaleVariantBarcode
        {
            get => _saleVariantBarcode;
            set
            {
                string v = value ?? "";
                if (_saleVariantBarcode != v)
                {
                    _saleVariantBarcode = v;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SaleVariantBarcode)));
                    ChangedCallback?.Invoke();
                }
            }
        }

        public decimal BundleSalePrice
        {
            get => _bundleSalePrice;
            set
            {
                if (_bundleSalePrice != value)
                {
                    _bundleSalePrice = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BundleSalePrice)));
                    ChangedCallback?.Invoke();
                }
            }
        }

        public ItemCompositionMode Mode
        {
            get => _mode;
            set
            {
                if (_mode != value)
                {
                    _mode = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Mode)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ModeId)));
                    ChangedCallback?.Invoke();
                }
            }
        }

        /// <summary>
        /// Integer view of Mode. The setter maps 2 to Variant and every other value, including
        /// out-of-range ones, to Bundle. Like the Mode setter, it raises both Mode and ModeId.
        /// </summary>
        public int ModeId
        {
            get => (int)_mode;
            set
            {
                ItemCompositionMode next = value == 2 ? ItemCompositionMode.Variant : ItemCompositionMode.Bundle;
                if (_mode != next)
                {
                    _mode = next;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Mode)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ModeId)));
                    ChangedCallback?.Invoke();
                }
            }
        }

        public int ParentItemUnitId
        {
            get => _parentItemUnitId;
            set
            {
                if (_parentItemUnitId != value)
                {
                    _parentItemUnitId = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ParentItemUnitId)));
                    ChangedCallback?.Invoke();
                }
            }
        }

        public string Name
        {
            get => _name;
            set
            {
                string v = value ?? "";
                if (_name != v)
                {
                    _name = v;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
                    ChangedCallback?.Invoke();
                }
            }
        }

        public decimal OutputQty
        {
            get => _outputQty;
            set
            {
                if (_outputQty != value)
                {
                    _outputQty = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OutputQty)));
                    ChangedCallback?.Invoke();
                }
            }
        }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActive)));
                    ChangedCallback?.Invoke();
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// One component line of a composition. Changes to ComponentItemUnitId, Qty, WastePct and
    /// IsFree invoke ChangedCallback. UnitCost and ComponentDisplay only raise PropertyChanged, and
    /// ComponentDisplay raises even when its value is unchanged. The public fields raise nothing
    /// when written.
    /// </summary>
    public sealed class ItemEditorCompositionLineVm : INotifyPropertyChanged
    {
        public int SortOrder;
        public int PricingMode;
        public decimal LineDiscountPct;
        public decimal LineDiscountValue;
        public Action ChangedCallback;

        private int _componentItemUnitId;
        private string _componentDisplay = "";
        private decimal _qty = 1;
        private decimal _wastePct;
        private decimal _unitCost;
        private bool _isFree;

        public int ComponentItemUnitId
        {
            get => _componentItemUnitId;
            set
            {
                if (_componentItemUnitId != value)
                {
                    _componentItemUnitId = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ComponentItemUnitId)));
                    ChangedCallback?.Invoke();
                }
            }
        }

        public string ComponentDisplay
        {
            get => _componentDisplay;
            set
            {
                _componentDisplay = value ?? "";
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ComponentDisplay)));
            }
        }

        public decimal Qty
        {
            get => _qty;
            set
            {
                if (_qty == value) return;
                _qty = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Qty)));
                // LineTotalCost depends on quantity, so it is raised as well; WastePct and
                // UnitCost do the same.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LineTotalCost)));
                ChangedCallback?.Invoke();
            }
        }

        public decimal WastePct
        {
            get => _wastePct;
            set
            {
                if (_wastePct == value) return;
                _wastePct = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WastePct)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LineTotalCost)));
                ChangedCallback?.Invoke();
            }
        }

        public decimal UnitCost
        {
            get => _unitCost;
            set
            {
                if (_unitCost == value) return;
                _unitCost = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UnitCost)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LineTotalCost)));
            }
        }

        /// <summary>
        /// Line cost including waste: quantity × (1 + waste percent / 100) × unit cost, rounded to
        /// 2 decimals with midpoints away from zero. Negative inputs count as 0. For example, qty
        /// 2, waste 10 and cost 5 give 2 × 1.1 × 5 = 11.00; qty 1, waste 0 and cost 2.345 give
        /// 2.35; a negative qty gives 0.
        /// </summary>
        public decimal LineTotalCost
        {
            get
            {
                decimal q = _qty > 0 ? _qty : 0m;
                decimal rate = (_wastePct > 0 ? _wastePct : 0m) / 100m;
                return Math.Round(q * (1m + rate) * (_unitCost > 0 ? _unitCost : 0m), 2, MidpointRounding.AwayFromZero);
            }
        }

        public bool IsFree
        {
            get => _isFree;
            set
            {
                if (_isFree == value) return;
                _isFree = value;
                // Keeps PricingMode in step: 1 when free, 0 otherwise. Writing PricingMode
                // directly neither updates IsFree nor raises anything.
                PricingMode = _isFree ? 1 : 0;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFree)));
                ChangedCallback?.Invoke();
            }
        }

        public string Notes { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Scale settings for one item unit, held as plain properties with no notification or row
    /// state. AllowManualSale starts true, while IsActive starts false.
    /// </summary>
    public sealed class ItemEditorScaleRow
    {
        public int ItemUnitId { get; set; }
        public int ScaleProfileId { get; set; }
        public string ScalePlu { get; set; }
        public string LabelPrintName { get; set; }
        public bool AcceptScaleLabel { get; set; }
        public bool PreventMergeLines { get; set; }
        public int PriceSource { get; set; }
        public bool AllowManualSale { get; set; } = true;
        public bool IsActive { get; set; }
        public string Notes { get; set; }
    }
}
