/*
 * Defines the row view-models that the contract editor grids bind to: editable milestone rows,
 * editable line rows, and a read-only amendment row. Each editable row copies its model's values
 * into text fields when it is built and lets the grid edit that text. It raises change
 * notifications so that derived columns, such as the amount to bill and the line total, repaint.
 * When ApplyToModel is called, it writes the parsed text back into the same model object. A
 * milestone row can also produce a separate save spec through ApplyToSpec, or take recomputed
 * figures through LoadFromModel. Kinds and triggers are held as display names and mapped back by
 * their position in the name tables.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppClasses.Contracts;
using RalveDor.AppForms.WpfNative;
using RalveDor.Permission;

namespace RalveDor.AppForms.Contracts;

/// <summary>محرّر العقد بواجهة WPF أصليّة.</summary>
public partial class ContractEditorWpfSurface : Grid
{
    /// <summary>
    /// Grid row for one milestone; the numeric and date columns are kept as raw text, so partly
    /// typed input survives until it is parsed.
    /// </summary>
    private sealed class MilestoneRow : System.ComponentModel.INotifyPropertyChanged
    {
        private readonly ContractMilestone _model;
        private int _seqNo;
        private string _triggerName;
        private string _percentText;
        private string _amountText;
        private string _plannedText;
        private string _dueDaysText;

        public MilestoneRow(ContractMilestone source)
        {
            // A null source is replaced with a new empty milestone, so every member can read
            // _model without a null check.
            _model = source ?? new ContractMilestone();
            _seqNo = _model.SeqNo;
            _triggerName = TriggerToName(_model.TriggerType);
            // A missing percent shows as an empty cell, while the amount is formatted even when it
            // is zero.
            _percentText = _model.Percent.HasValue ? FormatDecimal(_model.Percent.Value) : string.Empty;
            _amountText = FormatDecimal(_model.Amount);
            _plannedText = _model.PlannedDate.HasValue ? DaqiqFormats.FormatDate(_model.PlannedDate.Value) : string.Empty;
            _dueDaysText = _model.DueAfterDays.HasValue
                ? _model.DueAfterDays.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
            Title = _model.Title ?? string.Empty;
            IsAdvance = _model.IsAdvance;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// These three pass straight through to the model and cannot be edited through the row.
        /// </summary>
        public int MilestoneId => _model.MilestoneID;
        public ContractMilestoneStatus Status => _model.Status;
        public bool HasBilling => _model.HasBilling;

        public int SeqNo { get => _seqNo; set { _seqNo = value; RaisePropertyChanged(nameof(SeqNo)); } }
        /// <summary>
        /// Title and IsAdvance are plain auto-properties with no change notification, so setting
        /// them from code does not repaint the grid.
        /// </summary>
        public string Title { get; set; }
        public bool IsAdvance { get; set; }
        public string TriggerName { get => _triggerName; set { _triggerName = value; RaisePropertyChanged(nameof(TriggerName)); } }
        public string PercentText { get => _percentText; set { _percentText = value; RaisePropertyChanged(nameof(PercentText)); } }

        public string AmountText
        {
            get => _amountText;
            // Changing the amount also re-raises StatusText and ToBillText, because the to-bill
            // column is derived from the typed amount.
            set { _amountText = value; RaisePropertyChanged(nameof(AmountText)); RefreshBillingState(); }
        }

        public string PlannedText { get => _plannedText; set { _plannedText = value; RaisePropertyChanged(nameof(PlannedText)); } }
        public string DueDaysText { get => _dueDaysText; set { _dueDaysText = value; RaisePropertyChanged(nameof(DueDaysText)); } }

        /// <summary>
        /// Parsed from the current text on every read, so it follows edits before ApplyToModel
        /// runs.
        /// </summary>
        public decimal Amount => FormKit.ParseUserDecimal(_amountText);
        /// <summary>
        /// A zero carried or billed amount displays as a dash rather than a formatted zero.
        /// </summary>
        public string CarriedText => _model.CarriedIn == 0 ? "—" : ContractDisplay.Money(_model.CarriedIn);
        /// <summary>
        /// Clamped at zero: with Amount 1000 and CarriedIn 250 it shows 750, and with Amount 200 it
        /// shows 0 rather than -50.
        /// </summary>
        public string ToBillText => ContractDisplay.Money(Math.Max(0, Amount - _model.CarriedIn));
        public string StatusText => ContractDisplay.MilestoneStatusName(_model.Status);
        public string AchievedText => _model.AchievedDate.HasValue ? DaqiqFormats.FormatDate(_model.AchievedDate.Value) : "—";
        public string BilledText => _model.BilledAmount == 0 ? "—" : ContractDisplay.Money(_model.BilledAmount);

        // يبني مواصفة الدفعة للحفظ.
        public ContractMilestoneSpec ApplyToSpec()
        {
            // Text that is blank or fails to parse yields no percent, so "abc" is treated the same
            // as an empty cell.
            decimal? percent = string.IsNullOrWhiteSpace(_percentText) || !FormKit.TryParseUserDecimal(_percentText, out var p)
                ? (decimal?)null : p;
            return new()
            {
                Title = (Title ?? string.Empty).Trim(),
                Percent = percent,
                Amount = percent.HasValue ? (decimal?)null : Amount,
                TriggerType = NameToTrigger(_triggerName),
                DueAfterDays = ParseDueDays(_dueDaysText),
                PlannedDate = DaqiqFormats.ParseDate(_plannedText),
                IsAdvance = IsAdvance
            };
        }

        /// <summary>
        /// Takes the amount and percent from a recomputed milestone, writing the backing fields
        /// directly and raising the notifications itself; title, dates, trigger and flags keep what
        /// was typed, and a null argument changes nothing.
        /// </summary>
        public void LoadFromModel(ContractMilestone computed)
        {
            if (computed == null) return;
            _amountText = FormatDecimal(computed.Amount);
            // A computed milestone without a percent leaves the row's existing percent text in
            // place.
            if (computed.Percent.HasValue) _percentText = FormatDecimal(computed.Percent.Value);
            RaisePropertyChanged(nameof(AmountText));
            RaisePropertyChanged(nameof(PercentText));
            RefreshBillingState();
        }

        /// <summary>
        /// Unlike ApplyToSpec, this writes both percent and amount into the row's own model
        /// instance and returns that same object.
        /// </summary>
        public ContractMilestone ApplyToModel()
        {
            _model.Title = (Title ?? string.Empty).Trim();
            _model.TriggerType = NameToTrigger(_triggerName);
            _model.DueAfterDays = ParseDueDays(_dueDaysText);
            _model.PlannedDate = DaqiqFormats.ParseDate(_plannedText);
            _model.Percent = string.IsNullOrWhiteSpace(_percentText) || !FormKit.TryParseUserDecimal(_percentText, out var p) ? (decimal?)null : p;
            _model.Amount = Amount;
            _model.IsAdvance = IsAdvance;
            // This value is not clamped like ToBillText: an amount of 200 with 250 carried in
            // stores -50.
            _model.AmountToBill = _model.Amount - _model.CarriedIn;
            return _model;
        }

        public void RefreshBillingState()
        {
            RaisePropertyChanged(nameof(StatusText));
            RaisePropertyChanged(nameof(ToBillText));
        }

        private static int? ParseDueDays(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Fractional day counts round away from zero, so "2.5" becomes 3 and "-2.5" becomes
            // -3; text that fails to parse gives null.
            return FormKit.TryParseUserDecimal(text, out var d) ? (int)Math.Round(d, MidpointRounding.AwayFromZero) : null;
        }

        private void RaisePropertyChanged(string name) => PropertyChanged?.Invoke(this,
            new System.ComponentModel.PropertyChangedEventArgs(name));

        private static string TriggerToName(ContractMilestoneTrigger trigger)
        {
            // Trigger values map to name slots shifted by one, so value 1 reads index 0; any value
            // outside the table falls back to the name at index 1.
            var index = (byte)trigger - 1;
            return index < 0 || index >= TriggerNames.Length ? TriggerNames[1] : TriggerNames[index];
        }

        private static ContractMilestoneTrigger NameToTrigger(string name)
        {
            for (var i = 0; i < TriggerNames.Length; i++)
                if (string.Equals(TriggerNames[i], name, StringComparison.Ordinal))
                    return (ContractMilestoneTrigger)(byte)(i + 1);
            // The reverse lookup returns value i+1 for the name at position i and compares
            // case-sensitively; any name not in the table becomes FixedDate.
            return ContractMilestoneTrigger.FixedDate;
        }
    }

    /// <summary>
    /// Read-only display projection of an amendment; it raises no notifications, so a new row must
    /// be built to show changed data.
    /// </summary>
    private sealed class AmendmentRow
    {
        public AmendmentRow(ContractAmendment source) { Model = source; }

        public ContractAmendment Model { get; }
        public string NoText => Model.AmendmentNo.ToString(System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// A blank code, reference or end date shows as a dash, and a null reason shows as empty
        /// text.
        /// </summary>
        public string Code => string.IsNullOrWhiteSpace(Model.AmendmentCode) ? "—" : Model.AmendmentCode;
        public string ExternalRef => string.IsNullOrWhiteSpace(Model.ExternalRef) ? "—" : Model.ExternalRef;
        public string DateText => ContractDisplay.Date(Model.AmendmentDate);
        public string KindText => ContractDisplay.KindFlagsName(Model.KindFlags);
        public string BeforeText => ContractDisplay.Money(Model.ValueBefore);
        public string ChangeText => ContractDisplay.Money(Model.ValueChange);
        public string AfterText => ContractDisplay.Money(Model.ValueAfter);
        public string EndText => Model.EndDateAfter.HasValue ? ContractDisplay.Date(Model.EndDateAfter) : "—";
        public string StatusText => ContractDisplay.AmendmentStatusName(Model.Status);
        public string Reason => Model.Reason ?? string.Empty;
    }

    /// <summary>صفّ البند في الجدول.</summary>
    private sealed partial class LineRow : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Copies the contract line into text fields; a null source becomes a new empty line, and
        /// absent warranty months show as empty text.
        /// </summary>
        public LineRow(RalveDor.AppClasses.Contracts.ContractLine source)
        {
            _model = source ?? new RalveDor.AppClasses.Contracts.ContractLine();
            _lineNo = _model.LineNo;
            _kindName = KindToName(_model.LineKind);
            _quantityText = FormatDecimal(_model.Quantity);
            _unitPriceText = FormatDecimal(_model.UnitPrice);
            _warrantyText = _model.WarrantyMonths.HasValue
                ? _model.WarrantyMonths.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
            Description = _model.Description ?? string.Empty;
            UnitName = _model.UnitName ?? string.Empty;
            Notes = _model.Notes ?? string.Empty;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public int LineNo { get => _lineNo; set { _lineNo = value; RaisePropertyChanged(nameof(LineNo)); } }

        public string KindName
        {
            get => _kindName;
            // Kind, quantity and unit price each refresh the total columns when changed, since
            // those three feed the line total.
            set { _kindName = value; RaisePropertyChanged(nameof(KindName)); RefreshTotals(); }
        }

        public string Description { get; set; }
        public string UnitName { get; set; }
        public string Notes { get; set; }

        public string QuantityText
        {
            get => _quantityText;
            set { _quantityText = value; RaisePropertyChanged(nameof(QuantityText)); RefreshTotals(); }
        }

        public string UnitPriceText
        {
            get => _unitPriceText;
            set { _unitPriceText = value; RaisePropertyChanged(nameof(UnitPriceText)); RefreshTotals(); }
        }

        public string WarrantyText
        {
            get => _warrantyText;
            set { _warrantyText = value; RaisePropertyChanged(nameof(WarrantyText)); }
        }

        /// <summary>
        /// Recomputed on every read from a temporary line that holds only kind, quantity and unit
        /// price, so the preview never modifies the model.
        /// </summary>
        public decimal LineTotal => RalveDor.AppClasses.Contracts.ContractRepository.ComputeLineTotal(new RalveDor.AppClasses.Contracts.ContractLine
        {
            LineKind = NameToKind(_kindName),
            Quantity = FormKit.ParseUserDecimal(_quantityText),
            UnitPrice = FormKit.ParseUserDecimal(_unitPriceText)
        });
        public string LineTotalText => ContractDisplay.Money(LineTotal);

        public RalveDor.AppClasses.Contracts.ContractLine ApplyToModel()
        {
            _model.LineKind = NameToKind(_kindName);
            _model.Description = (Description ?? string.Empty).Trim();
            // A blank unit name or blank notes are stored as null, while a blank description is
            // stored as an empty string.
            _model.UnitName = string.IsNullOrWhiteSpace(UnitName) ? null : UnitName.Trim();
            _model.Quantity = FormKit.ParseUserDecimal(_quantityText);
            _model.UnitPrice = FormKit.ParseUserDecimal(_unitPriceText);
            _model.Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim();
            // Warranty months round away from zero like milestone due days, so "1.5" stores 2, and
            // blank or unparseable text stores null.
            _model.WarrantyMonths = string.IsNullOrWhiteSpace(_warrantyText) || !RalveDor.AppForms.WpfNative.FormKit.TryParseUserDecimal(_warrantyText, out var w)
                ? (int?)null : (int)Math.Round(w, MidpointRounding.AwayFromZero);
            // The stored total is computed from the updated model itself, after every field above
            // has been written.
            _model.LineTotal = RalveDor.AppClasses.Contracts.ContractRepository.ComputeLineTotal(_model);
            return _model;
        }

        public void RefreshTotals()
        {
            RaisePropertyChanged(nameof(LineTotal));
            RaisePropertyChanged(nameof(LineTotalText));
        }

        private void RaisePropertyChanged(string name) => PropertyChanged?.Invoke(this,
            new System.ComponentModel.PropertyChangedEventArgs(name));

        /// <summary>
        /// Any kind not listed maps to the name at index 1, which NameToKind reads back as Work,
        /// and any unmatched name also becomes Work.
        /// </summary>
        private static string KindToName(RalveDor.AppClasses.Contracts.ContractLineKind kind) => kind switch
        {
            RalveDor.AppClasses.Contracts.ContractLineKind.Item => LineKindNames[0],
            RalveDor.AppClasses.Contracts.ContractLineKind.Work => LineKindNames[1],
            RalveDor.AppClasses.Contracts.ContractLineKind.LumpSum => LineKindNames[2],
            RalveDor.AppClasses.Contracts.ContractLineKind.Heading => LineKindNames[3],
            _ => LineKindNames[1]
        };

        private static RalveDor.AppClasses.Contracts.ContractLineKind NameToKind(string name) =>
            string.Equals(name, LineKindNames[0], StringComparison.Ordinal) ? RalveDor.AppClasses.Contracts.ContractLineKind.Item :
            string.Equals(name, LineKindNames[2], StringComparison.Ordinal) ? RalveDor.AppClasses.Contracts.ContractLineKind.LumpSum :
            string.Equals(name, LineKindNames[3], StringComparison.Ordinal) ? RalveDor.AppClasses.Contracts.ContractLineKind.Heading :
            RalveDor.AppClasses.Contracts.ContractLineKind.Work;
    }
}
