/*
 * Turns a set of active canonical disclosure numbers into display numbers and applies them to
 * definitions, picker and catalog texts, and statement tables. A map comes from one of two
 * factories. Canonical keeps numbers as they are, with an optional activity filter.
 * FromActiveNumbers always filters and can give the active numbers sequential numbers 1..n in
 * ascending order. Every method reads three collections that are never changed after construction:
 * the optional active set, the canonical-to-sequential dictionary, and the optional active-primary
 * set used to spot supplements whose primary note is inactive. Statement reference strings are
 * parsed, filtered against the active set, renumbered and rejoined, either on a copied DataTable
 * or in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace RalveDor.AppReports.Accounts
{
    /// <summary>
    /// Maps canonical disclosure numbers to display numbers and filters out inactive disclosures.
    /// </summary>
    public sealed class DisclosureNumberingMap
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Empty in canonical mode; in sequential mode it maps each active canonical number to its
        /// 1-based position.
        /// </summary>
        private readonly Dictionary<int, int> _canonicalToSequential;
        /// <summary>
        /// Null means no activity filter, so every positive number counts as active; an empty set
        /// means nothing is active.
        /// </summary>
        private readonly HashSet<int> _activeCanonicalNumbers;
        /// <summary>
        /// Canonical numbers that have an active non-supplementary disclosure; null turns off
        /// orphan-supplement detection in ApplyToDefinition.
        /// </summary>
        private readonly HashSet<int> _activePrimaryCanonicalNumbers;

        private DisclosureNumberingMap(
            bool isSequential,
            HashSet<int> activeCanonicalNumbers,
            Dictionary<int, int> canonicalToSequential,
            HashSet<int> activePrimaryCanonicalNumbers = null)
        {
            IsSequential = isSequential;
            _activeCanonicalNumbers = activeCanonicalNumbers;
            // Guarantees a non-null dictionary, so lookups never need a null check.
            _canonicalToSequential = canonicalToSequential ?? new Dictionary<int, int>();
            _activePrimaryCanonicalNumbers = activePrimaryCanonicalNumbers;
        }

        public bool IsSequential { get; }

        public bool HasActiveFilter => _activeCanonicalNumbers != null;

        public IReadOnlyDictionary<int, int> CanonicalToSequential => _canonicalToSequential;

        public static DisclosureNumberingMap Canonical(
            IEnumerable<int> activeCanonicalNumbers = null,
            IEnumerable<int> activePrimaryCanonicalNumbers = null)
        {
            // Non-positive numbers are dropped; a null argument leaves the filter off rather than
            // making everything inactive.
            var active = activeCanonicalNumbers == null
                ? null
                : new HashSet<int>(activeCanonicalNumbers.Where(n => n > 0));
            var activePrimary = activePrimaryCanonicalNumbers == null
                ? null
                : new HashSet<int>(activePrimaryCanonicalNumbers.Where(n => n > 0));
            return new DisclosureNumberingMap(false, active, new Dictionary<int, int>(), activePrimary);
        }

        public static DisclosureNumberingMap FromActiveNumbers(
            IEnumerable<int> activeCanonicalNumbers,
            bool sequential,
            IEnumerable<int> activePrimaryCanonicalNumbers = null)
        {
            // Active numbers are cleaned and sorted so sequential numbers follow canonical order;
            // unlike Canonical, a null argument becomes an empty set that filters out everything.
            var ordered = (activeCanonicalNumbers ?? Enumerable.Empty<int>())
                .Where(n => n > 0)
                .Distinct()
                .OrderBy(n => n)
                .ToList();
            var active = new HashSet<int>(ordered);
            var activePrimary = activePrimaryCanonicalNumbers == null
                ? null
                : new HashSet<int>(activePrimaryCanonicalNumbers.Where(n => n > 0));

            var map = new Dictionary<int, int>();
            if (sequential)
            {
                // Example: active {9, 3, 5, 3, 0} becomes ordered [3, 5, 9] and maps 3 to 1, 5 to
                // 2 and 9 to 3.
                for (int i = 0; i < ordered.Count; i++)
                    map[ordered[i]] = i + 1;
            }

            return new DisclosureNumberingMap(sequential, active, map, activePrimary);
        }

        public bool IsActiveCanonical(int canonicalScheduleNumber)
        {
            // Zero or negative numbers are never active, even without a filter.
            if (canonicalScheduleNumber <= 0)
                return false;
            return _activeCanonicalNumbers == null || _activeCanonicalNumbers.Contains(canonicalScheduleNumber);
        }

        public bool TryGetSequentialNumber(int canonicalScheduleNumber, out int sequentialNumber)
        {
            // Fails in canonical mode and for numbers missing from the map (the inactive ones),
            // and sets the out value to 0 in those cases.
            if (IsSequential
                && _canonicalToSequential.TryGetValue(canonicalScheduleNumber, out sequentialNumber)
                && sequentialNumber > 0)
                return true;

            sequentialNumber = 0;
            return false;
        }

        public int ResolveEffectiveNumber(int canonicalScheduleNumber)
        {
            if (canonicalScheduleNumber <= 0)
                return 0;
            // In sequential mode an inactive number falls back to its canonical number instead of
            // 0.
            return TryGetSequentialNumber(canonicalScheduleNumber, out int sequentialNumber)
                ? sequentialNumber
                : canonicalScheduleNumber;
        }

        public DisclosureDefinition ApplyToDefinition(DisclosureDefinition definition)
        {
            // Null and unnumbered definitions are returned unchanged.
            if (definition == null || definition.ScheduleNumber <= 0)
                return definition;

            // A supplement whose primary disclosure is inactive is shown as a standalone note.
            bool orphanSupplement = definition.IsSupplementarySchedule
                && _activePrimaryCanonicalNumbers != null
                && !_activePrimaryCanonicalNumbers.Contains(definition.ScheduleNumber);

            // Canonical numbering with no orphan to fix returns the same instance, not a copy.
            if (!IsSequential && !orphanSupplement)
                return definition;

            // An orphan in canonical mode, or an inactive number, keeps its canonical number as
            // the override.
            int displayNumber = TryGetSequentialNumber(definition.ScheduleNumber, out int sequentialNumber)
                ? sequentialNumber
                : definition.ScheduleNumber;

            // The copy carries the display number, so the catalog definition keeps its canonical
            // ScheduleNumber.
            var result = definition.WithDisplayScheduleNumber(displayNumber);
            // Clearing the flag drops the supplement prefix from the copy's DisplayName.
            if (orphanSupplement)
                result.IsSupplementarySchedule = false;
            return result;
        }

        /// <summary>
        /// Gives one of three numbered forms: the canonical number alone, the sequential number
        /// followed by the canonical one, or the canonical number in the dOu/KB wrapper when
        /// sequential mode has no entry for it. Supplements get the dOT prefix in each form.
        /// </summary>
        public string FormatCatalogSubLine(DisclosureDefinition definition)
        {
            if (definition == null)
                return string.Empty;
            if (definition.ScheduleNumber <= 0)
                return definition.Name ?? string.Empty;

            string prefix = definition.IsSupplementarySchedule ? Localization2.UiStrings.dOT() : string.Empty;
            if (!IsSequential)
                return prefix + Localization2.UiStrings.DOV() + definition.ScheduleNumber.ToString(Inv) + Localization2.UiStrings.EU();

            if (TryGetSequentialNumber(definition.ScheduleNumber, out int sequentialNumber))
                return prefix + Localization2.UiStrings.DOV() + sequentialNumber.ToString(Inv)
                    + Localization2.UiStrings.dOU() + definition.ScheduleNumber.ToString(Inv) + Localization2.UiStrings.KB();

            return prefix + Localization2.UiStrings.dOu() + definition.ScheduleNumber.ToString(Inv) + Localization2.UiStrings.KB();
        }

        /// <summary>
        /// In canonical mode, or for unnumbered definitions, DisplayName is returned as is.
        /// Otherwise a renumbered copy's DisplayName is followed by the canonical number, or dOv is
        /// appended when the number has no sequential entry.
        /// </summary>
        public string FormatPickerCaption(DisclosureDefinition definition)
        {
            if (definition == null)
                return string.Empty;
            if (!IsSequential || definition.ScheduleNumber <= 0)
                return definition.DisplayName;

            if (TryGetSequentialNumber(definition.ScheduleNumber, out int sequentialNumber))
                return definition.WithDisplayScheduleNumber(sequentialNumber).DisplayName
                    + Localization2.UiStrings.dOV() + definition.ScheduleNumber.ToString(Inv) + Localization2.UiStrings.KB();

            return definition.DisplayName + Localization2.UiStrings.dOv();
        }

        /// <summary>
        /// Rewrites a statement's note references (single numbers and short ranges) to the active display numbers.
        /// </summary>
        public string FormatStatementReferences(string raw)
        {
            // Blank input gives an empty string, not the original whitespace.
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;
            // With neither renumbering nor filtering there is nothing to change, so the text comes
            // back untouched, formatting included.
            if (!IsSequential && _activeCanonicalNumbers == null)
                return raw;

            // A sorted set removes duplicates and orders the output by display number, so the
            // original token order and spacing are not kept.
            var numbers = new SortedSet<int>();
            // The separators are ASCII and Arabic commas and semicolons plus slash; a hyphen is
            // not among them, so it is read as a range below.
            foreach (string part in raw.Split(new[] { ',', '،', ';', '؛', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string token = part.Trim();
                if (token.Length == 0)
                    continue;

                int dash = token.IndexOf('-');
                // A range needs digits on both sides, a to not below from, and a span of at most
                // 35 steps (36 numbers). Anything else falls through to the single-number parse,
                // where a token such as 3-100 fails and is dropped, and a leading minus gives a
                // negative number that AddReference ignores.
                if (dash > 0 && dash < token.Length - 1
                    && int.TryParse(token.Substring(0, dash).Trim(), NumberStyles.Integer, Inv, out int from)
                    && int.TryParse(token.Substring(dash + 1).Trim(), NumberStyles.Integer, Inv, out int to)
                    && to >= from && to - from <= 35)
                {
                    for (int n = from; n <= to; n++)
                        AddReference(n, numbers);
                }
                else if (int.TryParse(token, NumberStyles.Integer, Inv, out int single))
                {
                    AddReference(single, numbers);
                }
            }

            // If every reference was inactive or unparsable, the result is empty.
            if (numbers.Count == 0)
                return string.Empty;
            // Example in sequential mode with active {3, 5, 9}: "3-5; 9" gives 1, 2 and 3 joined
            // by the Lh separator, and 4 is dropped as inactive.
            return string.Join(Localization2.UiStrings.Lh(), numbers.Select(n => n.ToString(Inv)));
        }

        /// <summary>
        /// Keeps only positive, active numbers and stores the display number in sequential mode,
        /// otherwise the canonical one.
        /// </summary>
        private void AddReference(int canonicalNumber, SortedSet<int> target)
        {
            if (canonicalNumber <= 0)
                return;
            if (_activeCanonicalNumbers != null && !_activeCanonicalNumbers.Contains(canonicalNumber))
                return;

            if (IsSequential)
            {
                if (_canonicalToSequential.TryGetValue(canonicalNumber, out int sequentialNumber) && sequentialNumber > 0)
                    target.Add(sequentialNumber);
                return;
            }

            target.Add(canonicalNumber);
        }

        /// <summary>
        /// Leaves the source untouched; it returns the same instance when there is no reference
        /// column or nothing to rewrite, and otherwise rewrites a copy.
        /// </summary>
        public DataTable WithSyncedStatementReferences(DataTable src)
        {
            if (src == null || !src.Columns.Contains(Localization2.UiStrings.DGJ()))
                return src;
            if (!IsSequential && _activeCanonicalNumbers == null)
                return src;

            DataTable copy = src.Copy();
            // Makes sure every extended property of the source is on the copy, overwriting any
            // entry with the same key.
            foreach (DictionaryEntry entry in src.ExtendedProperties)
                copy.ExtendedProperties[entry.Key] = entry.Value;

            ApplyToStatementTableInPlace(copy);
            // Each table has its own DefaultView, so the source's sort expression is applied again
            // to the copy.
            copy.DefaultView.Sort = src.DefaultView.Sort;
            return copy;
        }

        public void ApplyToStatementTableInPlace(DataTable table)
        {
            if (table == null || !table.Columns.Contains(Localization2.UiStrings.DGJ()))
                return;
            if (!IsSequential && _activeCanonicalNumbers == null)
                return;

            DataColumn column = table.Columns[Localization2.UiStrings.DGJ()];
            // The column's read-only flag is lifted for the rewrite and restored in finally, even
            // when formatting throws.
            bool wasReadOnly = column.ReadOnly;
            if (wasReadOnly)
                column.ReadOnly = false;

            try
            {
                foreach (DataRow row in table.Rows)
                {
                    // Deleted rows are skipped because reading their current values throws; DBNull
                    // values stay as they are.
                    if (row.RowState == DataRowState.Deleted || row[column] == DBNull.Value)
                        continue;

                    string value = Convert.ToString(row[column]) ?? string.Empty;
                    // Whitespace-only values are left alone, and a value whose references are all
                    // inactive becomes an empty string.
                    if (!string.IsNullOrWhiteSpace(value))
                        row[column] = FormatStatementReferences(value);
                }
            }
            finally
            {
                if (wasReadOnly)
                    column.ReadOnly = true;
            }
        }
    }
}
