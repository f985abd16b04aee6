/*
 * Saves a store-transfer entry and defines the data types passed around that process.
 * SaveDocumentAsync runs a fixed sequence of checks: busy state, document lock, permission, header
 * fields, lines and date. It then looks up a fiscal year on a background task, checks each line,
 * and builds a transfer through StoreTransferEntryRules.PrepareTransfer. It saves that transfer as
 * a draft on a background task and passes the outcome to ApplySaveOutcome. StoreTransferEntryLine
 * is a bindable grid row that raises PropertyChanged for its own fields and for the computed flags
 * that depend on them. The remaining classes carry a loaded document, the outcomes of save and
 * post, and data for printing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using App;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Items
{
    public sealed partial class StoreTransferEntryWpfSurface : UserControl
    {
        /// <summary>
        /// Returns true only when ApplySaveOutcome does. Every failed check shows a warning and
        /// returns false, often after marking a field error and moving focus to it. The order
        /// matters: cheap local checks run before the fiscal-year lookup, and the draft save runs
        /// last.
        /// </summary>
        public async Task<bool> SaveDocumentAsync()
        {
            // Returns false at once while another operation holds the busy flag, so a second save
            // click cannot overlap a running one.
            if (_busy) return false;
            // Commits any value still being edited, so the checks below read what the user
            // actually typed.
            CommitFocusedEditor();
            // Clears the previous issue and refreshes the info bar, so a message from an earlier
            // attempt is not shown with this one.
            _lastIssue = null;
            RefreshInfoBar();

            if (IsDocumentLocked)
            {
                ShowWarning(GetSaveTooltipText());
                return false;
            }
            if (!_canSave)
            {
                ShowWarning(Localization2.UiStrings.NoPermissionToSave());
                return false;
            }

            // Counts as an update only in edit mode with a positive id. For example, edit mode
            // with _currentTransferId 0 still saves as a new transfer.
            bool isUpdate = _isEditMode && _currentTransferId > 0;
            int kind = _kind;
            int sourceId = GetSelectedId(_cmbSource);
            int destId = GetSelectedId(_cmbDest);
            // A non-positive destination id becomes null, so destId 0 is sent as no destination.
            // Only kind 0 requires a destination below.
            int? requestedDest = destId <= 0 ? (int?)null : destId;

            // Clear previous field-level errors before re-validating
            FormKit.ClearFieldError(_cmbSource);
            FormKit.ClearFieldError(_cmbDest);
            FormKit.ClearFieldError(_txtTime);

            // Validate header fields
            if (sourceId <= 0)
            {
                FormKit.SetFieldError(_cmbSource, Messages.MessageTexts.SourceRequiredHint());
                ShowWarning(Messages.MessageTexts.SourceRequired());
                _cmbSource.Focus();
                return false;
            }
            // Kind 0 needs a destination, and the next check requires it to differ from the
            // source.
            if (kind == 0 && !requestedDest.HasValue)
            {
                FormKit.SetFieldError(_cmbDest, Messages.MessageTexts.DestRequiredHint());
                ShowWarning(Messages.MessageTexts.DestRequired());
                _cmbDest.Focus();
                return false;
            }
            // Reading .Value is valid here because the previous check already returned for kind 0
            // when no destination was set.
            if (kind == 0 && sourceId == requestedDest.Value)
            {
                FormKit.SetFieldError(_cmbDest, Messages.MessageTexts.SourceDestSameHint());
                ShowWarning(Messages.MessageTexts.SourceDestSame());
                _cmbDest.Focus();
                return false;
            }
            if (_lines.Count == 0)
            {
                ShowWarning(Messages.MessageTexts.NoLines());
                FocusSearch();
                return false;
            }

            DateTime documentDate;
            string timeError;
            // On failure, TryReadDateTime supplies the message that is shown both as the field
            // error and as the warning.
            if (!TryReadDateTime(out documentDate, out timeError))
            {
                FormKit.SetFieldError(_txtTime, timeError);
                ShowWarning(timeError);
                _txtTime.Focus();
                return false;
            }

            // Busy state is set before the lookup and cleared on both the success path and the
            // exception path, so the form never stays locked.
            SetBusy(true, Messages.MessageTexts.Saving());
            int headerFyId;
            try
            {
                // Runs the fiscal-year lookup off the UI thread. Any exception is reported as a
                // database error and ends the save.
                headerFyId = await Task.Run(() => _service.GetFiscalYearId(documentDate));
            }
            catch (Exception exception)
            {
                SetBusy(false, null);
                ReportError(exception, Messages.MessageTexts.DatabaseError(), Messages.MessageTexts.ValidationFailed(), null);
                return false;
            }
            SetBusy(false, null);

            // A non-positive id means no fiscal year was found for the document date, so the save
            // stops.
            if (headerFyId <= 0)
            {
                ShowWarning(Localization2.UiStrings.TransferFiscalYearRequired());
                return false;
            }

            // Incomplete measure lines are caught before general line validation. The first such
            // line is focused on its quantity field.
            var line = _lines.FirstOrDefault(StoreTransferEntryRules.IsMeasureIncomplete);
            if (line != null)
            {
                ShowWarning(Localization2.UiStrings.MeasureSaveBlocked());
                FocusLineField(line, Localization2.UiStrings.QuantityAltField());
                return false;
            }

                string validationError;
                StoreTransferEntryLine invalidLine;
                // ValidateLines returns both a message and the offending line. When it names a
                // line, the grid selects that line and scrolls it into view.
                if (!StoreTransferEntryRules.ValidateLines(kind, _lines, out validationError, out invalidLine))
                {
                    ShowWarning(validationError);
                    if (invalidLine != null)
                    {
                        _grid.SelectedItem = invalidLine;
                        _grid.ScrollIntoView(invalidLine);
                    }
                    return false;
                }

                // ToList passes a new list holding the same line objects, so rows added to or
                // removed from _lines later do not change this list.
                var transfer = StoreTransferEntryRules.PrepareTransfer(
                    kind,
                    sourceId,
                    requestedDest,
                    _txtNotes.Text,
                    documentDate,
                    headerFyId,
                    _lines.ToList(),
                    AppSettings2.Default.CurrentUserID,
                    isUpdate,
                    _currentTransferId,
                    _transferNo,
                    _loadedCreatedAt,
                    GetSelectedCostCenterId());

                // Captures the session counter before awaiting. If _session differs once the save
                // returns, the outcome is dropped and false is returned instead of being applied.
                int saveSession = _session;
                SetBusy(true, Messages.MessageTexts.Saving());
                StoreTransferSaveOutcome saveOutcome;
                try
                {
                    // SaveDraft runs on a thread-pool task. An exception is reported with a retry
                    // option and ends the save with false.
                    saveOutcome = await Task.Run(() => _service.SaveDraft(transfer, isUpdate));
                }
                catch (Exception exception)
                {
                    SetBusy(false, null);
                    ReportError(exception, Messages.MessageTexts.SaveFailed(), Messages.MessageTexts.Retry(), Messages.MessageTexts.SaveAction());
                    return false;
                }
                SetBusy(false, null);
                if (saveSession != _session) return false;
                return ApplySaveOutcome(saveOutcome, transfer);
        }

        private enum MessageSeverity
        {
            Info,
            Warning,
            Success,
            Error
        }
    }

    /// <summary>
    /// A grid row for one transfer line. Each setter goes through Set, and some setters also raise
    /// notifications for computed properties, so bound cells stay current.
    /// </summary>
    public sealed class StoreTransferEntryLine : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        int _lineNo;
        int _itemUnitId;
        int _itemId;
        string _itemName = string.Empty;
        string _unitName = string.Empty;
        string _barcode = string.Empty;
        decimal _qty;
        decimal _cost;
        string _notes = string.Empty;
        decimal _availQty;
        int? _toItemUnitId;
        string _toUnitName;
        decimal? _toUnitFactory;
        decimal? _fromUnitFactory;
        decimal? _resultQty;
        decimal _lineTotalCost;
        string _serialIds = string.Empty;
        string _serialStatus = string.Empty;
        bool _isLocked;
        bool _isCostLocked;
        IList<FrmStoreTransfer.ItemUnitComboItem> _targetUnits;
        MeasureItemInfo _measureInfo;
        decimal _measurePerPiece;
        decimal? _requestedMeasure;
        string _measureText = string.Empty;

        public int LineNo { get { return _lineNo; } set { Set(ref _lineNo, value, Localization2.UiStrings.LineNoField()); } }
        public int ItemUnitID { get { return _itemUnitId; } set { Set(ref _itemUnitId, value, Localization2.UiStrings.UnitIdField()); } }
        public int ItemID { get { return _itemId; } set { Set(ref _itemId, value, Localization2.UiStrings.ItemIdField()); } }
        public string ItemName { get { return _itemName; } set { Set(ref _itemName, value ?? string.Empty, Localization2.UiStrings.ItemCodeField()); } }
        public string UnitName { get { return _unitName; } set { Set(ref _unitName, value ?? string.Empty, Localization2.UiStrings.ItemNameField()); } }
        public string Barcode { get { return _barcode; } set { Set(ref _barcode, value ?? string.Empty, Localization2.UiStrings.BarcodeField()); } }
        /// <summary>
        /// IsOverBalance depends on Qty, so its notification is raised only when Qty actually
        /// changes.
        /// </summary>
        public decimal Qty { get { return _qty; } set { if (Set(ref _qty, value, Localization2.UiStrings.QuantityAltField())) RaiseChanged(Localization2.UiStrings.IsOverBalanceField()); } }
        public decimal Cost { get { return _cost; } set { Set(ref _cost, value, Localization2.UiStrings.CostField()); } }
        public string Notes { get { return _notes; } set { Set(ref _notes, value ?? string.Empty, Localization2.UiStrings.NotesField()); } }
        /// <summary>
        /// AvailQty feeds IsOverBalance in the same way as Qty.
        /// </summary>
        public decimal AvailQty { get { return _availQty; } set { if (Set(ref _availQty, value, Localization2.UiStrings.AvailQtyField())) RaiseChanged(Localization2.UiStrings.IsOverBalanceField()); } }
        public int? ToItemUnitID { get { return _toItemUnitId; } set { Set(ref _toItemUnitId, value, Localization2.UiStrings.ToItemUnitIdField()); } }
        public string ToUnitName { get { return _toUnitName; } set { Set(ref _toUnitName, value, Localization2.UiStrings.ToUnitNameField()); } }
        public decimal? ToUnitFactory { get { return _toUnitFactory; } set { Set(ref _toUnitFactory, value, Localization2.UiStrings.ToUnitFactoryField()); } }
        public decimal? FromUnitFactory { get { return _fromUnitFactory; } set { Set(ref _fromUnitFactory, value, Localization2.UiStrings.FromUnitFactoryField()); } }
        public decimal? ResultQty { get { return _resultQty; } set { Set(ref _resultQty, value, Localization2.UiStrings.ResultQtyField()); } }
        public decimal LineTotalCost { get { return _lineTotalCost; } set { Set(ref _lineTotalCost, value, Localization2.UiStrings.LineTotalCostField()); } }
        public string SerialIds { get { return _serialIds; } set { Set(ref _serialIds, value ?? string.Empty, Localization2.UiStrings.SerialIdsField()); } }
        /// <summary>
        /// SerialDisplay is computed from _serialStatus and has no setter, so its change notice is
        /// raised from here.
        /// </summary>
        public string SerialStatus { get { return _serialStatus; } set { if (Set(ref _serialStatus, value ?? string.Empty, Localization2.UiStrings.SerialStatusField())) RaiseChanged(Localization2.UiStrings.SerialDisplayField()); } }
        /// <summary>
        /// Shows the SerialNotSelected text when the status is null, empty or whitespace.
        /// </summary>
        public string SerialDisplay { get { return string.IsNullOrWhiteSpace(_serialStatus) ? Localization2.UiStrings.SerialNotSelected() : _serialStatus; } }
        /// <summary>
        /// IsEditable, IsCostEditable and IsMeasureEditable all read _isLocked, so all three are
        /// notified when it changes.
        /// </summary>
        public bool IsLocked { get { return _isLocked; } set { if (Set(ref _isLocked, value, Localization2.UiStrings.IsLockedField())) { RaiseChanged(Localization2.UiStrings.IsEditableField()); RaiseChanged(Localization2.UiStrings.IsCostEditableField()); RaiseChanged(Localization2.UiStrings.IsMeasureEditableField()); } } }
        public bool IsCostLocked { get { return _isCostLocked; } set { if (Set(ref _isCostLocked, value, Localization2.UiStrings.IsCostLockedField())) RaiseChanged(Localization2.UiStrings.IsCostEditableField()); } }
        public bool IsEditable { get { return !_isLocked; } }
        /// <summary>
        /// True only when neither the row lock nor the cost lock is set.
        /// </summary>
        public bool IsCostEditable { get { return !_isLocked && !_isCostLocked; } }

        /// <summary>
        /// IsMeasure and IsMeasureEditable both read _measureInfo, so both are notified when it
        /// changes.
        /// </summary>
        public MeasureItemInfo MeasureInfo { get { return _measureInfo; } set { if (Set(ref _measureInfo, value, Localization2.UiStrings.MeasureInfoField())) { RaiseChanged(Localization2.UiStrings.IsMeasureField()); RaiseChanged(Localization2.UiStrings.IsMeasureEditableField()); } } }
        public decimal MeasurePerPiece { get { return _measurePerPiece; } set { Set(ref _measurePerPiece, value, Localization2.UiStrings.MeasurePerPieceField()); } }
        public decimal? RequestedMeasure { get { return _requestedMeasure; } set { Set(ref _requestedMeasure, value, Localization2.UiStrings.RequestedMeasureField()); } }
        public string MeasureText { get { return _measureText; } set { Set(ref _measureText, value ?? string.Empty, Localization2.UiStrings.MeasureTextField()); } }
        /// <summary>
        /// True only when measure info exists and reports IsUsable.
        /// </summary>
        public bool IsMeasure { get { return _measureInfo != null && _measureInfo.IsUsable; } }
        /// <summary>
        /// Editable only when the row is unlocked, the item is a measure item, and the row's
        /// current unit, found by ItemUnitID, is the base unit.
        /// </summary>
        public bool IsMeasureEditable { get { if (_isLocked || !IsMeasure) return false; MeasureUnit unit = _measureInfo.FindUnit(_itemUnitId); return _measureInfo.IsBaseUnit(unit); } }

        public IList<FrmStoreTransfer.ItemUnitComboItem> TargetUnits { get { return _targetUnits; } set { Set(ref _targetUnits, value, Localization2.UiStrings.TargetUnitsField()); } }
        /// <summary>
        /// Only a positive quantity can exceed the balance. For example, Qty 5 with AvailQty 3
        /// gives true, and Qty 0 gives false whatever the balance.
        /// </summary>
        public bool IsOverBalance { get { return _qty > 0m && _availQty < _qty; } }
        /// <summary>
        /// MemberwiseClone makes a shallow copy: reference fields such as TargetUnits and
        /// MeasureInfo are shared with the original. Clearing PropertyChanged keeps the copy from
        /// notifying the original row's subscribers.
        /// </summary>
        public StoreTransferEntryLine Snapshot()
        {
            var copy = (StoreTransferEntryLine)MemberwiseClone();
            copy.PropertyChanged = null;
            return copy;
        }

        /// <summary>
        /// Compares values with the default equality comparer and returns false, without notifying,
        /// when they are equal. Callers use the returned value to raise dependent notifications
        /// only on a real change. Every caller here passes an explicit name, so CallerMemberName is
        /// not used.
        /// </summary>
        bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            RaiseChanged(name);
            return true;
        }

        void RaiseChanged(string name)
        {
            // Copies the delegate to a local before testing it, so a handler removed between the
            // test and the call cannot cause a null invocation.
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Holds a transfer's header fields and its lines in one object.
    /// </summary>
    public sealed class StoreTransferEntryDocument
    {
        public int TransferID { get; set; }
        public string TransferNo { get; set; } = string.Empty;
        public DateTime TransferDate { get; set; }
        public DateTime CreatedAt { get; set; }
        public int Kind { get; set; }
        public int SourceStoreID { get; set; }
        public int? DestStoreID { get; set; }
        public int? CostCenterID { get; set; }
        public int Status { get; set; }
        public string Notes { get; set; } = string.Empty;
        public int FiscalYearID { get; set; }
        public bool IsFiscalYearClosed { get; set; }
        public bool UsesPostedCost { get; set; }
        /// <summary>
        /// Lines has only a getter, so the list is created once and callers fill it rather than
        /// replacing it.
        /// </summary>
        public List<StoreTransferEntryLine> Lines { get; } = new List<StoreTransferEntryLine>();
    }

    public sealed class StoreTransferSaveOutcome
    {
        public int Code { get; set; }
        public string Message { get; set; } = string.Empty;
        public string TransferNo { get; set; } = string.Empty;
        public int TransferID { get; set; }
        /// <summary>
        /// Succeeded is true for codes 0 and 5 only. For example, Code 5 gives true and Code 1
        /// gives false.
        /// </summary>
        public bool Succeeded { get { return Code == 0 || Code == 5; } }
    }

    public sealed class StoreTransferPostOutcome
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string TransferNo { get; set; } = string.Empty;
        public bool IsValidation { get; set; }
    }

    /// <summary>
    /// Header data for printing a transfer, along with its print lines.
    /// </summary>
    public sealed class StoreTransferPrintSnapshot
    {
        public string TransferNo { get; set; } = string.Empty;
        public int Kind { get; set; }
        public DateTime DocumentDate { get; set; }
        public string StatusName { get; set; } = string.Empty;
        public string SourceStoreName { get; set; } = string.Empty;
        public string DestStoreName { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public bool CanViewCost { get; set; }
        public string CompanyName { get; set; } = string.Empty;
        public string CompanyAddress { get; set; } = string.Empty;
        public string CompanyPhone { get; set; } = string.Empty;
        public List<StoreTransferPrintLine> Lines { get; } = new List<StoreTransferPrintLine>();
    }

    /// <summary>
    /// One printed row, including the optional unit-conversion factors and the resulting quantity.
    /// </summary>
    public sealed class StoreTransferPrintLine
    {
        public string ItemName { get; set; } = string.Empty;
        public string UnitName { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public decimal Qty { get; set; }
        public decimal Cost { get; set; }
        public string MeasureText { get; set; } = string.Empty;
        public string ToUnitName { get; set; } = string.Empty;
        public decimal? FromUnitFactory { get; set; }
        public decimal? ToUnitFactory { get; set; }
        public decimal? ResultQty { get; set; }
    }
}
