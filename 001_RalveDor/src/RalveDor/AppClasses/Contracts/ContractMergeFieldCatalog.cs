/*
 * Catalogues the {{ key }} placeholders that contract templates may use and turns them into text.
 * BuildCatalog fills one ordered list when the type is initialized, and IndexByKey builds an
 * ordinal lookup over it; the listing, search and lookup methods read these two shared
 * collections, and no code here changes them afterwards. To check a template, ExtractKeys reads a
 * body, IsKnownKey filters its keys, and FindUnknownTokens and DescribeUnknownTokens report
 * whatever is left. At merge time TryResolve maps a plain key to a value from a
 * ContractMergeContext, IsGeneratedBlock marks the table and block keys, and ArabicOrdinal spells
 * the {{#}} row number. SelfVerify runs these paths on fixed inputs and lists the checks that
 * failed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RalveDor.AppClasses.Contracts
{
    /// <summary>
    /// Single source of truth for every placeholder a contract template may
    /// contain, declared once here with its Arabic display name, group and
    /// hint.
    ///
    /// Syntax: {{ Key }}.
    ///  - plain keys are system fields resolved by <see cref="TryResolve"/>
    ///  - Table.* keys hold a repeating block the template author designs as
    ///    a native Word table
    ///  - Custom.* is reserved for fields created by the office at runtime
    /// </summary>
    public static partial class ContractMergeFieldCatalog
    {
        /// <summary>Magic token expanded per repeated table row.</summary>
        public const string NumberingToken = "{{#}}";

        /// <summary>Key of the row number inside a repeated table row.</summary>
        public const string NumberingKey = "#";

        /// <summary>
        /// Prefix for fields the office creates. IsKnownKey accepts a Custom.* key only when the
        /// trimmed name after the prefix is in the caller's custom key list. TryResolve accepts any
        /// Custom.* key and gives an empty string when the context has no value for that name.
        /// </summary>
        public const string CustomPrefix = "Custom.";

        /// <summary>
        /// ByGroup compares group names ordinally, so a field is listed under a group only when its
        /// group is one of these exact strings. Groups returns them in the same order in which
        /// BuildCatalog adds their fields.
        /// </summary>
        public const string GroupCompany = "الشركة";
        public const string GroupParty = "الطرف الثاني";
        public const string GroupContract = "العقد";
        public const string GroupProject = "المشروع";
        public const string GroupTables = "الجداول والكتل";
        public const string GroupAmendment = "الملحق";
        public const string GroupWarranty = "الضمان والفاتورة";
        public const string GroupNumbering = "الترقيم";

        /// <summary>
        /// Keys of the repeating tables and of the signature block. They are catalogued with Kind
        /// Table or Block, so IsKnownKey and IsGeneratedBlock accept them, but TryResolve has no
        /// case for them and returns false.
        /// </summary>
        public const string TableLines = "Table.Lines";
        public const string TableMilestones = "Table.Milestones";
        public const string TableChanges = "Table.Changes";
        public const string TableScheduleRevision = "Table.ScheduleRevision";
        public const string BlockSignatures = "Signatures";

        /// <summary>
        /// Read-only wrapper over the shared catalogue list, in the order BuildCatalog added the
        /// fields; callers can read it, but any attempt to add or remove entries throws.
        /// </summary>
        public static IList<ContractMergeField> All { get { return _all.AsReadOnly(); } }

        public static IList<string> Groups
        {
            get
            {
                // A new list is built on every read, so no caller can change the order another
                // caller sees.
                return new List<string>
                {
                    GroupContract, GroupParty, GroupCompany, GroupProject,
                    GroupTables, GroupAmendment, GroupWarranty, GroupNumbering
                }.AsReadOnly();
            }
        }

        /// <summary>
        /// Linear scan that keeps catalogue order; an unknown or null group gives an empty list,
        /// not null.
        /// </summary>
        public static List<ContractMergeField> ByGroup(string group)
        {
            List<ContractMergeField> r = new List<ContractMergeField>();
            foreach (ContractMergeField f in _all)
                if (string.Equals(f.Group, group, StringComparison.Ordinal)) r.Add(f);
            return r;
        }

        public static List<ContractMergeField> Search(string text)
        {
            // Blank search text returns a copy of the whole catalogue, so the caller may change
            // the returned list freely.
            if (string.IsNullOrWhiteSpace(text)) return new List<ContractMergeField>(_all);
            string q = text.Trim();
            List<ContractMergeField> r = new List<ContractMergeField>();
            foreach (ContractMergeField f in _all)
            {
                // Matches the trimmed text as a substring of the display name, the key or the
                // hint, ignoring case by ordinal rules. For example, "phone" finds Company.Phone,
                // Party.Phone and Customer.Phone through their keys.
                if (f.Display.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    || f.Key.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    || f.Hint.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                    r.Add(f);
            }
            return r;
        }

        public static ContractMergeField Find(string key)
        {
            // Null or blank keys return null instead of throwing. Otherwise the key is trimmed and
            // then matched exactly, so "contract.no" does not find Contract.No.
            if (string.IsNullOrWhiteSpace(key)) return null;
            ContractMergeField f;
            return _byKey.TryGetValue(key.Trim(), out f) ? f : null;
        }

        /// <summary>Arabic name of a catalogued key; keys the catalogue does
        /// not know are returned as they are.</summary>
        public static string Describe(string key)
        {
            // Blank input gives an empty string, never null.
            if (string.IsNullOrWhiteSpace(key)) return string.Empty;
            string k = key.Trim();
            // The row-number key gets its own fixed label here, before the catalogue lookup, which
            // would otherwise return its catalogued display name.
            if (string.Equals(k, NumberingKey, StringComparison.Ordinal))
                return "تسلسل الصف";
            // Custom keys are not catalogued, so their label is built from the text after the
            // prefix, which is left untrimmed.
            if (k.StartsWith(CustomPrefix, StringComparison.Ordinal))
                return "خانة مخصصة: " + k.Substring(CustomPrefix.Length);
            ContractMergeField f = Find(k);
            // An unknown key falls back to the trimmed key itself, so non-blank input never gives
            // null.
            return f != null ? f.Display : k;
        }

        public static bool IsKnownKey(string key, IEnumerable<string> customKeys)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;
            string k = key.Trim();
            // Checks run in this order: the row number, then any catalogued key (tables and blocks
            // included), then the Custom.* path. Any other key, such as Table.Unknown, is
            // rejected.
            if (string.Equals(k, NumberingKey, StringComparison.Ordinal)) return true;
            if (_byKey.ContainsKey(k)) return true;
            if (!k.StartsWith(CustomPrefix, StringComparison.Ordinal)) return false;
            string name = k.Substring(CustomPrefix.Length).Trim();
            // A bare "Custom." with no name is never known, even when the custom list holds an
            // empty entry.
            if (name.Length == 0) return false;
            if (customKeys == null) return false;
            // Each declared name is trimmed before an ordinal comparison. Null entries count as
            // empty, so they can never equal the non-empty name.
            foreach (string c in customKeys)
                if (string.Equals((c ?? string.Empty).Trim(), name, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>Every {{ key }} found in a text body, in order of
        /// appearance, duplicates included.</summary>
        public static List<string> ExtractKeys(string body)
        {
            List<string> keys = new List<string>();
            if (string.IsNullOrEmpty(body)) return keys;
            // Each match adds its named group key after trimming, so {{Contract.No}} and {{
            // Contract.No }} both give Contract.No. The shared pattern defines what counts as a
            // token.
            foreach (Match m in TokenRegex.Matches(body))
                keys.Add(m.Groups["key"].Value.Trim());
            return keys;
        }

        /// <summary>Tokens a body uses that the catalogue does not know about
        /// (typo or stale custom field).</summary>
        public static List<string> FindUnknownTokens(string body, IEnumerable<string> customKeys)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            List<string> unknown = new List<string>();
            // seen removes duplicates by trimmed key, and unknown keeps the order of first
            // appearance and re-wraps each key with single spaces. For {{Contract.No}}
            // {{typo.field}} {{typo.field}} the result is the single entry {{ typo.field }}.
            foreach (string key in ExtractKeys(body))
            {
                if (IsKnownKey(key, customKeys)) continue;
                if (seen.Add(key)) unknown.Add("{{ " + key + " }}");
            }
            return unknown;
        }

        /// <summary>One block of text naming the unknown tokens, or null when
        /// every token is catalogued.</summary>
        public static string DescribeUnknownTokens(string body, IEnumerable<string> customKeys)
        {
            List<string> unknown = FindUnknownTokens(body, customKeys);
            // Returning null rather than an empty string lets callers test the all-known case
            // directly.
            if (unknown.Count == 0) return null;
            // The wording switches between singular and plural by count, and the tokens are joined
            // with an Arabic comma separator. A second fixed line follows after
            // Environment.NewLine.
            return "توجد في النموذج "
                + (unknown.Count == 1 ? "خانة غير معروفة" : "خانات غير معروفة")
                + " ولن يظهر لها أي قيمة عند الإنشاء: " + string.Join(" ، ", unknown) + Environment.NewLine
                + "صححها من «تصميم قالب الـ Word» وأعد التحقق.";
        }

        /// <summary>Resolves one plain (non table / non block) key into text.
        /// Returns false for keys that are not catalogued; the caller decides
        /// whether to leave the placeholder or drop it.</summary>
        public static bool TryResolve(string key, ContractMergeContext ctx, out string value)
        {
            value = null;
            // A missing context or a blank key reports not resolved, with value still null.
            if (ctx == null || string.IsNullOrWhiteSpace(key)) return false;
            string k = key.Trim();

            // Custom keys always count as resolved here. When the context holds no value for the
            // trimmed name, the value is an empty string, and a stored null also becomes an empty
            // string.
            if (k.StartsWith(CustomPrefix, StringComparison.Ordinal))
            {
                string name = k.Substring(CustomPrefix.Length).Trim();
                string v;
                value = ctx.Custom.TryGetValue(name, out v) ? (v ?? string.Empty) : string.Empty;
                return true;
            }

            ContractHeader h = ctx.Header;         // null for a blank template
            ContractAmendment a = ctx.Amendment;   // null for a new contract

            // The switch compares the trimmed key ordinally and case-sensitively. A true result
            // does not promise a non-null value: direct reads such as Contract.Title or
            // Amendment.Reason can pass null through. Date, money and percent cases give an empty
            // string when their source is missing.
            switch (k)
            {
                // ---------- الشركة ----------
                case "Company.Name": value = ctx.CompanyName; return true;
                case "Company.Address": value = ctx.CompanyAddress; return true;
                case "Company.Phone": value = ctx.CompanyPhone; return true;
                case "Company.Email": value = ctx.CompanyEmail; return true;
                case "Company.Activity": value = ctx.CompanyActivity; return true;
                // Coalesce prefers the contract header's value and falls back to the context's
                // value when there is no header or the header value is blank. The chosen text is
                // trimmed, and when both are blank the result is an empty string.
                case "Company.Representative": value = Coalesce(h == null ? null : h.OurRepresentative, ctx.OurRepresentative); return true;
                case "Company.RepresentativeTitle": value = Coalesce(h == null ? null : h.OurTitle, ctx.OurRepresentativeTitle); return true;
                case "Company.City": value = ctx.City; return true;

                // ---------- الطرف الثاني ----------
                case "Party.Name": value = ctx.PartyName; return true;
                case "Party.Representative": value = Coalesce(h == null ? null : h.PartyRepresentative, ctx.PartyRepresentative); return true;
                case "Party.Title": value = Coalesce(h == null ? null : h.PartyTitle, ctx.PartyTitle); return true;
                case "Party.Address": value = Coalesce(h == null ? null : h.PartyAddress, ctx.PartyAddress); return true;
                case "Party.Phone": value = Coalesce(h == null ? null : h.PartyPhone, ctx.PartyPhone); return true;
                case "Party.Email": value = Coalesce(h == null ? null : h.PartyEmail, ctx.PartyEmail); return true;

                // ---------- العقد ----------
                case "Contract.No": value = h == null ? string.Empty : (h.IsNumbered ? h.ContractNo : "بدون رقم"); return true;
                case "Contract.Date": value = h == null ? string.Empty : ctx.Date(h.ContractDate); return true;
                case "Contract.SignedDate": value = h == null ? string.Empty : ctx.Date(h.SignedDate); return true;
                // Contract.City and Company.City read the same context value.
                case "Contract.City": value = ctx.City; return true;
                // Plain text fields pass the header value through as stored, so unlike the
                // coalesced party fields they may be null or carry surrounding whitespace.
                case "Contract.Title": value = h == null ? null : h.Title; return true;
                case "Contract.ExternalRef": value = h == null ? null : h.ExternalRef; return true;
                case "Contract.StartDate": value = h == null ? string.Empty : ctx.Date(h.StartDate); return true;
                case "Contract.EndDate": value = h == null ? string.Empty : ctx.Date(h.EndDate); return true;
                // Empty when either date is missing or when the end comes before the start;
                // DurationDays holds the arithmetic.
                case "Contract.DurationDays": value = DurationDays(h); return true;
                // The context does the money and in-words formatting; this code only supplies the
                // header's current value.
                case "Contract.Value": value = h == null ? string.Empty : ctx.Money(h.CurrentValue); return true;
                case "Contract.ValueInWords": value = h == null ? string.Empty : ctx.Words(h.CurrentValue); return true;
                case "Contract.Currency": value = ctx.CurrencyName; return true;
                // Percent gives an empty string for a missing percentage and drops needless
                // decimals, so 15.00 prints as 15.
                case "Contract.AdvancePercent": value = Percent(h == null ? null : h.AdvancePercent); return true;
                case "Contract.AdvanceRecoveryPercent": value = Percent(h == null ? null : h.AdvanceRecoveryPercent); return true;
                case "Contract.RetentionPercent": value = Percent(h == null ? null : h.RetentionPercent); return true;
                // The penalty is optional: no header or no value gives an empty string, not a zero
                // amount.
                case "Contract.PenaltyPerDay": value = (h == null || !h.PenaltyPerDay.HasValue) ? string.Empty : ctx.Money(h.PenaltyPerDay.Value); return true;
                case "Contract.PenaltyPerDayInWords": value = (h == null || !h.PenaltyPerDay.HasValue) ? string.Empty : ctx.Words(h.PenaltyPerDay.Value); return true;
                case "Contract.PenaltyCap": value = PenaltyCap(h, ctx); return true;
                case "Contract.WarrantyMonths":
                    value = (h == null || !h.WarrantyMonths.HasValue) ? string.Empty
                        : h.WarrantyMonths.Value.ToString(CultureInfo.InvariantCulture);
                    return true;
                case "Contract.WarrantyStartFrom":
                    value = (h == null || !h.WarrantyStartTrigger.HasValue) ? string.Empty
                        : ContractDisplay.WarrantyStartName(h.WarrantyStartTrigger);
                    return true;
                // ContractActivityCodes.ToArabic names the activity code; this line only handles
                // the missing header.
                case "Contract.ActivityType": value = h == null ? string.Empty : ContractActivityCodes.ToArabic(h.ActivityCode); return true;
                case "Contract.Site": value = h == null ? null : h.SiteName; return true;
                case "Contract.SiteAddress": value = h == null ? null : h.SiteAddress; return true;
                case "Contract.Notes": value = h == null ? null : h.Notes; return true;

                // ---------- المشروع ----------
                case "Project.Name": value = ctx.ProjectName; return true;
                case "Project.Code": value = ctx.ProjectCode; return true;
                // Unlike the party fields, the project address prefers the context value and falls
                // back to the contract's site address only when that is blank.
                case "Project.Address": value = Coalesce(ctx.ProjectAddress, h == null ? null : h.SiteAddress); return true;

                // ---------- الملحق ----------
                case "Amendment.No":
                    // With no amendment the result is an empty string; otherwise the integer is
                    // written with the invariant culture.
                    value = a == null ? string.Empty : a.AmendmentNo.ToString(CultureInfo.InvariantCulture);
                    return true;
                case "Amendment.Code": value = a == null ? null : a.AmendmentCode; return true;
                case "Amendment.Ref": value = a == null ? null : a.ExternalRef; return true;
                // Amendment dates and amounts use the same ctx.Date and ctx.Money formatters as
                // the contract fields, and give an empty string when there is no amendment.
                case "Amendment.Date": value = a == null ? string.Empty : ctx.Date(a.AmendmentDate); return true;
                case "Amendment.EffectiveDate": value = a == null ? string.Empty : ctx.Date(a.EffectiveDate); return true;
                case "Amendment.ValueBefore": value = a == null ? string.Empty : ctx.Money(a.ValueBefore); return true;
                case "Amendment.ValueChange": value = a == null ? string.Empty : ctx.Money(a.ValueChange); return true;
                case "Amendment.ValueAfter": value = a == null ? string.Empty : ctx.Money(a.ValueAfter); return true;
                case "Amendment.EndDateAfter": value = a == null ? string.Empty : ctx.Date(a.EndDateAfter); return true;
                case "Amendment.Reason": value = a == null ? null : a.Reason; return true;

                // ---------- الضمان والفاتورة ----------
                case "Warranty.CertificateNo": value = ctx.WarrantyCertificateNo; return true;
                case "Warranty.Item": value = ctx.WarrantyItem; return true;
                case "Warranty.Serial": value = ctx.WarrantySerial; return true;
                case "Warranty.Start": value = ctx.WarrantyStart; return true;
                case "Warranty.End": value = ctx.WarrantyEnd; return true;
                case "Warranty.PartsEnd": value = ctx.WarrantyPartsEnd; return true;
                case "Warranty.LaborEnd": value = ctx.WarrantyLaborEnd; return true;
                case "Warranty.Months": value = ctx.WarrantyMonths; return true;
                case "Warranty.Policy": value = ctx.WarrantyPolicy; return true;
                case "Invoice.No": value = ctx.InvoiceNo; return true;
                case "Invoice.Date": value = ctx.InvoiceDate; return true;
                // The customer fields fall back to the second party's name and phone, so they are
                // still filled when the context has no separate customer values.
                case "Customer.Name": value = Coalesce(ctx.CustomerName, ctx.PartyName); return true;
                case "Customer.Phone": value = Coalesce(ctx.CustomerPhone, ctx.PartyPhone); return true;
                // Table, block and row-number keys end up here together with unknown keys, so
                // false alone does not tell the caller which case it was; IsGeneratedBlock and
                // IsKnownKey tell them apart.
                default: return false;
            }
        }

        public static bool IsGeneratedBlock(string key)
        {
            // A key counts as generated only when it is catalogued with Kind Table or Block. The
            // row-number key, Custom.* keys and unknown keys return false.
            ContractMergeField f = Find(key);
            return f != null && (f.Kind == ContractMergeFieldKind.Table || f.Kind == ContractMergeFieldKind.Block);
        }

        /// <summary>Arabic masculine ordinal for 1..99, used by {{#}}.</summary>
        public static string ArabicOrdinal(int oneBased)
        {
            // Zero and negative numbers give an empty string, as SelfVerify checks for 0.
            if (oneBased <= 0) return string.Empty;
            // Index 0 holds the first ordinal, so n maps to OrdinalsOne[n - 1]; for example, 3
            // reads index 2.
            if (oneBased <= 10) return OrdinalsOne[oneBased - 1];
            // For 11 to 19, index oneBased - 11 covers 0..8; 11 uses the definite form of the
            // first stem in OrdinalsTeenStem, the rest reuse OrdinalsOne.
            if (oneBased <= 19) return (oneBased == 11 ? "ال" + OrdinalsTeenStem[0] : OrdinalsOne[oneBased - 11]) + " عشر";
            // Numbers above 99 fall back to # followed by the digits, so 100 gives #100. Numbers
            // 20 to 99 continue below.
            if (oneBased > 99) return "#" + oneBased.ToString(CultureInfo.InvariantCulture);
            // For 46, tens is 4 and ones is 6, which selects OrdinalsOne[5] and TensAlone[4].
            int tens = oneBased / 10, ones = oneBased % 10;
            // Exact multiples of ten use the definite form in TensAlone. All other numbers from 21
            // to 99 join the definite units ordinal and the definite tens word with " و ".
            if (ones == 0) return TensAlone[tens];
            // For 32, ones is 2, which picks OrdinalsOne[1], joined with " و " to TensAlone[3].
            // For 21, ones is 1, which takes the definite form of OrdinalsTeenStem[0] and gives
            // the text SelfVerify expects.
            return (ones == 1 ? "ال" + OrdinalsTeenStem[0] : OrdinalsOne[ones - 1]) + " و " + TensAlone[tens];
        }

        #region catalogue data

        /// <summary>
        /// Builds the ordered field list once, through the _all initializer; All, ByGroup and
        /// Search return fields in this insertion order. Every Value-kind key added here has a
        /// matching case in TryResolve. A new value field needs a case there too, or IsKnownKey
        /// will accept a key that never resolves.
        /// </summary>
        private static List<ContractMergeField> BuildCatalog()
        {
            List<ContractMergeField> l = new List<ContractMergeField>();

            // Local function that appends to l. Kind defaults to Value and hint to null, though
            // every call below passes both.
            void Add(string key, string display, string group, ContractMergeFieldKind kind = ContractMergeFieldKind.Value, string hint = null)
            {
                l.Add(new ContractMergeField(key, display, group, kind, hint));
            }

            // ---------- العقد ----------
            Add("Contract.No", "رقم العقد", GroupContract, ContractMergeFieldKind.Value, "يُكتب «بدون رقم» للعقد غير المرقم");
            Add("Contract.Date", "تاريخ العقد", GroupContract, ContractMergeFieldKind.Value, null);
            Add("Contract.SignedDate", "تاريخ الموقع", GroupContract, ContractMergeFieldKind.Value, null);
            Add("Contract.City", "مدينة العقد/الجامعة", GroupContract, ContractMergeFieldKind.Value, "بريدة");
            Add("Contract.Title", "عنوان العقد", GroupContract, ContractMergeFieldKind.Value, null);
            Add("Contract.ExternalRef", "رقم مرجعي خارجي", GroupContract, ContractMergeFieldKind.Value, null);
            Add("Contract.ActivityType", "نوع المشروع", GroupContract, ContractMergeFieldKind.Value, null);
            Add("Contract.StartDate", "تاريخ بدء المشروع", GroupContract, ContractMergeFieldKind.Value, null);
            Add("Contract.EndDate", "تاريخ انتهاء المشروع", GroupContract, ContractMergeFieldKind.Value, null);
            Add("Contract.DurationDays", "مدة المشروع بالأيام", GroupContract, ContractMergeFieldKind.Value, null);
            Add("Contract.Value", "قيمة العقد", GroupContract, ContractMergeFieldKind.Value, null);
            Add("Contract.ValueInWords", "قيمة العقد كتابة", GroupContract, ContractMergeFieldKind.Value, null);
            Add("Contract.Currency", "العملة", GroupContract, ContractMergeFieldKind.Value, null);
            Add("Contract.AdvancePercent", "نسبة الدفعة المقدمة", GroupContract, ContractMergeFieldKind.Value, null);
            Add("Contract.AdvanceRecoveryPercent", "نسبة استرداد الدفعة المقدمة", GroupContract, ContractMergeFieldKind.Value, null);
            Add("Contract.RetentionPercent", "نسبة الاستبقاء", GroupContract, ContractMergeFieldKind.Value, null);
            Add("Contract.PenaltyPerDay", "غرامة التأخير اليومية", GroupContract, ContractMergeFieldKind.Value, null);
            Add("Contract.PenaltyPerDayInWords", "غرامة التأخير اليومية كتابة", GroupContract, ContractMergeFieldKind.Value, null);
            Add("Contract.PenaltyCap", "حد غرامة التأخير الأقصى", GroupContract, ContractMergeFieldKind.Value, "قيمة العقد × النسبة المحددة، أو «لا يتجاوز حد معين» إن لم تُحدد نسبة");
            Add("Contract.WarrantyMonths", "مدة الضمان بالأشهر", GroupContract, ContractMergeFieldKind.Value, null);
            Add("Contract.WarrantyStartFrom", "بداية احتساب الضمان", GroupContract, ContractMergeFieldKind.Value, null);
            Add("Contract.Site", "اسم موقع العمل", GroupContract, ContractMergeFieldKind.Value, null);
            Add("Contract.SiteAddress", "عنوان موقع العمل الجغرافي", GroupContract, ContractMergeFieldKind.Value, null);
            Add("Contract.Notes", "ملاحظات العقد", GroupContract, ContractMergeFieldKind.Value, null);

            // ---------- الطرف الثاني ----------
            Add("Party.Name", "اسم الطرف الثاني", GroupParty, ContractMergeFieldKind.Value, null);
            Add("Party.Representative", "اسم ممثل الطرف الثاني", GroupParty, ContractMergeFieldKind.Value, null);
            Add("Party.Title", "صفة ممثل الطرف الثاني", GroupParty, ContractMergeFieldKind.Value, null);
            Add("Party.Address", "عنوان الطرف الثاني", GroupParty, ContractMergeFieldKind.Value, null);
            Add("Party.Phone", "هاتف الطرف الثاني", GroupParty, ContractMergeFieldKind.Value, null);
            Add("Party.Email", "بريد الطرف الثاني", GroupParty, ContractMergeFieldKind.Value, null);

            // ---------- الشركة ----------
            Add("Company.Name", "اسم الشركة", GroupCompany, ContractMergeFieldKind.Value, null);
            Add("Company.Address", "عنوان الشركة", GroupCompany, ContractMergeFieldKind.Value, null);
            Add("Company.Phone", "هاتف الشركة", GroupCompany, ContractMergeFieldKind.Value, null);
            Add("Company.Email", "بريد الشركة", GroupCompany, ContractMergeFieldKind.Value, null);
            Add("Company.Activity", "نشاط الشركة", GroupCompany, ContractMergeFieldKind.Value, null);
            Add("Company.Representative", "اسم ممثل الشركة", GroupCompany, ContractMergeFieldKind.Value, "يُؤخذ من العقد، وإلا من بيانات الشركة");
            Add("Company.RepresentativeTitle", "صفة ممثل الشركة", GroupCompany, ContractMergeFieldKind.Value, null);
            Add("Company.City", "مدينة الشركة", GroupCompany, ContractMergeFieldKind.Value, null);

            // ---------- المشروع ----------
            Add("Project.Name", "اسم المشروع", GroupProject, ContractMergeFieldKind.Value, null);
            Add("Project.Code", "رمز المشروع", GroupProject, ContractMergeFieldKind.Value, null);
            Add("Project.Address", "عنوان المشروع", GroupProject, ContractMergeFieldKind.Value, null);

            // ---------- الجداول والكتل ----------
            Add(TableLines, "جدول بنود المشروع", GroupTables, ContractMergeFieldKind.Table, "١- جدول بيان الأعمال المنفذة");
            Add(TableMilestones, "جدول المستخلصات والمراكز", GroupTables, ContractMergeFieldKind.Table, null);
            Add(TableChanges, "جدول التغييرات واختلاف الكميات", GroupTables, ContractMergeFieldKind.Table, null);
            Add(TableScheduleRevision, "جدول مراجعة جدول الأسعار", GroupTables, ContractMergeFieldKind.Table, null);
            Add(BlockSignatures, "كتلة التوقيعات", GroupTables, ContractMergeFieldKind.Block, "تُدرج كتلة التوقيعات في موضع الرمز");

            // ---------- الملحق ----------
            Add("Amendment.No", "رقم الملحق", GroupAmendment, ContractMergeFieldKind.Value, null);
            Add("Amendment.Code", "رمز الملحق", GroupAmendment, ContractMergeFieldKind.Value, null);
            Add("Amendment.Ref", "رقم مرجعي خارجي للملحق", GroupAmendment, ContractMergeFieldKind.Value, null);
            Add("Amendment.Date", "تاريخ الملحق", GroupAmendment, ContractMergeFieldKind.Value, null);
            Add("Amendment.EffectiveDate", "تاريخ سريان الملحق", GroupAmendment, ContractMergeFieldKind.Value, null);
            Add("Amendment.ValueBefore", "قيمة العقد قبل الملحق", GroupAmendment, ContractMergeFieldKind.Value, null);
            Add("Amendment.ValueChange", "قيمة التعديل", GroupAmendment, ContractMergeFieldKind.Value, null);
            Add("Amendment.ValueAfter", "قيمة العقد بعد الملحق", GroupAmendment, ContractMergeFieldKind.Value, null);
            Add("Amendment.EndDateAfter", "تاريخ الانتهاء بعد الملحق", GroupAmendment, ContractMergeFieldKind.Value, null);
            Add("Amendment.Reason", "سبب الملحق", GroupAmendment, ContractMergeFieldKind.Value, null);

            // ---------- الضمان والفاتورة ----------
            Add("Warranty.CertificateNo", "رقم شهادة الضمان", GroupWarranty, ContractMergeFieldKind.Value, null);
            Add("Warranty.Item", "البند أو الصنف المضمون", GroupWarranty, ContractMergeFieldKind.Value, null);
            Add("Warranty.Serial", "الرقم التسلسلي", GroupWarranty, ContractMergeFieldKind.Value, null);
            Add("Warranty.Start", "بداية الضمان", GroupWarranty, ContractMergeFieldKind.Value, null);
            Add("Warranty.End", "نهاية الضمان", GroupWarranty, ContractMergeFieldKind.Value, null);
            Add("Warranty.PartsEnd", "نهاية ضمان القطع", GroupWarranty, ContractMergeFieldKind.Value, null);
            Add("Warranty.LaborEnd", "نهاية ضمان العمالة", GroupWarranty, ContractMergeFieldKind.Value, null);
            Add("Warranty.Months", "مدة الضمان بالأشهر", GroupWarranty, ContractMergeFieldKind.Value, null);
            Add("Warranty.Policy", "شروط الضمان", GroupWarranty, ContractMergeFieldKind.Value, null);
            Add("Invoice.No", "رقم الفاتورة", GroupWarranty, ContractMergeFieldKind.Value, null);
            Add("Invoice.Date", "تاريخ الفاتورة", GroupWarranty, ContractMergeFieldKind.Value, null);
            Add("Customer.Name", "اسم العميل", GroupWarranty, ContractMergeFieldKind.Value, null);
            Add("Customer.Phone", "هاتف العميل", GroupWarranty, ContractMergeFieldKind.Value, null);

            // التسلسل
            Add(NumberingKey, "تسلسل الصف داخل الجدول", GroupNumbering, ContractMergeFieldKind.Numbering,
                "يجب أن يُكتب هذا الرمز داخل خلية الرقم تماماً؛ يستبدله النظام بالترتيب العربي مثل: ستة وأربعون.");
            return l;
        }

        private static Dictionary<string, ContractMergeField> IndexByKey(List<ContractMergeField> all)
        {
            Dictionary<string, ContractMergeField> d = new Dictionary<string, ContractMergeField>(StringComparer.Ordinal);
            // When a key appears twice, the first entry wins: a later Add with the same key still
            // shows in All, but Find never returns it.
            foreach (ContractMergeField f in all) if (!d.ContainsKey(f.Key)) d[f.Key] = f;
            return d;
        }

        private static string Coalesce(params string[] values)
        {
            if (values == null) return string.Empty;
            // Returns the first argument that is not null or whitespace, trimmed. When none
            // qualifies, or the array itself is null, the result is an empty string.
            foreach (string v in values) if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            return string.Empty;
        }

        private static string Percent(decimal? value)
        {
            // A null percentage gives an empty string. 15.00 prints as 15 through the whole-number
            // branch, and 12.50 prints as 12.5 through the 0.## pattern, which keeps at most two
            // decimals.
            if (!value.HasValue) return string.Empty;
            decimal v = value.Value;
            // whole percentages must not show a spurious ".00"
            return v == Math.Truncate(v) ? ((long)v).ToString(CultureInfo.InvariantCulture) : v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static string DurationDays(ContractHeader h)
        {
            // Gives an empty string when there is no header or either date is missing.
            if (h == null || !h.StartDate.HasValue || !h.EndDate.HasValue) return string.Empty;
            // Only the date parts are subtracted, so times of day are ignored and the count leaves
            // out the start day: a start on the 1st and an end on the 31st of the same month give
            // 30. An end before the start gives an empty string, not a negative count.
            int days = (int)(h.EndDate.Value.Date - h.StartDate.Value.Date).TotalDays;
            return days >= 0 ? days.ToString(CultureInfo.InvariantCulture) : string.Empty;
        }

        /// <summary>Penalty cap: the contract value times the cap percentage,
        /// rounded to the currency's decimals; a blank percentage means
        /// "no bound".</summary>
        private static string PenaltyCap(ContractHeader h, ContractMergeContext ctx)
        {
            // No header gives an empty string. A header without a cap percentage gives the fixed
            // unbounded phrase that SelfVerify checks.
            if (h == null) return string.Empty;
            if (!h.PenaltyCapPercent.HasValue) return "لا يتجاوز حد معين";
            // Worked case: a current value of 101 at 2.5 percent is 2.525. With two currency
            // decimals this rounds to 2.53, because midpoints round away from zero. ctx.Money then
            // formats the amount, followed by the percentage in parentheses, such as (2.5).
            decimal amount = Math.Round(h.CurrentValue * h.PenaltyCapPercent.Value / 100m,
                ctx.CurrencyDecimals, MidpointRounding.AwayFromZero);
            return ctx.Money(amount) + " (" + Percent(h.PenaltyCapPercent) + ")";
        }

        #endregion

        #region self verification

        /// <summary>Self test of the offline logic this class owns. Returns the
        /// failed checks; an empty list means the code is sound.</summary>
        public static List<string> SelfVerify()
        {
            // Each check appends a short label when it fails, so several failures are reported
            // together instead of stopping at the first.
            List<string> failures = new List<string>();

            if (ArabicOrdinal(1) != "الأول") failures.Add("ordinal 1");
            if (ArabicOrdinal(10) != "العاشر") failures.Add("ordinal 10");
            if (ArabicOrdinal(11) != "الحادي عشر") failures.Add("ordinal 11");
            if (ArabicOrdinal(15) != "الخامس عشر") failures.Add("ordinal 15");
            if (ArabicOrdinal(19) != "التاسع عشر") failures.Add("ordinal 19");
            if (ArabicOrdinal(20) != "العشرون") failures.Add("ordinal 20");
            if (ArabicOrdinal(21) != "الحادي و العشرون") failures.Add("ordinal 21");
            if (ArabicOrdinal(30) != "الثلاثون") failures.Add("ordinal 30");
            if (ArabicOrdinal(0) != string.Empty) failures.Add("ordinal 0");

            // Key checks: a catalogued key passes with no custom list, an unknown Table.* key is
            // rejected, and a Custom.* name is rejected while undeclared but accepted once the
            // caller lists it.
            if (!IsKnownKey("Contract.No", null)) failures.Add("catalog misses core key");
            if (IsKnownKey("Table.Unknown", null)) failures.Add("catalog accepts unknown Table.*");
            if (IsKnownKey("Custom.مدة التجربة", null)) failures.Add("catalog accepts an undeclared custom key");
            if (!IsKnownKey("Custom.مدة التجربة", new[] { "مدة التجربة" })) failures.Add("catalog rejects a created custom key");

            if (!IsKnownKey(NumberingKey, null)) failures.Add("numbering key is unknown");

            // The typo appears twice but must be reported once, with the single-space wrapping
            // that FindUnknownTokens adds.
            List<string> tokens = FindUnknownTokens("{{Contract.No}} {{typo.field}} {{typo.field}}", null);
            if (tokens.Count != 1 || tokens[0] != "{{ typo.field }}") failures.Add("unknown-token scan");

            // The context sets only what the resolution checks need. The expected 750,000 depends
            // on how ctx.Money formats with zero currency decimals, and the null cap percentage
            // drives the unbounded PenaltyCap branch.
            ContractMergeContext ctx = new ContractMergeContext
            {
                Header = new ContractHeader { ContractNo = "123", CurrentValue = 750000, PenaltyCapPercent = null },
                CurrencyDecimals = 0,
                CurrencyName = "ريال"
            };
            string v;
            if (!TryResolve("Contract.No", ctx, out v) || v != "123") failures.Add("resolve ContractNo");
            if (!TryResolve("Contract.Value", ctx, out v) || v != "750,000") failures.Add("resolve Contract.Value");
            if (!TryResolve("Contract.PenaltyCap", ctx, out v) || v != "لا يتجاوز حد معين") failures.Add("resolve PenaltyCap unbounded");
            // Confirms that a table key, although catalogued, does not resolve as plain text.
            if (TryResolve(TableLines, ctx, out v)) failures.Add("table key must not resolve as a value");

            return failures;
        }

        #endregion

        /// <summary>
        /// Pattern taken from ContractTextService; ExtractKeys depends on it having a named group
        /// called key.
        /// </summary>
        private static readonly Regex TokenRegex = ContractTextService.TokenPattern;
        /// <summary>
        /// Static initializers in one file run in textual order, so _all is built before _byKey
        /// indexes it; putting these two lines the other way round would hand IndexByKey a null
        /// list.
        /// </summary>
        private static readonly List<ContractMergeField> _all = BuildCatalog();
        private static readonly Dictionary<string, ContractMergeField> _byKey = IndexByKey(_all);
        private static readonly string[] OrdinalsOne = { "الأول", "الثاني", "الثالث", "الرابع", "الخامس", "السادس", "السابع", "الثامن", "التاسع", "العاشر" };
        /// <summary>
        /// This file reads only the first stem, for 11 and for a ones digit of 1 from 21 upward.
        /// </summary>
        private static readonly string[] OrdinalsTeenStem = { "حادي", "اثنا", "ثلاث", "أربع", "خمس", "ست", "سبع", "ثماني", "تسع" };
        /// <summary>
        /// Indices 0 and 1 are empty because ArabicOrdinal returns before reaching this table for
        /// numbers below 20; from index 2 upward the index is the tens digit.
        /// </summary>
        private static readonly string[] TensAlone = { "", "", "العشرون", "الثلاثون", "الأربعون", "الخمسون", "الستون", "السبعون", "الثمانون", "التسعون" };
    }
}
