/*
 * Builds and caches the assistant's screen and topic knowledge, both filtered by the selected
 * business type and the measure module gate. Each public getter takes SyncRoot and calls
 * InvalidateStaleCache before anything else. That call drops both lists when the database epoch or
 * business-type key has changed since they were built, and the getter then rebuilds its list.
 * BuildScreens walks the app forms catalog, cleans each title, resolves a menu path and takes
 * benefit, steps and keywords from Details or from generated defaults.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveDor.AppClasses.AI
{
    public static partial class DaqiqKnowledgeBase
    {
        private static List<DaqiqScreenKnowledge> _screens;
        private static List<DaqiqKnowledgeTopic> _topics;
        private static Dictionary<string, string> _technicalToArabic;

        // caches are cleared when the active business type changes,
        // since which screens exist depends on the selected business type.
        private static string _cacheBusinessType;

        private const string MenuRoot = "القائمة الرئيسية";
        private const string HelperWindowPath = "نافذة مساندة تُفتح من داخل الشاشة المرتبطة بها، لا من القائمة الرئيسية مباشرة";
        private const string ProjectsMenuGroup = "المشاريع والعقود";
        private const string ProjectsInnerPath = "تُفتح من أزرار ملف المشروع ومركز المشاريع ولوحة المشروع، أو بالبحث السريع (Ctrl+K)";

        /// Self-healing: drops the knowledge caches when the database epoch or the
        /// selected business type changed since the last build.
        private static void InvalidateStaleCache()
        {
            // Any exception thrown while reading the epoch or business type is swallowed, so both
            // caches stay as they were.
            try
            {
                long epoch = Classes.MelroliaDatabaseContext.Epoch;
                string businessType = AppClasses.SystemTools.MelroliaBusinessTypeService.SelectedDefinition.Key;
                if (_cacheDbEpoch == epoch && string.Equals(_cacheBusinessType, businessType, StringComparison.Ordinal)) return;
                // Only the screen and topic lists are cleared; _technicalToArabic is not touched
                // here.
                _screens = null;
                _topics = null;
                _cacheDbEpoch = epoch;
                _cacheBusinessType = businessType;
            }
            catch { }
        }

        /// <summary>
        /// The same list instance is returned to every caller until an invalidation replaces it.
        /// </summary>
        public static IReadOnlyList<DaqiqScreenKnowledge> Screens
        {
            get
            {
                lock (SyncRoot)
                {
                    InvalidateStaleCache();
                    if (_screens == null)
                        _screens = BuildScreens();
                    return _screens;
                }
            }
        }

        /// <summary>
        /// Goes through Screens, so reading the count alone can trigger invalidation and a full
        /// rebuild.
        /// </summary>
        public static int ScreenCount => Screens.Count;

        private static KnowledgeEntry CreateDetail(string benefit, string[] steps, string[] keywords)
            => new KnowledgeEntry(benefit, steps, keywords);

        /// <summary>
        /// Checks run in a fixed order and the first match wins. A ProjectsMenuTitles hit also
        /// replaces the title with the catalog's menu title. If nothing matches, menuPath stays
        /// null and BuildScreens builds the fallback path.
        /// </summary>
        private static void ResolveMenuPath(string formName, ref string title, out string menuPath)
        {
            menuPath = null;
            if (string.IsNullOrWhiteSpace(formName)) return;
            if (ProjectsMenuTitles.TryGetValue(formName, out string menuTitle))
            {
                title = menuTitle;
                menuPath = "المشاريع والعقود › " + menuTitle;
                return;
            }
            if (ProjectsHubReports.Contains(formName))
            {
                // Uses the cleaned title passed in by the caller, because only the first branch
                // rewrites it.
                menuPath = "يُفتح من شاشات المشاريع ومركز المشاريع › " + title;
                return;
            }
            if (ProjectsInnerScreens.Contains(formName))
                menuPath = "تُفتح من أزرار ملف المشروع ومركز المشاريع ولوحة المشروع، أو بالبحث السريع (Ctrl+K)";
        }

        private static List<DaqiqScreenKnowledge> BuildScreens()
        {
            List<DaqiqScreenKnowledge> screens = new List<DaqiqScreenKnowledge>();
            foreach (Permission.PermissionCatalogEntry entry in Permission.AppFormsCatalog.AllEntries)
            {
                // Skips entries with no title, sectors hidden for the current business type, the
                // estimation templates form while the measure module is off, and titles with no
                // Arabic letters.
                if (entry == null || string.IsNullOrWhiteSpace(entry.Title)) continue;
                if (!AppClasses.SystemTools.MelroliaBusinessTypeService.IsSectorKeyVisible(entry.FormName)) continue;
                if (string.Equals(entry.FormName, Permission.AppFormsCatalog.FormTemplatesEstimation, StringComparison.OrdinalIgnoreCase)
                    && !AppClasses.Items.Measure.MeasureModuleGate.IsEnabled()) continue;
                if (!HasArabicLetters(entry.Title)) continue;

                string title = CleanScreenTitle(entry.Title);
                string menuPath;
                ResolveMenuPath(entry.FormName, ref title, out menuPath);
                // The form name is matched case-insensitively, so "ReportSales" and "reportSales"
                // both count as reports and get the report default steps.
                bool isReport = (entry.FormName ?? string.Empty).StartsWith("Report", StringComparison.OrdinalIgnoreCase);
                bool isListsGroup = string.Equals(entry.Group, "القوائم", StringComparison.OrdinalIgnoreCase);
                // A null form name is looked up as the empty key; on a miss, detail stays null and
                // the generated defaults are used.
                Details.TryGetValue(entry.FormName ?? string.Empty, out KnowledgeEntry detail);
                string benefit = detail != null ? detail.Benefit : BuildBenefit(title, entry.Group);
                // An entry whose steps array is empty also falls back to the default steps.
                string[] steps = detail != null && detail.Steps.Length > 0 ? detail.Steps : BuildDefaultSteps(title, isReport);
                List<string> keywords = new List<string> { title };
                if (detail != null) keywords.AddRange(detail.Keywords);
                keywords.AddRange(EnumerateWords(title));
                keywords.AddRange(EnumerateAliases(title));

                // For example, group "X" and title "Y" outside the lists group, with no resolved
                // path, give MenuRoot › X › Y; lists-group screens show only MenuRoot.
                screens.Add(new DaqiqScreenKnowledge
                {
                    InternalKey = entry.FormName,
                    ArabicName = title,
                    GroupName = entry.Group,
                    MenuPath = menuPath ?? (isListsGroup ? "القائمة الرئيسية" : "القائمة الرئيسية › " + entry.Group + " › " + title),
                    Benefit = benefit,
                    Steps = steps,
                    Keywords = keywords.Where(k => !string.IsNullOrWhiteSpace(k)).Select(Normalize).Distinct(StringComparer.Ordinal).ToArray(),
                    IsReport = isReport
                });
            }
            return screens;
        }

        /// <summary>
        /// Applies four fixed regex removals and then the pattern from TitleTrailingPattern, in
        /// that order, so each later pattern sees the output of the earlier ones.
        /// </summary>
        private static string CleanScreenTitle(string title)
        {
            if (string.IsNullOrWhiteSpace(title)) return title ?? string.Empty;
            string sText = title;

            // Removes a parenthesized qualifier made of one of two leading words followed by an
            // Arabic word.
            sText = System.Text.RegularExpressions.Regex.Replace(sText, @"\s*\((?:شاشة|إدارة)\s*[\u0600-\u06FF]+\)", "");
            sText = System.Text.RegularExpressions.Regex.Replace(sText, @"\s+إدارة\s+[\u0600-\u06FF]+", "");
            sText = System.Text.RegularExpressions.Regex.Replace(sText, @"\s+تسجيل\s*(?:ال|)(?:فاتورة|عملية|طلب|أمر|سند|تذكرة|حسابات|بيان)[\u0600-\u06FF]+", "");
            sText = System.Text.RegularExpressions.Regex.Replace(sText, @"\s+تسجيل\s+[\u0600-\u06FF]+\s+(?:فاتورة|عملية|طلب|أمر|سند|تذكرة|حسابات|مقترح|أمر|صرف|تشغيل|بيان|إدخال|قيد)[\u0600-\u06FF]+", "");
            sText = System.Text.RegularExpressions.Regex.Replace(sText, Localization2.UiStrings.TitleTrailingPattern(), "").Trim();

            // Strips leftover separators (space, slash, hyphen, Arabic comma, colon) from both
            // ends.
            sText = sText.Trim(new char[] { ' ', '/', '-', '،', ':' });

            if (!string.IsNullOrWhiteSpace(sText))
                return sText;
            // If the cleaning emptied the title, the original title is kept so the screen still
            // has a name.
            return title;
        }

        private static string BuildBenefit(string screenName, string group)
        {
            // A null group is looked up as the empty key; on a miss, a fixed default phrase is
            // used.
            if (!GroupBenefit.TryGetValue(group ?? string.Empty, out string value))
                value = "تنظيم عمل مسؤول العهدة وتقديم بيانات واضحة للإدارة وعملاء المنصة";

            return "تساعد شاشة «" + screenName + "» على " + value + ".";
        }

        private static string[] BuildDefaultSteps(string screenName, bool isReport)
        {
            // A new array is returned on each call, so callers can change it without affecting
            // other screens.
            if (isReport)
                return new string[] { "حدّد الفترة والتصفية المناسبة إن وُجدت.", "عرض التقرير من داخل الشاشة.", "التصدير إلى Excel/PDF من أزرار التقرير.", "الطباعة عند الحاجة من نفس الشاشة." };
            return new string[] { "افتح الشاشة من الموقع داخل القائمة المشار إليه.", "راجع التصفية أو اختر السجل إن كان في القائمة.", "أضف أو عدّل البيانات ثم احفظ من نفس الشاشة.", "استخدم الطباعة أو التصدير عند الحاجة." };
        }

        /// <summary>
        /// Uses the same lock, invalidation and lazy build as Screens, so both lists always reflect
        /// the same epoch and business type.
        /// </summary>
        public static IReadOnlyList<DaqiqKnowledgeTopic> Topics
        {
            get
            {
                lock (SyncRoot)
                {
                    InvalidateStaleCache();
                    if (_topics == null)
                        _topics = BuildTopics();
                    return _topics;
                }
            }
        }

        private static List<DaqiqKnowledgeTopic> BuildTopics()
        {
            List<DaqiqKnowledgeTopic> topics = BuildAllTopics();
            // Matches the title exactly with ordinal string equality, so any variant spelling
            // stays in the list.
            topics.RemoveAll(t => t.Title == "حدود المعرفة");
            // The quantities topic is shown only while the measure module is enabled, matching the
            // estimation screen gate in BuildScreens.
            if (!AppClasses.Items.Measure.MeasureModuleGate.IsEnabled())
                topics.RemoveAll(t => string.Equals(t.Title, "حساب الكميات والمقنن", StringComparison.Ordinal));
            return topics;
        }
    }
}
