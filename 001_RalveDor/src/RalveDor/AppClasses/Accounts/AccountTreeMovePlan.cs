/*
 * Describes a proposed move of an account and its subtree under a new parent: old and new codes,
 * parents, type, debit/credit nature and level, plus one node per moved account. Descendants are
 * the nodes with RelativeDepth above zero, and the change flags compare old and new values. Both
 * text builders read only these properties, so every value they use must be set before either is
 * called. One builds the multi-line Arabic confirmation shown before the move, and the other
 * builds a one-line audit text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Localization2;

namespace RalveDor.AppClasses.Accounts
{
    /// <summary>خطة نقل حساب وورثته تحت حساب أب آخر.</summary>
    public sealed class AccountTreeMovePlan
    {
        public int AccountID { get; internal set; }
        public string AccountName { get; internal set; }

        public string OldCode { get; internal set; }
        public string NewCode { get; internal set; }

        public int OldParentID { get; internal set; }
        public int NewParentID { get; internal set; }
        public string OldParentLabel { get; internal set; }
        public string NewParentLabel { get; internal set; }

        /// <summary>AccountType قبل النقل.</summary>
        public string OldAccountType { get; internal set; }
        /// <summary>AccountType بعد النقل.</summary>
        public string NewAccountType { get; internal set; }

        /// <summary>
        /// NatureText shows DMType 1 as debit and any other value as credit.
        /// </summary>
        public int OldDMType { get; internal set; }
        public int NewDMType { get; internal set; }

        /// <summary><c>AccountCategoryID</c> المقترح بعد النقل.</summary>
        public int NewAccountCatID { get; internal set; }

        /// <summary><c>UasFamily</c> المقترح بعد النقل.</summary>
        public string NewUasFamily { get; internal set; }

        /// <summary>true إذا كانت الكتابة ستطال <see cref="NewUasFamily"/>.</summary>
        public bool WriteUasFamily { get; internal set; }

        /// <summary>AccLevel بعد النقل.</summary>
        public int NewAccLevel { get; internal set; }

        /// <summary>طول AccNO للأب الجديد.</summary>
        internal int NewParentCodeLength { get; set; }

        /// <summary>
        /// العُقد المنقولة؛ الورثة هم العُقد ذات RelativeDepth &gt; 0.
        /// </summary>
        public List<AccountTreeMoveNode> Nodes { get; } = new List<AccountTreeMoveNode>();

        /// <summary>
        /// Nodes keep insertion order, and the confirmation lists descendants in that order. Nodes
        /// at depth 0 are left out here and from DescendantCount.
        /// </summary>
        public IEnumerable<AccountTreeMoveNode> Descendants => Nodes.Where(n => n.RelativeDepth > 0);
        public int DescendantCount => Nodes.Count(n => n.RelativeDepth > 0);

        public bool NatureChanges => OldDMType != NewDMType;
        /// <summary>
        /// Null and empty types count as equal, and letter case is ignored, so "a" to "A" is no
        /// change. The TypeText switch below, by contrast, is case-sensitive.
        /// </summary>
        public bool TypeChanges => !string.Equals(OldAccountType ?? string.Empty, NewAccountType ?? string.Empty,
            StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Only 1 maps to debit, so 0, 2 or any other value reads as credit.
        /// </summary>
        public static string NatureText(int dmType) => dmType == 1 ? "مدين (DR)" : "دائن (CR)";

        /// <summary>
        /// Matching uses the trimmed value, but the untrimmed input is returned when nothing
        /// matches, and null becomes empty. Both "R" and the value of UiStrings.RevenueTypeAlias()
        /// map to the revenue label.
        /// </summary>
        public static string TypeText(string accountType)
        {
            switch ((accountType ?? string.Empty).Trim())
            {
                case "A": return "أصل";
                case "L": return "خصم — التزام";
                case "E": return "حقوق ملكية";
                case "R": return "إيراد";
                case string code when code == UiStrings.RevenueTypeAlias(): return "إيراد";
                case "X": return "مصروف";
                default:  return accountType ?? string.Empty;
            }
        }

        /// <summary>رسالة تأكيد عربية قبل تنفيذ النقل.</summary>
        public string BuildConfirmationText()
        {
            var sb = new StringBuilder();
            sb.Append("نقل حساب «").Append(AccountName).Append("» وأحفاده وحركاته إلى مكان جديد في الخطة.")
              .Append(Environment.NewLine).Append(Environment.NewLine);
            sb.Append("الأب الحالي: ").Append(OldParentLabel).Append(Environment.NewLine);
            sb.Append("الأب الجديد: ").Append(NewParentLabel).Append(Environment.NewLine).Append(Environment.NewLine);
            sb.Append("ترقيم الحساب: ").Append(OldCode).Append(Environment.NewLine);
            sb.Append("          ⇐ ").Append(NewCode).Append(Environment.NewLine);
            // The type and nature lines appear only when their flags are set, so a move that keeps
            // both shows just the parents and the codes.
            if (TypeChanges)
                sb.Append("نوع الحساب: ").Append(TypeText(OldAccountType)).Append(" ⇐ ").Append(TypeText(NewAccountType)).Append(Environment.NewLine);
            if (NatureChanges)
                sb.Append("طبيعة الحساب: ").Append(NatureText(OldDMType)).Append(" ⇐ ").Append(NatureText(NewDMType)).Append(Environment.NewLine);

            // The count is read once and reused for the header, for deciding whether to add the
            // overflow line, and for the remainder it shows.
            var count = DescendantCount;
            sb.Append(Environment.NewLine);
            if (count == 0)
            {
                sb.Append("لا وارثين — سيُنقل الحساب وحده.").Append(Environment.NewLine);
            }
            else
            {
                // InvariantCulture keeps the count in Western digits whatever the thread culture
                // is.
                sb.Append("سيُعاد ترقيم ").Append(count.ToString(CultureInfo.InvariantCulture))
                  .Append(count == 1 ? " حساب وارث" : " حساب وارث").Append(" ضمن الشجرة المنقولة:").Append(Environment.NewLine);
                // At most 10 descendants are listed. With 13, ten lines are printed and the tail
                // line reads "+ 3".
                var shown = 0;
                foreach (var d in Descendants)
                {
                    if (shown >= 10) break;
                    sb.Append("   • ").Append(d.OldCode).Append(" ⇐ ").Append(d.NewCode)
                      .Append("  ").Append(d.AccountName).Append(Environment.NewLine);
                    shown++;
                }
                if (count > shown)
                    sb.Append("   • + ").Append((count - shown).ToString(CultureInfo.InvariantCulture))
                      .Append(" حساب آخر في قائمة التدقيق كاملة").Append(Environment.NewLine);
            }
            sb.Append(Environment.NewLine);
            sb.Append("المتابعة بالأمر العصري منفرد الأسر يعيد ترقيم الحساب وورثته وتاريخ الحركات والأرصدة الافتتاحية والتقفيل داخل ترانزكشن واحدة.");
            return sb.ToString();
        }

        /// <summary>نص موحد لسجل التدقيق (AuditLog.Details).</summary>
        public string BuildAuditDetails()
        {
            // The text is built as a single line, with null text parts replaced by empty. The
            // descendant count is always included, even when it is 0. The type and nature segments
            // are added only when they change.
            return
                "نقل الحساب ID=" + AccountID.ToString(CultureInfo.InvariantCulture)
                + " \"" + (AccountName ?? string.Empty) + "\""
                + " من " + (OldCode ?? string.Empty) + " ⇐ " + (NewCode ?? string.Empty)
                + " تحت الأب: " + (OldParentLabel ?? string.Empty) + " ⇐ " + (NewParentLabel ?? string.Empty)
                + " · مع تعديل " + DescendantCount.ToString(CultureInfo.InvariantCulture)
                + (TypeChanges ? " · النوع " + TypeText(OldAccountType) + " ⇐ " + TypeText(NewAccountType) : string.Empty)
                + (NatureChanges ? " · الطبيعة " + NatureText(OldDMType) + " ⇐ " + NatureText(NewDMType) : string.Empty);
        }
    }
}
