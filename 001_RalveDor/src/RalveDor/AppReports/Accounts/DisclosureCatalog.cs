/*
 * Describes disclosure schedules declaratively: a DisclosureDefinition holds a note's identity,
 * its canonical and display numbers, and the account codes, sections, column groups and columns
 * that shape its grid. GetEffectiveSections and GetEffectiveColumns turn a partly filled
 * definition into something a renderer can use. Sections fall back from explicit sections to
 * included codes to a single root account. Columns fall back from explicit columns to a default
 * set shaped by ShowComparison. WithDisplayScheduleNumber gives a renumbered copy, so a display
 * number can be applied without touching the catalog entry, and DisplayName builds its fallback
 * label from whichever number is in effect.
 */
using System.Collections.Generic;
using System.Linq;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// A section of an aggregated disclosure (e.g. Investments) with the account codes it covers.
    /// </summary>
    public sealed class DisclosureSectionDefinition
    {
        public string SectionCode { get; set; }
        public string SectionName { get; set; }
        /// <summary>
        /// Account codes whose balances make up this section; it starts as an empty list, so
        /// callers can add to it without a null check unless it is replaced with null.
        /// </summary>
        public List<string> AccountCodes { get; set; } = new List<string>();
    }

    /// <summary>
    /// A named group of columns within an aggregated disclosure table (e.g.
    /// "Investments" comprising computers, servers, infrastructure, network).
    /// </summary>
    public sealed class ScheduleColumnGroup
    {
        public string GroupName { get; set; }
        /// <summary>
        /// Account codes grouped under GroupName; empty by default.
        /// </summary>
        public List<string> AccountCodes { get; set; } = new List<string>();
    }

    /// <summary>
    /// Declarative column descriptor for disclosure grids and templates.
    /// Bind <see cref="FieldName"/> to the data column, <see cref="Caption"/> is the visible header,
    /// and <see cref="Role"/> tells the renderer how to treat the column (delta percent, etc.).
    /// Columns are read-only by default (<see cref="AllowEditing"/> = false).
    /// </summary>
    public sealed class DisclosureColumnDefinition
    {
        public string FieldName { get; set; }
        public string Caption { get; set; }
        public DisclosureColumnDataType DataType { get; set; } = DisclosureColumnDataType.Text;
        public DisclosureColumnRole Role { get; set; }
        public int VisibleIndex { get; set; }
        /// <summary>
        /// Width used when a definition leaves it unset; the built-in text columns in
        /// GetEffectiveColumns set 45, 95 or 320, the percent column 100, and the amount columns
        /// set 120 explicitly.
        /// </summary>
        public int Width { get; set; } = 120;
        /// <summary>False = never editable. The default.</summary>
        public bool AllowEditing { get; set; } = false;
        public bool IsButtonColumn { get; set; }
        public bool FixedWidth { get; set; }
        public DisclosureColumnAlign Align { get; set; }
        /// <summary>
        /// Starts as the text returned by EmptyValueText; the default amount and percent columns
        /// replace it with the format returned by bEG.
        /// </summary>
        public string FormatString { get; set; } = Localization2.UiStrings.EmptyValueText();
        public bool VisibleInGrid { get; set; } = true;
        public bool VisibleInPrint { get; set; } = true;
        public bool AllowExport { get; set; } = true;
    }

    /// <summary>
    /// One disclosure note; catalog instances keep their canonical numbers and get display numbers
    /// only through copies made by WithDisplayScheduleNumber.
    /// </summary>
    public sealed class DisclosureDefinition
    {
        /// <summary>
        /// Backing field for an explicitly set DisplayName, kept apart so the getter can tell an
        /// explicit label from its computed fallback and so WithDisplayScheduleNumber copies only
        /// the explicit one.
        /// </summary>
        private string _displayName;

        public string Code { get; set; }
        public string Name { get; set; }
        /// <summary>The label a schedule's total row carries (ScheduleDisclosureHelper.SectionRows.cs): the display name.</summary>
        public string IfrsLabel => DisplayName;
        /// <summary>Optional display label for the picker / catalog. Falls back to the schedule number plus name when unset.</summary>
        public string DisplayName
        {
            get
            {
                // An explicit label wins and ignores renumbering, so a set DisplayName never shows
                // the effective number.
                if (!string.IsNullOrWhiteSpace(_displayName)) return _displayName;
                // Uses EffectiveScheduleNumber, so a copy of note 12 made with
                // WithDisplayScheduleNumber(4) gets a label built from 4, not 12.
                int n = EffectiveScheduleNumber;
                // Supplementary schedules get the dOT prefix and others the EmptyValueText string;
                // the dOt format string then places the number and Name.
                if (n > 0) return (IsSupplementarySchedule ? Localization2.UiStrings.dOT() : Localization2.UiStrings.EmptyValueText()) + string.Format(Localization2.UiStrings.dOt(), n, Name);
                // Without a positive number the label falls back to Name, then Code, then the dey
                // text when both are null.
                return Name ?? Code ?? Localization2.UiStrings.dey();
            }
            set { _displayName = value; }
        }
        public DisclosureReportKind Kind { get; set; }
        public bool IsIncomeStatement { get; set; }
        /// <summary>Canonical note number (table of contents).</summary>
        public int ScheduleNumber { get; set; }
        /// <summary>When set, used for display / filtering instead of <see cref="ScheduleNumber"/> (sequential renumbering).</summary>
        public int? DisplayScheduleNumberOverride { get; set; }
        /// <summary>
        /// The override only counts when positive: ScheduleNumber 12 with override 4 gives 4, while
        /// an override of null or 0 gives 12.
        /// </summary>
        public int EffectiveScheduleNumber =>
            DisplayScheduleNumberOverride.HasValue && DisplayScheduleNumberOverride.Value > 0 ? DisplayScheduleNumberOverride.Value : ScheduleNumber;

        /// <summary>
        /// Builds a new definition rather than changing this one, so catalog entries keep their
        /// canonical numbering. Only the explicit _displayName is copied, which lets the copy
        /// recompute its fallback label from the new number. The four lists are passed by
        /// reference, so the copy shares them with the original and changes to their contents show
        /// in both.
        /// </summary>
        public DisclosureDefinition WithDisplayScheduleNumber(int? displayScheduleNumber) =>
            new DisclosureDefinition
            {
                Code = Code, Name = Name, DisplayName = _displayName, Kind = Kind,
                IsIncomeStatement = IsIncomeStatement, ScheduleNumber = ScheduleNumber,
                DisplayScheduleNumberOverride = displayScheduleNumber, RootAccountCode = RootAccountCode,
                ShowComparison = ShowComparison, AllowDrillDown = AllowDrillDown, HideZeroRowsDefault = HideZeroRowsDefault,
                IsSupplementarySchedule = IsSupplementarySchedule, ParentDisclosureCode = ParentDisclosureCode,
                IncludedCodes = IncludedCodes, Sections = Sections, ColumnGroups = ColumnGroups, Columns = Columns
            };
        public string RootAccountCode { get; set; }
        public bool ShowComparison { get; set; } = true;
        public bool AllowDrillDown { get; set; } = true;
        public bool HideZeroRowsDefault { get; set; } = true;
        /// <summary>Supplementary lead schedule (e.g. receivables aging detail) — not a main statement note.</summary>
        public bool IsSupplementarySchedule { get; set; }
        /// <summary>Canonical note number of the primary disclosure this supplement belongs to.</summary>
        public string ParentDisclosureCode { get; set; }

        public List<string> IncludedCodes { get; set; } = new List<string>();
        public List<DisclosureSectionDefinition> Sections { get; set; } = new List<DisclosureSectionDefinition>();
        public List<ScheduleColumnGroup> ColumnGroups { get; set; } = new List<ScheduleColumnGroup>();
        public List<DisclosureColumnDefinition> Columns { get; set; } = new List<DisclosureColumnDefinition>();

        /// <summary>
        /// Resolves the account layout in priority order: explicit Sections, then one section made
        /// from IncludedCodes, then one section for RootAccountCode, otherwise an empty list.
        /// </summary>
        public List<DisclosureSectionDefinition> GetEffectiveSections()
        {
            // Returns the Sections list itself, not a copy, so callers that change it change the
            // definition.
            if (Sections != null && Sections.Count > 0)
                return Sections;

            if (IncludedCodes != null && IncludedCodes.Count > 0)
            {
                // Duplicates are removed here: IncludedCodes {A, B, A} becomes one section coded
                // with the definition's Code and holding accounts {A, B}.
                return new List<DisclosureSectionDefinition>
                {
                    new DisclosureSectionDefinition
                    {
                        SectionCode = Code,
                        SectionName = Name,
                        AccountCodes = IncludedCodes.Distinct().ToList()
                    }
                };
            }

            if (!string.IsNullOrWhiteSpace(RootAccountCode))
            {
                return new List<DisclosureSectionDefinition>
                {
                    new DisclosureSectionDefinition
                    {
                        // The root account is both the section code and the section's only
                        // account.
                        SectionCode = RootAccountCode,
                        SectionName = Name,
                        AccountCodes = new List<string> { RootAccountCode }
                    }
                };
            }

            // Returns an empty list, never null, when nothing describes the accounts.
            return new List<DisclosureSectionDefinition>();
        }

        public List<DisclosureColumnDefinition> GetEffectiveColumns()
        {
            // Custom columns win. OrderBy returns a new list sorted by VisibleIndex, leaves
            // Columns in its own order, and keeps the given order among equal indexes.
            if (Columns != null && Columns.Count > 0)
                return Columns.OrderBy(f => f.VisibleIndex).ToList();

            // The default layout starts with a fixed-width button column at index 0, a centered
            // GuideNo column at 1 and a wide Description column at 2; amount columns follow from
            // index 3.
            var list = new List<DisclosureColumnDefinition>
            {
                new DisclosureColumnDefinition
                {
                    FieldName = Localization2.UiStrings.Dfh(),
                    Caption = Localization2.UiStrings.aLX(),
                    DataType = DisclosureColumnDataType.Text,
                    VisibleIndex = 0,
                    Width = 45,
                    IsButtonColumn = true,
                    FixedWidth = true,
                    Align = DisclosureColumnAlign.Center
                },
                new DisclosureColumnDefinition
                {
                    FieldName = Localization2.UiStrings.DGF(),
                    Caption = Localization2.UiStrings.DAs(),
                    DataType = DisclosureColumnDataType.Text,
                    Role = DisclosureColumnRole.GuideNo,
                    VisibleIndex = 1,
                    Width = 95,
                    Align = DisclosureColumnAlign.Center
                },
                new DisclosureColumnDefinition
                {
                    FieldName = Localization2.UiStrings.awV(),
                    Caption = Localization2.UiStrings.wd(),
                    DataType = DisclosureColumnDataType.Text,
                    Role = DisclosureColumnRole.Description,
                    VisibleIndex = 2,
                    Width = 320,
                    Align = DisclosureColumnAlign.Near
                }
            };

            // With comparison on, show the current and previous figures together
            // with their difference and change percentage. Otherwise only the current figure is shown.
            if (ShowComparison)
            {
                // The comparison layout fills indexes 3 to 6 with the current, previous and change
                // amounts and then the change percent, all far-aligned with the bEG format.
                list.Add(new DisclosureColumnDefinition { FieldName = Localization2.UiStrings.bpV(), Caption = Localization2.UiStrings.DHn(), DataType = DisclosureColumnDataType.Amount, Role = DisclosureColumnRole.CurrentAmount, VisibleIndex = 3, Width = 120, FormatString = Localization2.UiStrings.bEG(), Align = DisclosureColumnAlign.Far });
                list.Add(new DisclosureColumnDefinition { FieldName = Localization2.UiStrings.DGm(), Caption = Localization2.UiStrings.DHO(), DataType = DisclosureColumnDataType.Amount, Role = DisclosureColumnRole.PreviousAmount, VisibleIndex = 4, Width = 120, FormatString = Localization2.UiStrings.bEG(), Align = DisclosureColumnAlign.Far });
                list.Add(new DisclosureColumnDefinition { FieldName = Localization2.UiStrings.DGk(), Caption = Localization2.UiStrings.cLY(), DataType = DisclosureColumnDataType.Amount, Role = DisclosureColumnRole.ChangeAmount, VisibleIndex = 5, Width = 120, FormatString = Localization2.UiStrings.bEG(), Align = DisclosureColumnAlign.Far });
                list.Add(new DisclosureColumnDefinition { FieldName = Localization2.UiStrings.DGL(), Caption = Localization2.UiStrings.DeF(), DataType = DisclosureColumnDataType.Percentage, Role = DisclosureColumnRole.ChangePercent, VisibleIndex = 6, Width = 100, FormatString = Localization2.UiStrings.bEG(), Align = DisclosureColumnAlign.Far });
            }
            else
            {
                // The single-figure layout keeps the comparison layout's field and CurrentAmount
                // role but takes its caption from aXD instead of DHn.
                list.Add(new DisclosureColumnDefinition { FieldName = Localization2.UiStrings.bpV(), Caption = Localization2.UiStrings.aXD(), DataType = DisclosureColumnDataType.Amount, Role = DisclosureColumnRole.CurrentAmount, VisibleIndex = 3, Width = 120, FormatString = Localization2.UiStrings.bEG(), Align = DisclosureColumnAlign.Far });
            }

            return list.OrderBy(f => f.VisibleIndex).ToList();
        }
    }
}
