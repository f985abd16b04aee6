/*
 * Groups every section an item editor works with into one aggregate, and gives validation a result
 * object that collects issues. ItemEditorAggregate starts each section and list as a new, empty
 * instance, so code reading a freshly constructed aggregate needs no null checks, though the
 * public setters can still replace any of them with null. ItemValidationResult gathers errors and
 * warnings through AddError and AddWarning and works out validity from them on every read. The
 * pharmacy and measure DTOs hold plain data, and the pharmacy one adds a check for whether any
 * field holds a real value.
 */
using System.Collections.Generic;

namespace RalveDor
{
    public sealed class ItemEditorAggregate
    {
        public ItemHeaderDto Header { get; set; } = new ItemHeaderDto();
        public List<ItemUnitDto> Units { get; set; } = new List<ItemUnitDto>();
        public List<ItemStoreLevelDto> StoreLevels { get; set; } = new List<ItemStoreLevelDto>();
        public ItemOperationalAccountsDto OperationalAccounts { get; set; } = new ItemOperationalAccountsDto();
        public List<ItemCompositionDto> Compositions { get; set; } = new List<ItemCompositionDto>();
        public List<ItemScaleSettingDto> ScaleSettings { get; set; } = new List<ItemScaleSettingDto>();
        public ItemPharmacyProfileDto Pharmacy { get; set; } = new ItemPharmacyProfileDto();
        public ItemMeasureSpecDto Measure { get; set; } = new ItemMeasureSpecDto();
        public PendingItemMediaDto Media { get; set; } = new PendingItemMediaDto();
        public string LoadedFingerprint { get; set; }
    }

    /// <summary>
    /// Issues keeps insertion order and keeps duplicates, and this class never removes entries, so
    /// one instance gathers the findings of a single validation pass.
    /// </summary>
    public sealed class ItemValidationResult
    {
        public List<ItemValidationIssue> Issues { get; } = new List<ItemValidationIssue>();
        /// <summary>
        /// Recomputed on each read by scanning Issues: a single Error makes it false, while
        /// warnings alone, or an empty list, leave it true.
        /// </summary>
        public bool IsValid
        {
            get
            {
                foreach (ItemValidationIssue issue in Issues)
                {
                    if (issue.Severity == ItemValidationSeverity.Error) return false;
                }
                return true;
            }
        }
        /// <summary>
        /// A null rowIndex leaves the row suffix out of the issue's ToString text.
        /// </summary>
        public void AddError(string section, string message, int? rowIndex = null)
        {
            Issues.Add(new ItemValidationIssue
            {
                Severity = ItemValidationSeverity.Error,
                Section = section,
                Message = message,
                RowIndex = rowIndex
            });
        }
        public void AddWarning(string section, string message, int? rowIndex = null)
        {
            Issues.Add(new ItemValidationIssue
            {
                Severity = ItemValidationSeverity.Warning,
                Section = section,
                Message = message,
                RowIndex = rowIndex
            });
        }
    }

    public sealed class ItemPharmacyProfileDto
    {
        public bool IsEnabled { get; set; }
        public bool PrescriptionRequired { get; set; }
        public bool ControlledDrug { get; set; }
        public bool ColdStorage { get; set; }
        public int DefaultExpiryAlertDays { get; set; }
        public string ScientificName { get; set; }
        public string ActiveIngredient { get; set; }
        public string Concentration { get; set; }
        public string Alternatives { get; set; }
        public string Dosage { get; set; }
        public string Manufacturer { get; set; }
        public string PharmaCompany { get; set; }
        public string PharmaForm { get; set; }
        public string PharmaCategory { get; set; }
        public string StorageConditions { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// IsEnabled is not part of this check, so a profile with only IsEnabled set still reports
        /// false. Any non-blank text field, any of the three flags, or a positive
        /// DefaultExpiryAlertDays makes it true; for example, DefaultExpiryAlertDays = 30 alone
        /// gives true.
        /// </summary>
        public bool HasAnyRealValue =>
            !string.IsNullOrWhiteSpace(ScientificName) ||
            !string.IsNullOrWhiteSpace(ActiveIngredient) ||
            !string.IsNullOrWhiteSpace(Concentration) ||
            !string.IsNullOrWhiteSpace(Alternatives) ||
            !string.IsNullOrWhiteSpace(Dosage) ||
            !string.IsNullOrWhiteSpace(Manufacturer) ||
            !string.IsNullOrWhiteSpace(PharmaCompany) ||
            !string.IsNullOrWhiteSpace(PharmaForm) ||
            !string.IsNullOrWhiteSpace(PharmaCategory) ||
            !string.IsNullOrWhiteSpace(StorageConditions) ||
            !string.IsNullOrWhiteSpace(Notes) ||
            PrescriptionRequired || ControlledDrug || ColdStorage || DefaultExpiryAlertDays > 0;
    }

    public sealed class ItemMeasureSpecDto
    {
        public bool Enabled { get; set; }
        /// <summary>
        /// Kind starts at 1 rather than the int default of 0.
        /// </summary>
        public int Kind { get; set; } = 1;
        public decimal LengthCm { get; set; }
        public decimal? WidthCm { get; set; }
        public decimal? ThicknessMm { get; set; }
        public decimal MeasurePerPiece { get; set; }
        public bool MeasureOverridden { get; set; }
        public int? SaleRoundItemUnitId { get; set; }
    }
}
