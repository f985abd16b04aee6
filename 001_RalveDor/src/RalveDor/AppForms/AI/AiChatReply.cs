/*
 * Result of one chat turn: reply text, suggestion strings, navigation actions, an
 * unmatched-fallback flag and an optional insights packet.
 */
using System.Collections.Generic;
using RalveDor.AppClasses.AI;

namespace RalveDor.AppForms.AI
{
    public sealed class AiChatReply
    {
        public string Text { get; set; }
        public List<string> Suggestions { get; set; }
        public List<AiChatNavAction> Actions { get; set; }
        public bool IsFallbackUnmatched { get; set; }
        public MelroliaInsightsPacket InsightsPacket { get; set; }

        /// <summary>
        /// Both lists start empty so callers can add without null checks; Text and InsightsPacket
        /// stay null until set.
        /// </summary>
        public AiChatReply()
        {
            Suggestions = new List<string>();
            Actions = new List<AiChatNavAction>();
        }
    }
}
