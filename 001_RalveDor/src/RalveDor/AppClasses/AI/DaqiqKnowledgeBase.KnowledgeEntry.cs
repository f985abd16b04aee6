/*
 * Holds one knowledge entry for DaqiqKnowledgeBase, made of a benefit text plus step and keyword
 * arrays.
 */
namespace RalveDor.AppClasses.AI
{
    public static partial class DaqiqKnowledgeBase
    {
        private sealed class KnowledgeEntry
        {
            public string Benefit;                                   // المزايا
            public string[] Steps;                                   // خطوات/مزايا أخرى
            public string[] Keywords;                                // كلمات بحث إضافية
            public KnowledgeEntry(string benefit, string[] steps, string[] keywords)
            {
                Benefit = benefit;
                // Null step or keyword arrays become empty arrays, so readers can loop over them
                // without null checks; Benefit is stored as given.
                Steps = steps ?? new string[0];
                Keywords = keywords ?? new string[0];
            }
        }
    }
}
