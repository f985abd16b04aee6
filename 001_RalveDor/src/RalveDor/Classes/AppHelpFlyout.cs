/*
 * Plain data holders for a help flyout: a flyout has a title, an intro text and a list of topics,
 * each topic being a title and a body.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RalveDor.Classes
{
    public sealed class HelpTopicItem
    {
        public string Title { get; set; }
        public string Body { get; set; }

        public HelpTopicItem()
        {
        }

        public HelpTopicItem(string title, string body)
        {
            Title = title;
            Body = body;
        }
    }

    public sealed class HelpFlyoutContent
    {
        public string Title { get; set; }
        public string Intro { get; set; }
        /// <summary>
        /// Topics starts as an empty list, so callers can add items right away; it only becomes
        /// null if a caller assigns null to it.
        /// </summary>
        public System.Collections.Generic.List<HelpTopicItem> Topics { get; set; } = new System.Collections.Generic.List<HelpTopicItem>();
    }
}
