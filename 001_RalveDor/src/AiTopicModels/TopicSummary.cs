/*
 * Same four properties as TopicOverview: title, count, extra text and sample suggestion.
 */
namespace AiTopicModels
{
    internal sealed class TopicSummary
    {
        public string Title { get; set; }
        public int Count { get; set; }
        public string ExtraText { get; set; }
        public string SampleSuggestion { get; set; }
    }
}
