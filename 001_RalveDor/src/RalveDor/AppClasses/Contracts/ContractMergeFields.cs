/*
 * Describes template merge fields and holds the data used to fill them. A ContractMergeField is a
 * fixed descriptor whose Token wraps its Key between two UI strings. ContractMergeContext is a
 * mutable set of company, party, currency, project, amendment, warranty and invoice values. Its
 * helpers turn money, dates and amounts in words into strings for substitution. It also holds
 * keyed custom values and the line and milestone lists that repeating tables read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using App;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppClasses.Contracts {
    /// <summary>
    /// Every property is get-only and set once in the internal constructor, so instances can only
    /// be created within this assembly and never change afterwards.
    /// </summary>
    public sealed class ContractMergeField {
        /// <summary>The key prefix of a user-defined field (the catalogue's custom prefix).</summary>
        public const string CustomKeyPrefix = ContractMergeFieldCatalog.CustomPrefix;

        public string Key { 
            get; }
        public string Display { 
            get; }
        public string Group { 
            get; }
        public ContractMergeFieldKind Kind { 
            get; }
        public string Hint { 
            get; }
        // الرمز المكتوب داخل نص العقد.
        public string Token { 
            get { 
                // The token is rebuilt on each read by joining the opening string, the key and the
                // closing string; the key goes in unescaped.
                return Localization2.UiStrings.JNK() + Key + Localization2.UiStrings.JNk(); } }
        internal ContractMergeField(string key, string display, string group, ContractMergeFieldKind kind, string hint) {
            Key = key; Display = display; Group = group; Kind = kind; 
            // A null hint is stored as an empty string, so Hint is never null; Key, Display and
            // Group are stored as given, including null.
            Hint = hint ?? string.Empty;
        }
        public override string ToString() { 
            // Joins the display name, a separator string and the token.
            return Display + Localization2.UiStrings.Eq() + Token; }
    }

    /// <summary>
    /// Properties are plain settable values with no validation, and unset strings stay null.
    /// </summary>
    public sealed class ContractMergeContext {
        // بيانات الشركة.
        public string CompanyName { 
            get; 
            set; }
        public string CompanyAddress { 
            get; 
            set; }
        public string CompanyPhone { 
            get; 
            set; }
        public string CompanyEmail { 
            get; 
            set; }
        public string CompanyActivity { 
            get; 
            set; }
        public string OurRepresentative { 
            get; 
            set; }
        public string OurRepresentativeTitle { 
            get; 
            set; }
        public string City { 
            get; 
            set; }
        // بيانات العميل (الطرف المقابل).
        public string PartyName { 
            get; 
            set; }
        public string PartyRepresentative { 
            get; 
            set; }
        public string PartyTitle { 
            get; 
            set; }
        public string PartyAddress { 
            get; 
            set; }
        public string PartyPhone { 
            get; 
            set; }
        public string PartyEmail { 
            get; 
            set; }
        public ContractHeader Header { 
            get; 
            set; }
        // عملة العقد.
        public string CurrencyDisplay { 
            get; 
            set; }     // رمز/اسم العرض
        public string CurrencyName { 
            get; 
            set; }
        public int CurrencyDecimals { 
            get; 
            set; }  // منازل الكسور
        // المشروع إن وُجد.
        public string ProjectName { 
            get; 
            set; }
        public string ProjectCode { 
            get; 
            set; }
        public string ProjectAddress { 
            get; 
            set; }
        public ContractAmendment Amendment { 
            get; 
            set; }
        public string WarrantyCertificateNo { 
            get; 
            set; }
        public string WarrantyItem { 
            get; 
            set; }
        public string WarrantySerial { 
            get; 
            set; }
        public string WarrantyStart { 
            get; 
            set; }
        public string WarrantyEnd { 
            get; 
            set; }
        public string WarrantyPartsEnd { 
            get; 
            set; }
        public string WarrantyLaborEnd { 
            get; 
            set; }
        public string WarrantyMonths { 
            get; 
            set; }
        public string WarrantyPolicy { 
            get; 
            set; }
        public string InvoiceNo { 
            get; 
            set; }
        public string InvoiceDate { 
            get; 
            set; }
        public string CustomerName { 
            get; 
            set; }
        public string CustomerPhone { 
            get; 
            set; }
        // تنسيق المبلغ بعدد منازل الكسور للعملة (من 0 إلى 7).
        public string Money(decimal value) {
            // Clamps the decimal count to the range 0 to 7, so 9 becomes 7 and -2 becomes 0.
            int decimals = CurrencyDecimals < 0 ? 0 : CurrencyDecimals > 7 ? 7 : CurrencyDecimals;
            // Above zero decimals, the format gets a separator string followed by that many zeros,
            // so 3 appends "000"; at zero only the base pattern is used. The invariant culture
            // makes the output ignore the current culture.
            return value.ToString(Localization2.UiStrings.bfq() + (decimals > 0 ? Localization2.UiStrings.El() + new string('0', decimals) : string.Empty), CultureInfo.InvariantCulture);
        }
        public string Date(DateTime? value) {
            // A missing date yields an empty string rather than a formatted default.
            if (!value.HasValue) { 
                return string.Empty; }
            return FormatDate(value.Value);
        }
        private static string FormatDate(DateTime value) { 
            return DaqiqFormats.FormatDate(value); }
        // المبلغ كتابةً بالعملة المعروضة.
        public string Words(decimal value) {
            // A null CurrencyDisplay is passed as an empty string. Any exception from the
            // formatter is caught and returns an empty string, so a failed conversion leaves the
            // words blank instead of propagating.
            try { 
                return CurrencyFormatter.FormatAmountInWords(value, CurrencyDisplay ?? string.Empty); }
            catch (Exception) { 
                return string.Empty; }
        }
        // حقول مخصصة يعبّئها المولد عند معالجة قوالب المستندات (مفتاح=قيمة).
        // تُحلّ بعد الحقول القياسية فتمكّن القوالب من بيانات خاصة بها.
        public Dictionary<string, string> Custom { 
            // Keys are compared ordinally, so matching is case-sensitive and does not depend on
            // culture; the dictionary cannot be replaced, only filled.
            get; } = new Dictionary<string, string>(StringComparer.Ordinal);
        // أسطر البنود للقوالب التي تكرّر الجدول.
        public List<ContractLine> Lines { 
            // These lists start empty rather than null, but their setters let callers replace
            // them, including with null.
            get; 
            set; } = new List<ContractLine>();
        // جدول الاستحقاق للقوالب التي تكرّر الجدول.
        public List<ContractMilestone> Milestones { 
            get; 
            set; } = new List<ContractMilestone>();
        // بنود التغيير وجدولا الاستحقاق قبل التغيير وبعده.
        public List<ContractLine> ChangeLines { 
            get; 
            set; } = new List<ContractLine>();
        public List<ContractMilestone> OldSchedule { 
            get; 
            set; } = new List<ContractMilestone>();
        public List<ContractMilestone> NewSchedule { 
            get; 
            set; } = new List<ContractMilestone>();
        public bool BlankForEmpty { 
            get; 
            set; } = true;
        public string BlankMark { 
            get; 
            set; } = Localization2.UiStrings.jAx();
    }
}
