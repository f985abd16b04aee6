/*
 * A topic title with a count, extra text and a sample suggestion.
 */
namespace AiTopicModels
{
    internal sealed class TopicOverview
    {
        public string Title { get; set; }
        public int Count { get; set; }
        public string ExtraText { get; set; }
        public string SampleSuggestion { get; set; }
    }
}
