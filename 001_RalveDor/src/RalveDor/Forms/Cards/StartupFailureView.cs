/*
 * Settable data holder describing a startup failure: texts, flags and an auto-retry second count,
 * with no logic.
 */
namespace RalveDor.Forms.Cards
{
    public sealed class StartupFailureView
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
        public bool AllowSettings { get; set; }
        public int AutoRetrySeconds { get; set; }
        public bool Severe { get; set; }
    }
}
