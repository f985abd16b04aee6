global using MelroliaSchemaObjectsReport = RalveDor.AppClasses.SystemTools.DaqiqSchemaObjectsReport;
using System.Globalization;

namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>
    /// مطابقة الهيكل الفعلي مع جدول تحققات الإصدار: يقول ما يُفترض أن تحويه
    /// القاعدة وما تحويه فعلاً. فشلٌ في أي بند منها نقصٌ بهيكل قد لا يظهر
    /// إلا تحت عملٍ نادر.
    /// </summary>
    public sealed class DaqiqSchemaObjectsReport
    {
        /// <summary>العدد المعلَن في جدول التحققات. غيابه ⇒ لا إعلان.</summary>
        public int? DeclaredTables { get; set; }
        public int? DeclaredViews { get; set; }
        public int? DeclaredTriggers { get; set; }

        public bool HasDeclaration => DeclaredTables.HasValue
                                      && DeclaredViews.HasValue
                                      && DeclaredTriggers.HasValue;

        /// <summary>ما هو موجود فعلاً.</summary>
        public int ActualTables { get; set; }
        public int ActualViews { get; set; }
        public int ActualTriggers { get; set; }

        public bool TablesShort => DeclaredTables.HasValue && ActualTables < DeclaredTables.Value;
        public bool ViewsShort => DeclaredViews.HasValue && ActualViews < DeclaredViews.Value;
        public bool TriggersShort => DeclaredTriggers.HasValue && ActualTriggers < DeclaredTriggers.Value;

        public bool HasShortfall => TablesShort || ViewsShort || TriggersShort;

        /// <summary>
        /// نقصٌ عن المعلَن أو غياب الإعلان — كلاهما وصفٌ غير مكتمل لهيكل القاعدة.
        /// </summary>
        public bool IsIncomplete => !HasDeclaration || HasShortfall;

        /// <summary>
        /// الهيكل الفعلي والمعلَن معاً، بالأعداد الخام.
        /// غياب العدد المعلَن يُقال كما هو، لا يُملأ بعدد محسوب.
        /// </summary>
        public string Describe()
        {
            return "موجود فعلاً: " + FormatCount(ActualTables, DeclaredTables) + " جدول، " + FormatCount(ActualViews, DeclaredViews) + " عرضاً، " + FormatCount(ActualTriggers, DeclaredTriggers);
        }

        public string DescribeProblem()
        {
            if (!HasDeclaration)
            {
                return "النسخة قبل توثيق جدول التحققات: " + Describe();
            }
            if (!HasShortfall)
            {
                return null;
            }
            return "لا تطابق جدول التحققات (نقص): " + Describe();
        }

        private static string FormatCount(int actual, int? declared)
        {
            return actual.ToString(CultureInfo.InvariantCulture) + " من " + (declared.HasValue ? declared.Value.ToString(CultureInfo.InvariantCulture) : "غير مسجّل");
        }
    }
}
