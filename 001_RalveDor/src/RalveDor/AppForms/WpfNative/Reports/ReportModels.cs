/*
 * Holds the data models behind the report screens, and covers five concerns. The first is column
 * definitions that format cell values and turn themselves into print/export column definitions.
 * The second is a validation state read from a DataTable's extended properties. The third is the
 * small header chips, and the fourth is fiscal-year and cost-center rows plus the resolved
 * comparison settings. The fifth is an immutable query. A ReportQueryBuilder is passed to the
 * internal ReportQuery constructor, which normalizes and copies its values and then computes a
 * fingerprint string from them. ToBuilder turns the query back into a builder, and BuildChips
 * combines the query with a ReportComparisonResolution to describe the report header.
 * ComparisonColumnCaptions.ForAsOf produces the captions that ComparisonGroup uses for its four
 * comparison columns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RalveDor.AppReports.Accounts;
using RalveDor.AppReports.Common;
using DevExpress.Utils;
using Localization2;

namespace RalveDor.AppForms.WpfNative.Reports
{
    /// <summary>Reusable display column definition used by grid configuration and print/export mapping.</summary>
    public sealed class ReportColumnDefinition
    {
        /// <summary>
        /// The key is required, and a blank or whitespace key throws ArgumentNullException, not
        /// ArgumentException. Width starts from DefaultWidth for the kind, and the static factories
        /// below may then override it in their initializers.
        /// </summary>
        public ReportColumnDefinition(string key, string caption, ReportColumnKind kind)
        {
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentNullException("key");
            Key = key;
            Caption = caption ?? string.Empty;
            Kind = kind;
            Width = DefaultWidth(kind);
        }

        public string Key { get; private set; }
        public string Caption { get; set; }
        public string GroupCaption { get; set; }
        public ReportColumnKind Kind { get; private set; }
        public double Width { get; set; }
        /// <summary>
        /// StarWeight and MinWidth are changed only by the Text factory. PrintWeight becomes
        /// WidthWeight in ToPrintColumn, so it sets relative width on paper, not pixels.
        /// </summary>
        public double StarWeight { get; set; } = 1;
        public double MinWidth { get; set; } = 64;
        public float PrintWeight { get; set; } = 1.0f;
        public bool Visible { get; set; } = true;
        public bool Printable { get; set; } = true;
        public bool Exportable { get; set; } = true;
        public bool ColorPositive { get; set; }
        public bool ColorNegative { get; set; } = true;
        /// <summary>
        /// Used only by FormatValue, and only when the value is a DateTime. Other values in a Date
        /// column are converted with Convert.ToString.
        /// </summary>
        public string DateFormat { get; set; } = "yyyy/MM/dd";
        public string Tooltip { get; set; }

        /// <summary>
        /// Date and Code kinds count as non-numeric even though their values may look like numbers.
        /// </summary>
        public bool IsNumeric
        {
            get { return Kind == ReportColumnKind.Amount || Kind == ReportColumnKind.Percent || Kind == ReportColumnKind.Integer; }
        }

        /// <summary>
        /// Width 0 is the same value DefaultWidth gives Text, and sizing is carried by StarWeight
        /// and the 160 minimum. Text has the largest PrintWeight of the factories, 2.2 against 1.0
        /// for an amount.
        /// </summary>
        public static ReportColumnDefinition Text(string key, string caption, double starWeight = 1)
        {
            return new ReportColumnDefinition(key, caption, ReportColumnKind.Text)
            {
                Width = 0,
                StarWeight = starWeight,
                MinWidth = 160,
                PrintWeight = 2.2f
            };
        }

        /// <summary>
        /// Only width and print weight differ from the constructor defaults. ToPrintColumn later
        /// prints Code columns as centered text.
        /// </summary>
        public static ReportColumnDefinition Code(string key, string caption, double width = 104)
        {
            return new ReportColumnDefinition(key, caption, ReportColumnKind.Code)
            {
                Width = width,
                PrintWeight = 0.9f
            };
        }

        /// <summary>
        /// Keeps the default PrintWeight of 1. The group caption, when given, is prefixed to the
        /// printed caption.
        /// </summary>
        public static ReportColumnDefinition Amount(string key, string caption, string group = null, double width = 128)
        {
            return new ReportColumnDefinition(key, caption, ReportColumnKind.Amount)
            {
                GroupCaption = group,
                Width = width
            };
        }

        /// <summary>
        /// PrintWeight 0.7 makes a percent column about 70% as wide as an amount column on paper.
        /// </summary>
        public static ReportColumnDefinition Percent(string key, string caption, string group = null, double width = 92)
        {
            return new ReportColumnDefinition(key, caption, ReportColumnKind.Percent)
            {
                GroupCaption = group,
                Width = width,
                PrintWeight = 0.7f
            };
        }

        public static ReportColumnDefinition Date(string key, string caption, double width = 100)
        {
            return new ReportColumnDefinition(key, caption, ReportColumnKind.Date)
            {
                Width = width,
                PrintWeight = 0.85f
            };
        }

        /// <summary>
        /// PrintWeight 0.5 is the smallest of the factories.
        /// </summary>
        public static ReportColumnDefinition Integer(string key, string caption, double width = 64)
        {
            return new ReportColumnDefinition(key, caption, ReportColumnKind.Integer)
            {
                Width = width,
                PrintWeight = 0.5f
            };
        }

        /// <summary>
        /// A null captions object falls back to the default captions. The four keys come in a fixed
        /// order: current, comparison, change, percent. All four share one group caption, so their
        /// printed captions all carry the same prefix.
        /// </summary>
        public static IReadOnlyList<ReportColumnDefinition> ComparisonGroup(ComparisonColumnCaptions captions)
        {
            var c = captions ?? new ComparisonColumnCaptions();
            return new List<ReportColumnDefinition>
            {
                Amount("CurrentAmount", c.Current, c.Group, 136),
                Amount("ComparisonAmount", c.Previous, c.Group, 136),
                Amount("Change", c.Change, c.Group, 122),
                Percent("ChangePercent", c.Percent, c.Group, 96)
            };
        }

        /// <summary>
        /// A null format is replaced by a two-decimal ReportAmountFormat, so callers may pass null.
        /// Nulls and DBNull become an empty string for the Integer kind, and for the Date kind and
        /// the default branch as well.
        /// </summary>
        public string FormatValue(object value, ReportAmountFormat format)
        {
            var af = format ?? ReportAmountFormat.FromDecimals(2, true, true);
            switch (Kind)
            {
                case ReportColumnKind.Amount:
                    // If the value cannot be read as a decimal but is a non-blank string, the
                    // trimmed text is shown as is. For example, " n/a " displays as "n/a" instead
                    // of the formatter's output for a null amount.
                    decimal? amount = ReportAmountFormat.ToDecimal(value);
                    string rawText = value as string;
                    if (!amount.HasValue && !string.IsNullOrWhiteSpace(rawText))
                        return rawText.Trim();
                    return af.Format(amount);
                case ReportColumnKind.Percent:
                    return af.FormatPercent(ReportAmountFormat.ToDecimal(value));
                case ReportColumnKind.Integer:
                    decimal? integer = ReportAmountFormat.ToDecimal(value);
                    // Math.Round with no mode uses banker's rounding, so 2.5 gives "2" and 3.5
                    // gives "4". The invariant N0 format adds comma grouping, so 1234.6 gives
                    // "1,235".
                    return integer.HasValue ? Math.Round(integer.Value, 0).ToString("N0", Inv) : string.Empty;
                case ReportColumnKind.Date:
                    if (value is DateTime) return ((DateTime)value).ToString(DateFormat, Inv);
                    return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value, Inv);
                default:
                    return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value, Inv);
            }
        }

        /// <summary>
        /// The printed caption joins GroupCaption and Caption with the UiStrings separator when a
        /// group is set. A column prints only when both Visible and Printable are true, and
        /// Exportable is not consulted here.
        /// </summary>
        public StandardGridPrintExportService.GridColumnDefinition ToPrintColumn()
        {
            var column = new StandardGridPrintExportService.GridColumnDefinition
            {
                FieldName = Key,
                Caption = string.IsNullOrWhiteSpace(GroupCaption) ? Caption : GroupCaption + UiStrings.PayTypeSeparator() + Caption,
                WidthWeight = PrintWeight,
                Visible = Visible && Printable
            };

            // Each kind maps to a print data type and alignment. Amount and Percent are
            // right-aligned (Far), Date, Integer and Code are centered, and every other kind is
            // near-aligned text.
            switch (Kind)
            {
                case ReportColumnKind.Amount:
                    column.DataType = StandardGridPrintExportService.ColumnDataType.Amount;
                    column.Alignment = HorzAlignment.Far;
                    break;
                case ReportColumnKind.Percent:
                    column.DataType = StandardGridPrintExportService.ColumnDataType.Percentage;
                    column.PercentageValueIsFraction = false; // New report display stores 1 for 1%.
                    column.Alignment = HorzAlignment.Far;
                    break;
                case ReportColumnKind.Date:
                    column.DataType = StandardGridPrintExportService.ColumnDataType.Date;
                    column.Alignment = HorzAlignment.Center;
                    break;
                case ReportColumnKind.Integer:
                    column.DataType = StandardGridPrintExportService.ColumnDataType.Integer;
                    column.Alignment = HorzAlignment.Center;
                    break;
                case ReportColumnKind.Code:
                    column.DataType = StandardGridPrintExportService.ColumnDataType.Text;
                    column.Alignment = HorzAlignment.Center;
                    break;
                default:
                    column.DataType = StandardGridPrintExportService.ColumnDataType.Text;
                    column.Alignment = HorzAlignment.Near;
                    break;
            }

            return column;
        }

        /// <summary>
        /// These values match the default width arguments of the factories. Text gets 0, which its
        /// factory then sets again explicitly.
        /// </summary>
        private static double DefaultWidth(ReportColumnKind kind)
        {
            switch (kind)
            {
                case ReportColumnKind.Amount: return 128;
                case ReportColumnKind.Percent: return 92;
                case ReportColumnKind.Code: return 104;
                case ReportColumnKind.Date: return 100;
                case ReportColumnKind.Integer: return 64;
                default: return 0;
            }
        }

        /// <summary>
        /// Invariant culture keeps digits, grouping and date separators the same whatever the
        /// current thread culture is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }

    /// <summary>Resolved caption text for the current/comparison comparison grid group.</summary>
    public sealed class ComparisonColumnCaptions
    {
        /// <summary>
        /// The current caption always carries the currency sign and the as-of date. The previous
        /// column shows a date, and the group caption changes, only when a comparison exists and
        /// has a PreviousAsOf. Otherwise Previous keeps the fixed fallback and Group keeps its
        /// default.
        /// </summary>
        public static ComparisonColumnCaptions ForAsOf(DateTime currentAsOf, ReportComparisonResolution comparison)
        {
            var captions = new ComparisonColumnCaptions();
            captions.Current = "₪ " + MelroliaFormats.FormatDate(currentAsOf);
            if (comparison != null && comparison.HasComparison && comparison.PreviousAsOf.HasValue)
            {
                captions.Previous = "₪ " + MelroliaFormats.FormatDate(comparison.PreviousAsOf.Value);
                // Manual comparisons and fiscal-year comparisons get different group captions,
                // chosen through UseManual, which means Source is Manual.
                captions.Group = comparison.UseManual ? "مقارنة مؤقتة" : "مقارنة مع سنة مالية سابقة";
            }
            else
            {
                captions.Previous = "المقابل";
            }
            return captions;
        }

        /// <summary>
        /// These defaults are what ComparisonGroup uses when it is given null captions.
        /// </summary>
        public string Group { get; set; } = "المقابل";
        public string Current { get; set; } = "الحالي";
        public string Previous { get; set; } = "المقابل";
        public string Change { get; set; } = "التغيير";
        public string Percent { get; set; } = "النسبة";
    }

    public sealed class ReportValidationMessage
    {
        /// <summary>
        /// A null code or text is stored as empty, so consumers can read the properties without
        /// null checks.
        /// </summary>
        public ReportValidationMessage(ReportValidationStatus severity, string code, string text)
        {
            Severity = severity;
            Code = code ?? string.Empty;
            Text = text ?? string.Empty;
        }

        public ReportValidationStatus Severity { get; private set; }
        public string Code { get; private set; }
        public string Text { get; private set; }
    }

    public sealed class ReportValidationState
    {
        /// <summary>
        /// A shared instance with status None and no messages. FromDataTable returns it for a null
        /// table.
        /// </summary>
        public static readonly ReportValidationState Empty = new ReportValidationState(ReportValidationStatus.None, null, null);

        public ReportValidationState(ReportValidationStatus status, IEnumerable<ReportValidationMessage> messages, string sourceCaption = null)
        {
            Status = status;
            // The messages are copied into a new list at construction, so a lazy sequence is
            // enumerated exactly once. An empty sequence and a null one both give an empty
            // collection.
            Messages = new ReadOnlyCollection<ReportValidationMessage>((messages ?? Enumerable.Empty<ReportValidationMessage>()).ToList());
            SourceCaption = sourceCaption ?? string.Empty;
        }

        public ReportValidationStatus Status { get; private set; }
        public IReadOnlyList<ReportValidationMessage> Messages { get; private set; }
        public string SourceCaption { get; private set; }

        /// <summary>
        /// Only Danger blocks official output; Warning, Info, Ok and None do not.
        /// </summary>
        public bool BlocksOfficialOutput
        {
            get { return Status == ReportValidationStatus.Danger; }
        }

        public string BadgeText
        {
            get
            {
                // Counts the messages whose Severity is at or above Warning in the enum's order.
                // With 0 or 1 such messages the singular badge is used; with 3, the plural text
                // ends in "3".
                int danger = Messages.Count(m => m.Severity >= ReportValidationStatus.Warning);
                switch (Status)
                {
                    case ReportValidationStatus.Ok: return "سليم";
                    case ReportValidationStatus.Info: return "موجز";
                    case ReportValidationStatus.Warning: return danger <= 1 ? "تنبيه" : "تنبيهات: " + danger.ToString(CultureInfo.InvariantCulture);
                    case ReportValidationStatus.Danger: return danger <= 1 ? "⚠ يوجد اختلاف" : "⚠ اختلافات: " + danger.ToString(CultureInfo.InvariantCulture);
                    default: return string.Empty;
                }
            }
        }

        /// <summary>
        /// The comparison trims the input and ignores case, so " Danger " parses as Danger. Null,
        /// empty and unknown text all give None.
        /// </summary>
        public static ReportValidationStatus ParseStatus(string value)
        {
            var t = (value ?? string.Empty).Trim();
            if (t.Equals("danger", StringComparison.OrdinalIgnoreCase)) return ReportValidationStatus.Danger;
            if (t.Equals("warning", StringComparison.OrdinalIgnoreCase)) return ReportValidationStatus.Warning;
            if (t.Equals("info", StringComparison.OrdinalIgnoreCase)) return ReportValidationStatus.Info;
            if (t.Equals("ok", StringComparison.OrdinalIgnoreCase)) return ReportValidationStatus.Ok;
            return ReportValidationStatus.None;
        }

        /// <summary>
        /// Status, messages, codes and source caption are read from the table's extended
        /// properties. Messages are split on " | " or a newline with empty pieces dropped. Codes
        /// are split on commas and paired with messages by position. A message with no code at its
        /// position gets an empty code.
        /// </summary>
        public static ReportValidationState FromDataTable(DataTable data)
        {
            if (data == null) return Empty;
            ReportValidationStatus status = ParseStatus(PropertyText(data, ReportDataProperties.ValidationStatus));
            string[] captions = PropertyText(data, ReportDataProperties.ValidationMessages).Split(new[] { " | ", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            string[] codes = PropertyText(data, ReportDataProperties.ValidationCodes).Split(new[] { ',' });
            var messages = new List<ReportValidationMessage>();
            for (int i = 0; i < captions.Length; i++)
            {
                string code = i < codes.Length ? codes[i].Trim() : string.Empty;
                ReportValidationStatus s = status;
                // The table-wide status is overridden per message only by a code suffix. For
                // example, with status Warning, messages "A | B" and codes "X.INFO", message A
                // becomes Info with code "X.INFO", and B stays Warning with an empty code.
                if (code.EndsWith(".INFO", StringComparison.OrdinalIgnoreCase)) s = ReportValidationStatus.Info;
                else if (code.EndsWith(".OK", StringComparison.OrdinalIgnoreCase)) s = ReportValidationStatus.Ok;
                messages.Add(new ReportValidationMessage(s, code, captions[i].Trim()));
            }
            return new ReportValidationState(status, messages, PropertyText(data, ReportDataProperties.ValidationSourceCaption));
        }

        /// <summary>
        /// A missing key gives an empty string, so the Split calls above never see null.
        /// </summary>
        private static string PropertyText(DataTable table, string key)
        {
            return table.ExtendedProperties.ContainsKey(key)
                ? Convert.ToString(table.ExtendedProperties[key], CultureInfo.InvariantCulture) ?? string.Empty
                : string.Empty;
        }
    }

    public sealed class ReportChip
    {
        /// <summary>
        /// Tone defaults to Neutral. Glyph and Tooltip are stored as given and may stay null; only
        /// Caption and Value are coerced to empty.
        /// </summary>
        public ReportChip(string glyph, string caption, string value, ReportChipTone tone = ReportChipTone.Neutral, string tooltip = null)
        {
            Glyph = glyph;
            Caption = caption ?? string.Empty;
            Value = value ?? string.Empty;
            Tone = tone;
            Tooltip = tooltip;
        }

        public string Glyph { get; private set; }
        public string Caption { get; private set; }
        public string Value { get; private set; }
        public ReportChipTone Tone { get; private set; }
        public string Tooltip { get; private set; }
        /// <summary>
        /// With an empty caption only the value is shown. BuildChips creates such chips for choice
        /// captions.
        /// </summary>
        public string PlainText
        {
            get { return Caption.Length == 0 ? Value : Caption + ": " + Value; }
        }
    }

    /// <summary>Fiscal year row.</summary>
    public sealed class ReportFiscalYear
    {
        /// <summary>
        /// A blank name falls back to the start year as text. Both dates are stored without their
        /// time part. A closed year can never be flagged manual-comparative, so StatusText resolves
        /// to exactly one of three states.
        /// </summary>
        public ReportFiscalYear(int id, string name, DateTime start, DateTime end, bool isClosed, bool isActive, bool isManualComparative = false)
        {
            Id = id;
            Name = string.IsNullOrWhiteSpace(name) ? start.Year.ToString(Inv) : name.Trim();
            Start = start.Date;
            End = end.Date;
            IsClosed = isClosed;
            IsActive = isActive;
            IsManualComparative = !isClosed && isManualComparative;
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
        public DateTime Start { get; private set; }
        public DateTime End { get; private set; }
        public bool IsClosed { get; private set; }
        public bool IsActive { get; private set; }
        public bool IsManualComparative { get; private set; }
        public string StatusText { get { return IsClosed ? "مغلقة" : IsManualComparative ? "مغلقة - مؤقتة" : "السارية"; } }
        public string StartText { get { return MelroliaFormats.FormatDate(Start); } }
        public string EndText { get { return MelroliaFormats.FormatDate(End); } }
        public string RangeText { get { return "من " + StartText + " إلى " + EndText; } }
        /// <summary>
        /// Both ends are inclusive and the time of day is ignored, so any moment on End counts as
        /// inside.
        /// </summary>
        public bool Contains(DateTime date) { return date.Date >= Start && date.Date <= End; }
        public override string ToString() { return Name; }
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }

    /// <summary>Cost center row.</summary>
    public sealed class ReportCostCenter
    {
        /// <summary>
        /// Id 0 marks the "all centers" entry. Display shows only its name because Id 0 skips the
        /// code prefix.
        /// </summary>
        public static readonly ReportCostCenter All = new ReportCostCenter(0, string.Empty, "كل مراكز التكلفة", null);

        public ReportCostCenter(int id, string code, string name, int? parentId)
        {
            Id = id;
            Code = (code ?? string.Empty).Trim();
            Name = (name ?? string.Empty).Trim();
            // A parent id of zero or less is stored as null, so 0 never acts as a parent
            // reference.
            ParentId = parentId.HasValue && parentId.Value > 0 ? parentId : null;
        }

        public int Id { get; private set; }
        public string Code { get; private set; }
        public string Name { get; private set; }
        public int? ParentId { get; private set; }
        /// <summary>
        /// Depth, HasChildren and IsActive can be set only from within this assembly, after
        /// construction.
        /// </summary>
        public int Depth { get; internal set; }
        public bool HasChildren { get; internal set; }
        public bool IsActive { get; internal set; } = true;
        /// <summary>
        /// Each level indents 14 units, so a center at depth 3 is indented 42.
        /// </summary>
        public double IndentWidth { get { return Depth * 14d; } }
        /// <summary>
        /// The code and separator are shown in front of the name unless Id is 0 or the code is
        /// empty. A fixed suffix is appended when the center is inactive.
        /// </summary>
        public string Display { get { return (Id == 0 || Code.Length == 0 ? Name : Code + UiStrings.PayTypeSeparator() + Name) + (IsActive ? string.Empty : " - غير فعال"); } }
        public override string ToString() { return Display; }
    }

    /// <summary>
    /// A mutable result describing which previous period a report compares against. The Disabled
    /// and Failed factories leave HasComparison false and Source at its default value.
    /// </summary>
    public sealed class ReportComparisonResolution
    {
        public ReportComparisonMode Mode { get; set; }
        public bool HasComparison { get; set; }
        public FinancialComparisonPreviousSource Source { get; set; }
        public int? PreviousFiscalYearId { get; set; }
        public string PreviousFiscalYearName { get; set; }
        public DateTime? PreviousAsOf { get; set; }
        public DateTime? PreviousFrom { get; set; }
        public bool UseManual { get { return Source == FinancialComparisonPreviousSource.Manual; } }
        public string SourceCaption { get; set; }
        public string Error { get; set; }
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static ReportComparisonResolution Disabled()
        {
            return new ReportComparisonResolution
            {
                Mode = ReportComparisonMode.None,
                SourceCaption = "بلا مقارنة"
            };
        }

        /// <summary>
        /// A blank error message is replaced by a default message, and a non-blank one is trimmed.
        /// </summary>
        public static ReportComparisonResolution Failed(ReportComparisonMode mode, string error)
        {
            return new ReportComparisonResolution
            {
                Mode = mode,
                SourceCaption = "مقارنة غير صالحة",
                Error = string.IsNullOrWhiteSpace(error) ? "تعذر استخراج صف المقارنة." : error.Trim()
            };
        }

        public string ShortText
        {
            get
            {
                // The checks run in priority order. An error wins over everything. Next, a missing
                // comparison is split into "disabled" (Mode None) and "enabled but nothing found".
                // Then a manual comparison is separated from a fiscal-year comparison. A " → date"
                // suffix is added only when PreviousAsOf is set.
                if (!string.IsNullOrWhiteSpace(Error)) return "مقارنة غير صالحة";
                if (!HasComparison) return Mode == ReportComparisonMode.None ? "بلا مقارنة" : "لا توجد مقارنة";
                string date = PreviousAsOf.HasValue ? " → " + MelroliaFormats.FormatDate(PreviousAsOf.Value) : string.Empty;
                if (UseManual) return "مؤقتة" + date;
                return (string.IsNullOrWhiteSpace(PreviousFiscalYearName) ? "سنة مالية محددة" : "مع " + PreviousFiscalYearName) + date;
            }
        }
    }

    /// <summary>Immutable report data query.</summary>
    public sealed class ReportQuery
    {
        /// <summary>Hidden suffix of the choice key that keeps a lookup's display name (ReportLookupBinding): returns its own name.</summary>
        public const string NameSuffix = nameof(NameSuffix);

        /// <summary>
        /// Internal, so queries are created only through ReportQueryBuilder.
        /// </summary>
        internal ReportQuery(ReportQueryBuilder builder)
        {
            ReportKey = builder.ReportKey ?? string.Empty;
            FiscalYear = builder.FiscalYear;
            // Times of day are dropped here, so the fingerprint and the chips see whole dates
            // only.
            DateFrom = builder.DateFrom.Date;
            DateTo = builder.DateTo.Date;
            ComparisonMode = builder.ComparisonMode;
            ComparisonFiscalYearId = builder.ComparisonFiscalYearId;
            CostCenterId = builder.CostCenterId;
            // A blank name falls back to a numbered caption for a positive id, or to the
            // all-centers caption otherwise.
            CostCenterName = string.IsNullOrWhiteSpace(builder.CostCenterName) ? (builder.CostCenterId > 0 ? "مركز تكلفة #" + builder.CostCenterId.ToString(Inv) : "كل مراكز التكلفة") : builder.CostCenterName;
            // The child-center flags are forced false when no specific center is selected, so a
            // stale builder flag cannot widen an all-centers query.
            IncludeChildCenters = builder.IncludeChildCenters && builder.CostCenterId > 0;
            ChildCentersAvailable = builder.ChildCentersAvailable && builder.CostCenterId > 0;
            // A null list becomes empty, and the ids are de-duplicated and sorted, so [5, 2, 5]
            // becomes [2, 5].
            CostCenterIds = new ReadOnlyCollection<int>((builder.CostCenterIds ?? new List<int>()).Distinct().OrderBy(x => x).ToList());
            AccountId = builder.AccountId;
            AccountCode = builder.AccountCode ?? string.Empty;
            AccountName = builder.AccountName ?? string.Empty;
            // The dictionaries are copied with a case-insensitive comparer. If a builder
            // dictionary holds keys that differ only in case, the copy constructor throws
            // ArgumentException.
            Toggles = new ReadOnlyDictionary<string, bool>(new Dictionary<string, bool>(builder.Toggles, StringComparer.OrdinalIgnoreCase));
            Choices = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(builder.Choices, StringComparer.OrdinalIgnoreCase));
            ChoiceCaptions = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(builder.ChoiceCaptions, StringComparer.OrdinalIgnoreCase));
            // Local time. It is not part of the fingerprint, so two identical queries built at
            // different moments share one Fingerprint.
            CreatedAt = DateTime.Now;
            Fingerprint = ComputeFingerprint();
        }

        public string ReportKey { get; private set; }
        public ReportFiscalYear FiscalYear { get; private set; }
        public int FiscalYearId { get { return FiscalYear == null ? 0 : FiscalYear.Id; } }
        public DateTime DateFrom { get; private set; }
        public DateTime DateTo { get; private set; }
        public DateTime AsOf { get { return DateTo; } }
        public ReportComparisonMode ComparisonMode { get; private set; }
        public int? ComparisonFiscalYearId { get; private set; }
        public int CostCenterId { get; private set; }
        public string CostCenterName { get; private set; }
        public bool IncludeChildCenters { get; private set; }
        public bool ChildCentersAvailable { get; private set; }
        /// <summary>
        /// Produces the same text as the cost-center chip in BuildChips.
        /// </summary>
        public string CostCenterCaption { get { return CostCenterId <= 0 ? "كل مراكز التكلفة" : CostCenterName + (IncludeChildCenters ? " + الفروع" : string.Empty); } }
        public IReadOnlyList<int> CostCenterIds { get; private set; }
        public int AccountId { get; private set; }
        public string AccountCode { get; private set; }
        public string AccountName { get; private set; }
        public IReadOnlyDictionary<string, bool> Toggles { get; private set; }
        public IReadOnlyDictionary<string, string> Choices { get; private set; }
        public IReadOnlyDictionary<string, string> ChoiceCaptions { get; private set; }
        public DateTime CreatedAt { get; private set; }
        public string Fingerprint { get; private set; }

        /// <summary>
        /// A null key returns the fallback instead of letting TryGetValue throw. Key lookup ignores
        /// case because of the comparer set in the constructor.
        /// </summary>
        public bool Toggle(string key, bool fallback = false)
        {
            bool result;
            return key != null && Toggles.TryGetValue(key, out result) ? result : fallback;
        }

        public string Choice(string key, string fallback = null)
        {
            string result;
            return key != null && Choices.TryGetValue(key, out result) ? result : fallback;
        }

        /// <summary>
        /// Every field that feeds the fingerprint is copied back, so building from this builder
        /// reproduces the same Fingerprint, while CreatedAt takes a new value. CostCenterName
        /// carries the resolved name, so any fallback caption becomes an explicit name.
        /// </summary>
        public ReportQueryBuilder ToBuilder()
        {
            var b = new ReportQueryBuilder
            {
                ReportKey = ReportKey,
                FiscalYear = FiscalYear,
                DateFrom = DateFrom,
                DateTo = DateTo,
                ComparisonMode = ComparisonMode,
                ComparisonFiscalYearId = ComparisonFiscalYearId,
                CostCenterId = CostCenterId,
                CostCenterName = CostCenterName,
                IncludeChildCenters = IncludeChildCenters,
                ChildCentersAvailable = ChildCentersAvailable,
                CostCenterIds = CostCenterIds.ToList(),
                AccountId = AccountId,
                AccountCode = AccountCode,
                AccountName = AccountName
            };
            foreach (var item in Toggles) b.Toggles[item.Key] = item.Value;
            foreach (var item in Choices) b.Choices[item.Key] = item.Value;
            foreach (var item in ChoiceCaptions) b.ChoiceCaptions[item.Key] = item.Value;
            return b;
        }

        /// <summary>
        /// Chips are added in a fixed order. First comes the fiscal year when one is set, then
        /// either the as-of date or the from–to period. Next comes the comparison when one is
        /// passed, then the cost center, then the account when AccountId is positive. Last comes
        /// one caption-less chip for each non-blank choice caption.
        /// </summary>
        public IReadOnlyList<ReportChip> BuildChips(ReportComparisonResolution comparison = null, bool asOfOnly = false)
        {
            var chips = new List<ReportChip>();
            // An open fiscal year gets the Info tone and a closed one Neutral. The tooltip shows
            // the year's date range.
            if (FiscalYear != null) chips.Add(new ReportChip("ecT", "السنة", FiscalYear.Name + UiStrings.ArabicWordsSeparator() + FiscalYear.StatusText, FiscalYear.IsClosed ? ReportChipTone.Neutral : ReportChipTone.Info, FiscalYear.RangeText));
            chips.Add(asOfOnly ? new ReportChip("ect", "حتى", MelroliaFormats.FormatDate(DateTo)) : new ReportChip("ect", "الفترة", "من " + MelroliaFormats.FormatDate(DateFrom) + " إلى " + MelroliaFormats.FormatDate(DateTo)));
            if (comparison != null)
            {
                // The comparison chip is Warning when there is an error or the comparison is
                // manual, and Neutral otherwise. Its tooltip shows the error when present, or else
                // the source caption.
                ReportChipTone tone = string.IsNullOrWhiteSpace(comparison.Error) ? (comparison.UseManual ? ReportChipTone.Warning : ReportChipTone.Neutral) : ReportChipTone.Warning;
                chips.Add(new ReportChip("ecU", "المقابل", comparison.ShortText, tone, string.IsNullOrWhiteSpace(comparison.Error) ? comparison.SourceCaption : comparison.Error));
            }

            string cost = CostCenterId > 0
                ? CostCenterName + (IncludeChildCenters ? " + الفروع" : string.Empty)
                : "كل مراكز التكلفة";
            chips.Add(new ReportChip("ecv", "مركز تكلفة", cost, CostCenterId > 0 ? ReportChipTone.Info : ReportChipTone.Neutral));

            if (AccountId > 0) chips.Add(new ReportChip("tH", "حساب", (AccountCode.Length > 0 ? AccountCode + UiStrings.PayTypeSeparator() : string.Empty) + AccountName, ReportChipTone.Info));
            foreach (var item in ChoiceCaptions)
                if (!string.IsNullOrWhiteSpace(item.Value)) chips.Add(new ReportChip(null, string.Empty, item.Value));
            return chips;
        }

        /// <summary>
        /// Fields are appended in a fixed order. Toggles and choices are sorted case-insensitively,
        /// so insertion order does not change the result. For example, toggles b=true and A=false
        /// give "|tg:A=no|tg:b=yes". Names, CostCenterIds, ChildCentersAvailable, ChoiceCaptions
        /// and CreatedAt are left out, and keys and values are appended as they are.
        /// </summary>
        private string ComputeFingerprint()
        {
            var sb = new StringBuilder();
            sb.Append("key=").Append(ReportKey).Append("|fy=").Append(FiscalYearId.ToString(Inv))
              .Append("|from=").Append(DateFrom.ToString("yyyy-MM-dd", Inv))
              .Append("|to=").Append(DateTo.ToString("yyyy-MM-dd", Inv))
              .Append("|cmpMode=").Append(((int)ComparisonMode).ToString(Inv))
              .Append("|cmpFy=").Append(ComparisonFiscalYearId.HasValue ? ComparisonFiscalYearId.Value.ToString(Inv) : UiStrings.EmptyMarker())
              .Append("|cc=").Append(CostCenterId.ToString(Inv))
              .Append("|children=").Append(IncludeChildCenters ? "yes" : "no")
              .Append("|account=").Append(AccountId.ToString(Inv));
            foreach (var item in Toggles.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)) sb.Append("|tg:").Append(item.Key).Append('=').Append(item.Value ? "yes" : "no");
            foreach (var item in Choices.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)) sb.Append("|ch:").Append(item.Key).Append('=').Append(item.Value);
            return sb.ToString();
        }

        /// <summary>
        /// Invariant culture keeps the fingerprint's digits and dates the same under any thread
        /// culture.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
