/*
 * Shared constants and helpers for closing journal entries: the head type, the register-type
 * labels for activity and appropriation entries, the column names and role codes for closing
 * lines, and a bracketed role tag that is written into line notes and read back from them.
 */
namespace RalveDor.Classes
{
    public static class ClosingEntryContract
    {
        public const int RegHeadType = 7;
        public const string ActivityRegType = "إقفال النشاط الجاري";
        public const string AppropriationRegType = "توزيع نتيجة النشاط";
        public const string LegacyRegType = "إقفال نتائج الأعمال";

        public const string LineKindColumn = "LineKind";
        public const string LineRoleColumn = "LineRole";

        public const string KindActivity = "Activity";
        public const string KindAppropriation = "Appropriation";

        public const string RoleResult = "RESULT";
        public const string RoleCurrentActivity = "ACTIVITY";
        public const string RoleLegalReserve = "RESERVE";
        public const string RoleDividends = "DIVIDENDS";
        public const string RoleSurplus = "SURPLUS";
        public const string RoleDeficit = "DEFICIT";

        /// <summary>
        /// A blank or null role gives an empty string. Otherwise the trimmed role is wrapped, so "
        /// RESERVE " becomes "[CLOSE:RESERVE]", which ReadRoleTag reverses.
        /// </summary>
        public static string Tag(string role)
        {
            return string.IsNullOrWhiteSpace(role) ? string.Empty : $"[CLOSE:{role.Trim()}]";
        }

        /// <summary>
        /// Only an exact, case-sensitive match on KindAppropriation selects the appropriation
        /// label. Null, KindActivity and any other text all give the activity label.
        /// </summary>
        public static string RegTypeForKind(string kind)
        {
            return string.Equals(kind, KindAppropriation, System.StringComparison.Ordinal)
                ? AppropriationRegType
                : ActivityRegType;
        }

        /// <summary>
        /// Null is treated as empty and surrounding spaces are trimmed before the ordinal
        /// comparison; IsActivityRegType below works the same way.
        /// </summary>
        public static bool IsAppropriationRegType(string regType)
        {
            return string.Equals((regType ?? string.Empty).Trim(), AppropriationRegType, System.StringComparison.Ordinal);
        }

        public static bool IsActivityRegType(string regType)
        {
            return string.Equals((regType ?? string.Empty).Trim(), ActivityRegType, System.StringComparison.Ordinal);
        }

        public static string ReadRoleTag(string notes)
        {
            if (string.IsNullOrEmpty(notes))
                return string.Empty;

            // Only the first tag is read. 7 is the length of "[CLOSE:", so "x [CLOSE:SURPLUS] y"
            // yields "SURPLUS", while a tag with no closing bracket yields empty.
            int start = notes.IndexOf("[CLOSE:", System.StringComparison.Ordinal);
            if (start < 0)
                return string.Empty;

            int end = notes.IndexOf(']', start);
            return end < 0 ? string.Empty : notes.Substring(start + 7, end - start - 7).Trim();
        }
    }
}
