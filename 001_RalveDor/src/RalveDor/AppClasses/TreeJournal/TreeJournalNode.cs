/*
 * A tree node that a journal-entry grid binds to: each node holds one account's debit, credit,
 * notes and cost center for the entry being edited, plus that account's current ledger balance. It
 * raises PropertyChanged for every display property that depends on a changed value. Amounts are
 * edited only on non-main accounts, through Debit/Credit or their text forms, which parse through
 * TreeSheetJournalService. Each such edit pushes the change on each side up the Parent chain as a
 * delta, so main accounts show subtree totals, and then notifies the owner through
 * ValueChangedCallback. AssignAmountsSilently loads values with no rollup and no callback, so
 * ancestor totals must be set separately after a bulk load.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace RalveDor.AppClasses.TreeJournal
{
    /// <summary>
    /// عقدة شجرة القيود — طبقة عرض فقط.
    /// التجميع من الفروع للأصل يتم داخل الكود.
    /// </summary>
    public sealed class TreeJournalNode : INotifyPropertyChanged
    {
        /// <summary>
        /// Rounded to 6 places and never negative after the setters. On main accounts these hold
        /// rolled-up subtree totals written by ApplyAmounts.
        /// </summary>
        private decimal _debit;
        private decimal _credit;
        private bool _isExpanded = true;
        private string _notes = string.Empty;
        private int? _costCenterId;
        /// <summary>
        /// True only while AssignAmountsSilently runs. While it is set, the setters skip both the
        /// parent rollup and ValueChangedCallback.
        /// </summary>
        private bool _suppressRollup;

        /// <summary>
        /// The owner wires these callbacks. ValueChangedCallback fires after amount, notes or
        /// cost-center edits that are not suppressed. ExpansionChangedCallback fires only from the
        /// IsExpanded setter.
        /// </summary>
        internal Action<TreeJournalNode>? ValueChangedCallback;
        internal Action<TreeJournalNode>? ExpansionChangedCallback;
        internal Action<TreeJournalNode, string>? InvalidFormulaCallback;
        /// <summary>
        /// When set, this takes precedence over InvalidFormulaCallback. The bool is true for a
        /// parse error and false for a warning.
        /// </summary>
        internal Action<TreeJournalNode, string, bool>? FormulaFeedbackCallback;
        /// <summary>
        /// If this is null or returns blank text, CostCenterDisplayText falls back to a localized
        /// prefix plus the numeric id.
        /// </summary>
        internal Func<int?, string>? CostCenterLabelResolver;

        /// <summary>رقم الحساب</summary>
        public int AccountId { get; set; }

        /// <summary>رقم الأب للحساب الفرعي </summary>
        public int ParentAccountId { get; set; }

        public string AccountCode { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public TreeJournalNode? Parent { get; set; }
        public List<TreeJournalNode> Children { get; } = new();

        /// <summary>مستوى العقدة في الشجرة</summary>
        public int Level { get; set; }

        public string AccountType { get; set; } = string.Empty;

        /// <summary>
        /// تسمية التصنيف/الفئة.
        /// </summary>
        public string CategoryName { get; set; } = string.Empty;

        /// <summary>عائلة UAS.</summary>
        public string UasFamily { get; set; } = string.Empty;

        /// <summary>قيمة بحث مُطبّعة مسبقاً لتقليل تكلفة الفلترة.</summary>
        public string NormalizedSearchText { get; set; } = string.Empty;

        public bool IsMainAccount { get; set; }

        /// <summary>رمز نوع الحساب.</summary>
        public int DMType { get; set; }

        /// <summary>طبيعة حركة الحساب حسب واجهة المستخدم: true = مدين الطبيعة، false = دائن الطبيعة.</summary>
        public bool IsDebitNormal
        {
            get
            {
                // A recognised type name decides first, using an ordinal case-insensitive
                // comparison.
                if (string.Equals(AccountType, "اصول", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(AccountType, "مصاريف", StringComparison.OrdinalIgnoreCase))
                    return true;

                if (string.Equals(AccountType, "خصوم", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(AccountType, "حقوق ملكية", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(AccountType, "إيرادات", StringComparison.OrdinalIgnoreCase))
                    return false;

                // Any other type falls back on DMType: values 0 and 1 count as debit-normal, and
                // every other value counts as credit-normal.
                return DMType == 0 || DMType == 1;
            }
        }

        public string NatureShortText => IsDebitNormal ? "شكل مدين" : "شكل دائن";

        /// <summary>نوع الحساب بالعربية (من AccountType أو CategoryName) لشارات شجرة الحسابات.</summary>
        public string TypeArabicText
        {
            get
            {
                // Unlike IsDebitNormal, this matches exactly after trimming. An unmatched type
                // shows CategoryName, or the nature text when CategoryName is blank.
                string t = (AccountType ?? string.Empty).Trim();
                if (t == "اصول") return "أصول";
                if (t == "خصوم") return "خصوم";
                if (t == "حقوق ملكية") return "حقوق ملكية";
                if (t == "إيرادات") return "إيرادات";
                if (t == "مصاريف") return "مصاريف";
                if (string.IsNullOrWhiteSpace(CategoryName)) return NatureShortText;
                return CategoryName;
            }
        }

        public string NatureBadgeText => $"{TypeArabicText}·{NatureShortText}";

        public bool HasChildren => Children.Count > 0;
        public bool IsEditableLeaf => !IsMainAccount;
        /// <summary>
        /// A node with no children gets no glyph, whatever its expanded state.
        /// </summary>
        public string ExpanderGlyph => !HasChildren ? string.Empty : (_isExpanded ? "▾" : "▸");

        /// <summary>
        /// يوسّع/يطوي الفروع المباشرة للحساب.
        /// </summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // Notifications and the callback fire only on a real change, so setting the
                // current value never triggers the owner.
                if (_isExpanded == value)
                    return;
                _isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
                OnPropertyChanged(nameof(ExpanderGlyph));
                ExpansionChangedCallback?.Invoke(this);
            }
        }

        /// <summary>تحديث حالة العرض دون إعادة بناء الشجرة بالكامل.</summary>
        public void SetExpandedSilent(bool expanded)
        {
            // This raises the same notifications as the IsExpanded setter but skips
            // ExpansionChangedCallback.
            if (_isExpanded == expanded)
                return;
            _isExpanded = expanded;
            OnPropertyChanged(nameof(IsExpanded));
            OnPropertyChanged(nameof(ExpanderGlyph));
        }

        /// <summary>عقدة مخفية بفعل الفلتر.</summary>
        public bool IsFamilyHidden { get; set; }

        /// <summary>عقدة مستنسخة لعرض بديل.</summary>
        public bool IsSplitClone { get; set; }

        public decimal Debit
        {
            get => _debit;
            set
            {
                if (IsMainAccount)
                    return;
                // Negative input becomes 0. Rounding is away from zero at 6 places, so 1.0000005
                // becomes 1.000001.
                decimal normalized = value < 0m ? 0m : Math.Round(value, 6, MidpointRounding.AwayFromZero);
                // The early return needs the value unchanged and no opposing credit. With debit 5
                // and credit 3, setting debit 5 still runs so that netting applies.
                if (_debit == normalized &&
                    (normalized == 0m || _credit == 0m))
                    return;
                // Both old sides are kept because netting may also rewrite the credit, and the
                // rollup delta must cover both sides.
                decimal previousDebit = _debit;
                decimal previousCredit = _credit;
                decimal targetDebit = normalized;
                decimal targetCredit = _credit;
                // Netting runs only when both sides are positive. NormalizeDebitCredit receives
                // both sides by ref, so either may change.
                if (targetDebit > 0m && targetCredit > 0m)
                    RalveDor.Classes.JournalLineNettingHelper.NormalizeDebitCredit(ref targetDebit, ref targetCredit, 6);
                _debit = targetDebit;
                if (_credit != targetCredit)
                {
                    _credit = targetCredit;
                    OnPropertyChanged(nameof(Credit));
                    OnPropertyChanged(nameof(CreditText));
                }
                OnPropertyChanged(nameof(Debit));
                OnPropertyChanged(nameof(DebitText));
                OnPropertyChanged(nameof(IsAffected));
                OnPropertyChanged(nameof(AfterEntryBalance));
                OnPropertyChanged(nameof(AfterBalanceText));
                if (!_suppressRollup)
                {
                    // The delta goes to every ancestor. For example, debit 0 to 100 with credit
                    // unchanged adds 100 to each parent's debit and 0 to its credit.
                    PropagateRollupDelta(_debit - previousDebit, _credit - previousCredit);
                    ValueChangedCallback?.Invoke(this);
                }
            }
        }

        public decimal Credit
        {
            get => _credit;
            set
            {
                if (IsMainAccount)
                    return;
                // This mirrors the Debit setter with the sides swapped.
                decimal normalized = value < 0m ? 0m : Math.Round(value, 6, MidpointRounding.AwayFromZero);
                if (_credit == normalized &&
                    (normalized == 0m || _debit == 0m))
                    return;
                decimal previousDebit = _debit;
                decimal previousCredit = _credit;
                decimal targetDebit = _debit;
                decimal targetCredit = normalized;
                if (targetCredit > 0m && targetDebit > 0m)
                    RalveDor.Classes.JournalLineNettingHelper.NormalizeDebitCredit(ref targetDebit, ref targetCredit, 6);
                _credit = targetCredit;
                if (_debit != targetDebit)
                {
                    _debit = targetDebit;
                    OnPropertyChanged(nameof(Debit));
                    OnPropertyChanged(nameof(DebitText));
                }
                OnPropertyChanged(nameof(Credit));
                OnPropertyChanged(nameof(CreditText));
                OnPropertyChanged(nameof(IsAffected));
                OnPropertyChanged(nameof(AfterEntryBalance));
                OnPropertyChanged(nameof(AfterBalanceText));
                if (!_suppressRollup)
                {
                    PropagateRollupDelta(_debit - previousDebit, _credit - previousCredit);
                    ValueChangedCallback?.Invoke(this);
                }
            }
        }

        /// <summary>النص الظاهر في عمود المدين（رقم أو فارغ كلما كانت القيمة صفراً）.</summary>
        public string DebitText
        {
            get => FormatMoney(_debit);
            set
            {
                if (IsMainAccount)
                    return;
                // Clearing the cell goes through the Debit setter, so the rollup and callback
                // still run.
                if (string.IsNullOrWhiteSpace(value))
                {
                    Debit = 0m;
                    return;
                }

                // On success, DebitText is raised again so the cell shows the formatted stored
                // value even when Debit itself did not change. A warning goes to
                // FormulaFeedbackCallback as a non-error, or to InvalidFormulaCallback when that
                // is not wired.
                if (TreeSheetJournalService.TryParseStrictCellAmount(value, out var parsed, out string? error, out string? warning))
                {
                    Debit = parsed;
                    OnPropertyChanged(nameof(DebitText));

                    if (!string.IsNullOrWhiteSpace(warning) && FormulaFeedbackCallback != null)
                        FormulaFeedbackCallback.Invoke(this, warning!, false);
                    else if (!string.IsNullOrWhiteSpace(warning))
                        InvalidFormulaCallback?.Invoke(this, warning!);
                    return;
                }

                // On failure the amount stays as it was. Raising DebitText makes the cell
                // redisplay the stored value, and a localized message is used when the parser
                // gives no error text.
                OnPropertyChanged(nameof(DebitText));
                string errBody = error ?? Localization2.UiStrings.KuE();
                if (FormulaFeedbackCallback != null)
                    FormulaFeedbackCallback.Invoke(this, errBody, true);
                else
                    InvalidFormulaCallback?.Invoke(this, errBody);
            }
        }

        public string CreditText
        {
            get => FormatMoney(_credit);
            set
            {
                // This mirrors DebitText for the credit side.
                if (IsMainAccount)
                    return;
                if (string.IsNullOrWhiteSpace(value))
                {
                    Credit = 0m;
                    return;
                }

                if (TreeSheetJournalService.TryParseStrictCellAmount(value, out var parsed, out string? error, out string? warning))
                {
                    Credit = parsed;
                    OnPropertyChanged(nameof(CreditText));

                    if (!string.IsNullOrWhiteSpace(warning) && FormulaFeedbackCallback != null)
                        FormulaFeedbackCallback.Invoke(this, warning!, false);
                    else if (!string.IsNullOrWhiteSpace(warning))
                        InvalidFormulaCallback?.Invoke(this, warning!);
                    return;
                }

                OnPropertyChanged(nameof(CreditText));
                string errBody = error ?? Localization2.UiStrings.KuE();
                if (FormulaFeedbackCallback != null)
                    FormulaFeedbackCallback.Invoke(this, errBody, true);
                else
                    InvalidFormulaCallback?.Invoke(this, errBody);
            }
        }

        public string Notes
        {
            get => _notes;
            set
            {
                // Null is stored as empty text. Notes never affect the rollup, only the callback.
                string n = value ?? string.Empty;
                if (_notes == n) return;
                _notes = n;
                OnPropertyChanged(nameof(Notes));
                if (!_suppressRollup)
                    ValueChangedCallback?.Invoke(this);
            }
        }

        /// <summary>مركز التكلفة (NULL في الحقيقة = قيمة الشاشة 0).</summary>
        public int? CostCenterId
        {
            get => _costCenterId;
            set
            {
                // Zero and negative ids become null. So the editor value 0 and a stored null are
                // the same state, and changing 0 to null triggers nothing.
                int? nv = value is null or <= 0 ? null : value;
                if (_costCenterId == nv)
                    return;
                _costCenterId = nv;
                OnPropertyChanged(nameof(CostCenterId));
                OnPropertyChanged(nameof(CostCenterComboId));
                OnPropertyChanged(nameof(CostCenterDisplayText));
                OnPropertyChanged(nameof(HasExplicitCostCenter));
                if (!_suppressRollup)
                    ValueChangedCallback?.Invoke(this);
            }
        }

        /// <summary>قيمة محرّر الجدول: 0 = بدون تكلفة (يُخزَّن كـ NULL).</summary>
        public int CostCenterComboId
        {
            // This maps null to 0 for the editor. Its setter goes through CostCenterId, so
            // notifications and the callback still run.
            get => (_costCenterId.HasValue && _costCenterId.Value > 0) ? _costCenterId.Value : 0;
            set => CostCenterId = value <= 0 ? null : value;
        }

        public bool HasExplicitCostCenter => _costCenterId.HasValue && _costCenterId.Value > 0;

        /// <summary>نص عرض مركز التكلفة</summary>
        public string CostCenterDisplayText
        {
            get
            {
                // Main accounts show no cost center. A line with no center shows a localized text.
                if (IsMainAccount)
                    return string.Empty;
                if (!_costCenterId.HasValue || _costCenterId.Value <= 0)
                    return Localization2.UiStrings.FfY();
                string? label = CostCenterLabelResolver?.Invoke(_costCenterId);
                if (string.IsNullOrWhiteSpace(label))
                    return Localization2.UiStrings.FfZ() + _costCenterId.Value.ToString(CultureInfo.InvariantCulture);
                return label!;
            }
        }

        /// <summary>
        /// This lets the owner refresh the label text after the resolver's data changes, while the
        /// id stays the same.
        /// </summary>
        internal void RaiseCostCenterProperties()
        {
            OnPropertyChanged(nameof(CostCenterDisplayText));
            OnPropertyChanged(nameof(HasExplicitCostCenter));
        }

        /// <summary>
        /// الرصيد الحالي للحساب في الدفتر. لا يُجمَّع فوق الأصل.
        /// </summary>
        public decimal CurrentLedgerBalance
        {
            get => _currentLedgerBalance;
            internal set
            {
                // The after-entry balance and its text derive from this value, so they are
                // re-raised as well.
                if (_currentLedgerBalance == value)
                    return;
                _currentLedgerBalance = value;
                OnPropertyChanged(nameof(CurrentLedgerBalance));
                OnPropertyChanged(nameof(CurrentBalanceText));
                OnPropertyChanged(nameof(AfterEntryBalance));
                OnPropertyChanged(nameof(AfterBalanceText));
            }
        }

        private decimal _currentLedgerBalance;

        /// <summary>الرصيد المتوقع = الرصيد الحالي في الدفتر + (المدين - الدائن) للسطر المحلي.</summary>
        public decimal AfterEntryBalance => _currentLedgerBalance + (_debit - _credit);

        public string CurrentBalanceText => FormatBalanceSmart(_currentLedgerBalance);

        public string AfterBalanceText => FormatBalanceSmart(AfterEntryBalance);

        /// <summary>للتلوين: هل يؤثر السطر على الحساب (مدين أو دائن غير صفر).</summary>
        public bool IsAffected => !IsMainAccount && (_debit > 0m || _credit > 0m);

        /// <summary>للتلوين: هل للعقدة أو فروعها مدين أو دائن غير صفر.</summary>
        public bool HasSubtreeActivity => _debit > 0m || _credit > 0m;

        // The names the journal's save and period-import code gives the same facts: the account id,
        // code and name, a main account (a folder no amount posts to), a line with no amount, a
        // line the balancing step added, and the table a loaded line came from.
        public int SngId => AccountId;
        public string SngNo => AccountCode;
        public string VchrTitle => AccountName;
        public bool IsSupportFolder => IsMainAccount;
        /// <summary>
        /// True only when both sides are exactly zero.
        /// </summary>
        public bool IsEmpty => _debit == 0m && _credit == 0m;
        /// <summary>
        /// These are plain stored values that nothing in this class reads.
        /// </summary>
        public bool IsAutoBalance { get; set; }
        public string tblSrc { get; set; } = string.Empty;

        /// <summary>
        /// تعيين المدين/الدائن والملاحظة ومركز التكلفة دون ترحيل للأصل.
        /// </summary>
        internal void AssignAmountsSilently(decimal debit, decimal credit, string? notes = null, int? costCenterId = null)
        {
            // Fields are written directly, so no per-setter notifications or rollup happen. The
            // finally clears the flag even if netting throws.
            _suppressRollup = true;
            try
            {
                decimal dNorm = debit < 0m ? 0m : Math.Round(debit, 6, MidpointRounding.AwayFromZero);
                decimal cNorm = credit < 0m ? 0m : Math.Round(credit, 6, MidpointRounding.AwayFromZero);
                if (dNorm > 0m && cNorm > 0m)
                    RalveDor.Classes.JournalLineNettingHelper.NormalizeDebitCredit(ref dNorm, ref cNorm, 6);
                _debit = dNorm;
                _credit = cNorm;
                // A null notes argument keeps the existing notes, but a null or non-positive
                // costCenterId clears the center.
                if (notes != null)
                    _notes = notes;
                _costCenterId = costCenterId is null or <= 0 ? null : costCenterId;
            }
            finally
            {
                _suppressRollup = false;
            }

            // All notifications go out once, after the flag is cleared. Parent totals are not
            // touched.
            OnPropertyChanged(nameof(Debit));
            OnPropertyChanged(nameof(DebitText));
            OnPropertyChanged(nameof(Credit));
            OnPropertyChanged(nameof(CreditText));
            OnPropertyChanged(nameof(Notes));
            OnPropertyChanged(nameof(CostCenterId));
            OnPropertyChanged(nameof(CostCenterComboId));
            OnPropertyChanged(nameof(CostCenterDisplayText));
            OnPropertyChanged(nameof(HasExplicitCostCenter));
            OnPropertyChanged(nameof(IsAffected));
            OnPropertyChanged(nameof(AfterEntryBalance));
            OnPropertyChanged(nameof(AfterBalanceText));
        }

        /// <summary>تحديث قيم بدون إشعار الأب.</summary>
        internal void ApplyAmounts(decimal debit, decimal credit)
        {
            // Unlike the setters, this does no rounding, clamping or netting and has no
            // main-account guard. It raises HasSubtreeActivity for parent rows and does not
            // propagate further; the loop in PropagateRollupDelta walks upward.
            if (_debit == debit && _credit == credit) return;
            _debit = debit;
            _credit = credit;
            OnPropertyChanged(nameof(Debit));
            OnPropertyChanged(nameof(DebitText));
            OnPropertyChanged(nameof(Credit));
            OnPropertyChanged(nameof(CreditText));
            OnPropertyChanged(nameof(HasSubtreeActivity));
            OnPropertyChanged(nameof(AfterEntryBalance));
            OnPropertyChanged(nameof(AfterBalanceText));
        }

        private void PropagateRollupDelta(decimal debitDelta, decimal creditDelta)
        {
            // Nothing moves when netting left both sides unchanged.
            if (debitDelta == 0m && creditDelta == 0m)
                return;
            TreeJournalNode? cur = Parent;
            // The guard stops the walk after 32 ancestors, so a Parent cycle ends instead of
            // looping forever.
            int guard = 0;
            while (cur != null && guard++ < 32)
            {
                // Each side of each ancestor is adjusted separately, rounded and clamped at 0, and
                // ancestors are never netted. For example, a child debit going from 100 to 40
                // gives a delta of -60, so a parent debit of 250 becomes 190.
                decimal d = Math.Max(0m, Math.Round(cur._debit + debitDelta, 6, MidpointRounding.AwayFromZero));
                decimal c = Math.Max(0m, Math.Round(cur._credit + creditDelta, 6, MidpointRounding.AwayFromZero));
                cur.ApplyAmounts(d, c);
                cur = cur.Parent;
            }
        }

        /// <summary>
        /// Each level indents by 16, and negative levels are treated as 0.
        /// </summary>
        public double IndentWidth => Math.Max(0, Level) * 16d;

        /// <summary>
        /// Zero shows as an empty cell. A whole value uses N0, so 1234 shows as "1,234"; otherwise
        /// N2 is used, so a 6-place value like 1234.5678 shows as "1,234.57".
        /// </summary>
        private static string FormatMoney(decimal v) =>
            v == 0m ? string.Empty : (v == decimal.Truncate(v) ? v.ToString("N0", CultureInfo.InvariantCulture) : v.ToString("N2", CultureInfo.InvariantCulture));

        private static string FormatBalanceSmart(decimal v)
        {
            // Magnitudes below 0.0005 show as "-". The sign becomes a suffix: a positive value is
            // labelled debit and a negative value credit, so -1500 shows as "1,500" with the
            // credit word.
            if (Math.Abs(v) < 0.0005m) return "-";
            decimal abs = Math.Abs(v);
            string text = abs == decimal.Truncate(abs)
                ? abs.ToString("N0", CultureInfo.InvariantCulture)
                : abs.ToString("N2", CultureInfo.InvariantCulture);
            return v > 0m ? $"{text} مدين" : $"{text} دائن";
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Every call in this class passes nameof explicitly, so the CallerMemberName default is
        /// never used here.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
