/*
 * Data shapes for a WPF accounts screen: grid rows, lookup options, an editable account model,
 * parent defaults, save results, a paging container, summary stats and lookup lists. The editor
 * model is the only type here that raises change notifications, and it does so through the shared
 * base's Set helper. Some of its setters rewrite the incoming value before storing it. Row and
 * option types expose read-only text properties that are recomputed from stored fields on every
 * read, so they never go stale but also never notify.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using RalveDor.AppClasses.Accounts;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppClasses.Accounts.Contacts;
using RalveDor.AppClasses.Accounts.Codes;
using RalveDor.AppClasses.Accounts.Editor;

namespace RalveDor.AppForms.Accounts.WpfNative
{
    /// <summary>
    /// Base for bindable models; derived setters call Set instead of raising PropertyChanged
    /// themselves.
    /// </summary>
    public abstract class AccountsNativeNotifyBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Uses the default equality comparer, so assigning an equal value (including null over
        /// null) returns false and raises nothing. CallerMemberName fills in the calling property's
        /// name, so setters pass only the field and value.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            // Raised after the field is assigned, so a handler that reads the property back sees
            // the new value.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }

    /// <summary>
    /// Flat row for the accounts grid and tree; only the stored properties are settable, and every
    /// text property below is derived when read.
    /// </summary>
    public sealed class AccountsNativeRow
    {
        public int AccountID { get; set; }
        public string AccountCode { get; set; }
        public string AccountName { get; set; }
        public int? ParentAccountID { get; set; }
        public string ParentName { get; set; }
        public string AccountType { get; set; }
        public string AccountTypeText { get; set; }
        public int AccountCatID { get; set; }
        public string AccountCatName { get; set; }
        public int DMType { get; set; }
        /// <summary>
        /// Only the value 1 maps to the first label; every other value, including the default 0,
        /// maps to the second.
        /// </summary>
        public string DMTypeText => DMType == 1 ? "حسابی" : "گروه‌تفصیل";
        public int AccLevel { get; set; }
        public bool IsMainAccount { get; set; }
        public bool IsSystem { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public string Notes { get; set; }
        public decimal CreditLimit { get; set; }
        public int? DefaultCostCenterID { get; set; }
        /// <summary>
        /// Status text is derived from IsMainAccount, not from a separate flag: true gives the
        /// first label, false the second.
        /// </summary>
        public string StatusText => IsMainAccount ? "فعال" : "غیرفعال";
        public string SystemText => IsSystem ? "✓" : string.Empty;
        public string SystemStatusText => IsSystem ? "✓" : "—";

        /// <summary>مثل نسخه قدیمی: ستون حساب فقط نام حساب (کد در ستون جدا).</summary>
        public string AccountDisplayName => AccountName ?? string.Empty;

        /// <summary>توضیح سمت از کاتالوگ (راهنمای خودکار عملیات).</summary>
        public string GuideDescription =>
            RalveDor.AppClasses.Accounts.Chart.UasChart2026Catalog.DescriptionOf(AccountCode);

        /// <summary>نام حساب + توضیح مختصر برای Tooltip.</summary>
        public string AccountToolTip
        {
            get
            {
                // A blank or whitespace description falls back to the bare name; otherwise the
                // name and the description are separated by one empty line.
                var desc = GuideDescription;
                if (!string.IsNullOrWhiteSpace(desc))
                    return AccountDisplayName + Environment.NewLine + Environment.NewLine + desc;
                return AccountDisplayName;
            }
        }

        /// <summary>نمایش درختی: کد - نام (مثل گراید نسخه قدیم).</summary>
        public string TreeDisplay =>
            (AccountCode ?? string.Empty) + " — " + (AccountName ?? string.Empty);

        public string UasFamily { get; set; }
        public bool IsFamilyHidden { get; set; }
        /// <summary>
        /// Computed by a service call on every read, so the text follows UasFamily with no cached
        /// copy.
        /// </summary>
        public string FamilyShortTitle => ChartFamilyService.ShortTitle(UasFamily);

        public string RelatedPartyType { get; set; }
        public string RelatedPartyText => RelatedPartyKinds.ShortLabel(RelatedPartyType);

        public decimal NetBalance { get; set; }

        public string BalanceDisplay
        {
            get
            {
                // Main accounts show a dash whatever their balance. Positive balances get one
                // suffix, and negatives are shown as an absolute value with the other suffix. Zero
                // gets the settled label. For example, -1500 formats as "1,500" plus the second
                // suffix, with grouping following the current culture.
                if (IsMainAccount) return "—";
                if (NetBalance > 0) return NetBalance.ToString("N0") + " بد";
                if (NetBalance < 0) return Math.Abs(NetBalance).ToString("N0") + " بس";
                return "تسویه";
            }
        }
    }

    public sealed class AccountsNativeLookupOption
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// A blank code yields the name, or an empty string; a blank name yields the code. When
        /// both are present, code "101" and name "Cash" give "101 — Cash".
        /// </summary>
        public string DisplayText
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Code)) return Name ?? string.Empty;
                if (string.IsNullOrWhiteSpace(Name)) return Code ?? string.Empty;
                return Code + " — " + Name;
            }
        }
        /// <summary>
        /// Returning DisplayText lets lists that have no display member set still show readable
        /// text.
        /// </summary>
        public override string ToString() => DisplayText;
    }

    /// <summary>
    /// Editable account state bound to the editor surface; each stored property notifies through
    /// Set, and some setters normalize values on the way in.
    /// </summary>
    public sealed class AccountsNativeEditorModel : AccountsNativeNotifyBase
    {
        private int _accountID;
        private string _accountCode;
        private string _accountName;
        private int _parentAccountID;
        /// <summary>
        /// Defaults to the first active law type, so ActiveLawTypes must hold at least one entry
        /// when the model is constructed.
        /// </summary>
        private string _accountType = AccountChartLaws.ActiveLawTypes[0];
        private int _dmType;
        private int _accountCatID;
        private bool _isMainAccount;
        private bool _isSystem;
        private string _phone;
        private string _email;
        private string _address;
        private string _contactPerson;
        private string _notes;
        private decimal _openingBalance;
        private decimal _creditLimit;
        /// <summary>
        /// Starts at 1, the same floor the DefaultPriceTier setter enforces.
        /// </summary>
        private int _defaultPriceTier = 1;
        private bool _autoGenerateCode = true;
        private string _currencyPolicy = AccountsCurrencyPolicy.Major;
        private int? _defaultCurrencyID;
        private int? _defaultCostCenterID;
        private bool _isMonetary;
        private bool _allowRevaluation;
        private bool _openingLocked;
        /// <summary>
        /// A new account's opening balance starts on the debit side.
        /// </summary>
        private bool _openingIsDebit = true;
        private string _inheritedParentCode;
        private int _inheritedParentLevel;
        private string _uasFamily;
        private string _relatedPartyType;
        private string _relatedPartyNote;

        public int AccountID { get => _accountID; set => Set(ref _accountID, value); }
        public string AccountCode { get => _accountCode; set => Set(ref _accountCode, value); }
        public string AccountName { get => _accountName; set => Set(ref _accountName, value); }
        public int ParentAccountID { get => _parentAccountID; set => Set(ref _parentAccountID, value); }
        public string AccountType { get => _accountType; set => Set(ref _accountType, value); }
        public int DMType { get => _dmType; set => Set(ref _dmType, value); }
        public int AccountCatID { get => _accountCatID; set => Set(ref _accountCatID, value); }
        public bool IsMainAccount { get => _isMainAccount; set => Set(ref _isMainAccount, value); }
        public bool IsSystem { get => _isSystem; set => Set(ref _isSystem, value); }
        public string Phone { get => _phone; set => Set(ref _phone, value); }
        public string Email { get => _email; set => Set(ref _email, value); }
        public string Address { get => _address; set => Set(ref _address, value); }
        public string ContactPerson { get => _contactPerson; set => Set(ref _contactPerson, value); }
        public string Notes { get => _notes; set => Set(ref _notes, value); }
        public decimal OpeningBalance { get => _openingBalance; set => Set(ref _openingBalance, value); }
        public decimal CreditLimit { get => _creditLimit; set => Set(ref _creditLimit, value); }
        /// <summary>
        /// Zero or negative input is stored as 1; setting -3 stores 1 and raises a notification
        /// only if the tier was not already 1.
        /// </summary>
        public int DefaultPriceTier { get => _defaultPriceTier; set => Set(ref _defaultPriceTier, value <= 0 ? 1 : value); }
        public bool AutoGenerateCode { get => _autoGenerateCode; set => Set(ref _autoGenerateCode, value); }
        /// <summary>
        /// Null or whitespace input falls back to the Major policy, so the property never holds a
        /// blank value through this setter.
        /// </summary>
        public string CurrencyPolicy { get => _currencyPolicy; set => Set(ref _currencyPolicy, string.IsNullOrWhiteSpace(value) ? AccountsCurrencyPolicy.Major : value); }
        /// <summary>
        /// Zero and negative IDs are stored as null, so 0 and null both mean no default currency;
        /// the cost-center setter below follows the same rule.
        /// </summary>
        public int? DefaultCurrencyID { get => _defaultCurrencyID; set => Set(ref _defaultCurrencyID, value.HasValue && value.Value > 0 ? value : (int?)null); }
        public int? DefaultCostCenterID { get => _defaultCostCenterID; set => Set(ref _defaultCostCenterID, value.HasValue && value.Value > 0 ? value : (int?)null); }
        public bool IsMonetary { get => _isMonetary; set => Set(ref _isMonetary, value); }
        public bool AllowRevaluation { get => _allowRevaluation; set => Set(ref _allowRevaluation, value); }
        public bool OpeningIsDebit { get => _openingIsDebit; set => Set(ref _openingIsDebit, value); }
        public bool OpeningLocked { get => _openingLocked; set => Set(ref _openingLocked, value); }
        public string InheritedParentCode { get => _inheritedParentCode; set => Set(ref _inheritedParentCode, value); }
        public int InheritedParentLevel { get => _inheritedParentLevel; set => Set(ref _inheritedParentLevel, value); }
        /// <summary>
        /// Derived from AccountID but raises no notification of its own, so a binding refreshes it
        /// only when it re-reads the value.
        /// </summary>
        public string ModeText => AccountID > 0 ? "ویرایش حساب" : "حساب جدید";
        public string UasFamily
        {
            get => _uasFamily;
            set => Set(ref _uasFamily, value);
        }
        public string RelatedPartyType
        {
            get => _relatedPartyType;
            set => Set(ref _relatedPartyType, value);
        }
        public string RelatedPartyNote
        {
            get => _relatedPartyNote;
            set => Set(ref _relatedPartyNote, value);
        }

        /// <summary>
        /// Plain auto-property with no change notification, unlike the other editor fields.
        /// </summary>
        public bool RelatedPartyKnown { get; set; }
    }

    /// <summary>
    /// Values taken from a chosen parent account to prefill a new child; Exists tells whether the
    /// parent was found.
    /// </summary>
    public sealed class AccountsNativeParentDefaults
    {
        public bool Exists { get; set; }
        public string AccountType { get; set; }
        public int DMType { get; set; }
        public int AccountCatID { get; set; }
        public string AccountCode { get; set; }
        public int AccLevel { get; set; }
    public bool IsMainAccount { get; set; }
    public string UasFamily { get; set; }
    }

    /// <summary>
    /// Result of a save; the Moved fields describe a change of code and how many descendants moved
    /// with it.
    /// </summary>
    public sealed class AccountsNativeSaveOutcome
    {
        public int AccountID { get; set; }
        public bool OpeningPosted { get; set; }
        public string OpeningRegCode { get; set; }
        public string OpeningMessage { get; set; }
        public string MovedFromCode { get; set; }
        public string MovedToCode { get; set; }
        public int MovedDescendants { get; set; }
        /// <summary>
        /// True only when a non-blank destination code is present; MovedFromCode plays no part.
        /// </summary>
        public bool Moved => !string.IsNullOrWhiteSpace(MovedToCode);
    }

    /// <summary>
    /// One page of grid rows plus the total count across all pages.
    /// </summary>
    public sealed class AccountsNativePage
    {
        public List<AccountsNativeRow> Rows { get; set; } = new List<AccountsNativeRow>();
        public int TotalRows { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
    }

    /// <summary>
    /// Summary counts for the screen header; LastChangedText is stored separately from
    /// LastChangedAt.
    /// </summary>
    public sealed class AccountsNativeStats
    {
        public int TotalAccounts { get; set; }
        public int MainAccounts { get; set; }
        public int ChildAccounts { get; set; }
        public int RecentAccounts { get; set; }
        public DateTime? LastChangedAt { get; set; }
        public string LastChangedText { get; set; }
    }

    /// <summary>
    /// Each lookup list starts empty rather than null.
    /// </summary>
    public sealed class AccountsNativeLookups
    {
        public List<AccountsNativeLookupOption> Accounts { get; set; } = new List<AccountsNativeLookupOption>();
        public List<AccountsNativeLookupOption> Categories { get; set; } = new List<AccountsNativeLookupOption>();
        public List<AccountsNativeLookupOption> Currencies { get; set; } = new List<AccountsNativeLookupOption>();
        public List<AccountsNativeLookupOption> CostCenters { get; set; } = new List<AccountsNativeLookupOption>();
    }
}
