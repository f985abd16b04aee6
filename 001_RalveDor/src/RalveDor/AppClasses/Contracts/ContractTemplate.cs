/*
 * Data holders for reusable contract text: templates tagged by document kind, single clauses
 * tagged by category, and a fixed table that maps category codes to Arabic names. Document kinds
 * are byte constants that DocKindName turns into labels. Clause categories are matched by position
 * across two parallel arrays. Nothing is loaded or validated here; the types carry values and
 * defaults such as the "Md" body format and active status.
 */
using System;

namespace RalveDor.AppClasses.Contracts
{
    public sealed class ContractTemplate
    {
        public int TemplateID { get; set; }
        public string TemplateCode { get; set; }
        public string Name { get; set; }
        public string ActivityCode { get; set; }
        public ContractDirection? Direction { get; set; }

        /// <summary>
        /// A raw byte, so values outside the five constants below are accepted as stored, and
        /// DocKindName shows a dash for them.
        /// </summary>
        public byte DocKind { get; set; } = DocKindContract;

        public string Body { get; set; }

        public string BodyFormat { get; set; } = "Md";

        public string DefaultsJson { get; set; }
        public string FieldsSchemaJson { get; set; }
        public string NumberActivityCode { get; set; }
        public bool IsSystem { get; set; }
        public bool IsActive { get; set; } = true;
        public int SortOrder { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }

        public string Language { get; set; } = "ar";

        public const byte DocKindContract = 1;
        public const byte DocKindAmendment = 2;
        public const byte DocKindWarrantyTerms = 3;
        public const byte DocKindSaleTerms = 4;
        public const byte DocKindWarrantyCertificate = 5;

        public static string DocKindName(byte docKind)
        {
            switch (docKind)
            {
                case DocKindContract: return "عقد";
                case DocKindAmendment: return "ملحق";
                case DocKindWarrantyTerms: return "شروط الضمان";
                case DocKindSaleTerms: return "شروط البيع والتسليم العامة";
                case DocKindWarrantyCertificate: return "شهادة ضمان";
                default: return "—";
            }
        }
    }

    /// <summary>
    /// One reusable clause. Category is a free string defaulting to "General", and
    /// ContractClauseCategories.ToArabic gives any unmatched value a generic label.
    /// </summary>
    public sealed class ContractClause
    {
        public int ClauseID { get; set; }
        public string ClauseCode { get; set; }
        public string Title { get; set; }
        public string Category { get; set; } = "General";
        public string ActivityCode { get; set; }
        public string Body { get; set; }

        public string BodyFormat { get; set; } = "Md";

        public bool IsSystem { get; set; }
        public bool IsActive { get; set; } = true;
        public int SortOrder { get; set; }
    }

    public static class ContractClauseCategories
    {
        /// <summary>
        /// Codes and Names are parallel arrays of 13 entries each, where Names[i] labels Codes[i].
        /// Adding or reordering a category means editing both arrays at the same position.
        /// </summary>
        public static readonly string[] Codes = new[]
        {
            "General", "Definitions", "Scope", "Pricing",
            "DeliveryInstall", "Acceptance", "Payment", "Guarantee",
            "Liability", "Compliance", "InformationSecurity", "Termination",
            "General2"
        };

        public static readonly string[] Names = new[]
        {
            "مواد عامة", "تعاريف", "نطاق التوريد والخدمات", "الأسعار والعملة",
            "التسليم والتركيب والتشغيل", "الاستلام المؤقت والنهائي", "الدفعات والضمانات البنكية والاحتفاظ", "الضمان والصيانة والدعم",
            "الغرامات والأضرار غير المباشرة والتعويضات", "الامتثال", "أمن المعلومات والخصوصية", "الإنهاء",
            "مواد عامة (مواصلة)"
        };

        /// <summary>
        /// Returns the position of the code after trimming it and comparing ordinally without
        /// regard to case. Null, empty or whitespace input and unknown codes give -1; for example,
        /// " scope " returns 2.
        /// </summary>
        public static int IndexOf(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return -1;
            for (int i = 0; i < Codes.Length; i++)
                if (string.Equals(Codes[i], code.Trim(), StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>
        /// Unknown or blank codes get a generic label, which differs from Names[0], the label for
        /// "General" itself.
        /// </summary>
        public static string ToArabic(string code)
        {
            int i = IndexOf(code);
            return i >= 0 ? Names[i] : "عام";
        }
    }
}
