/*
 * Defines data-only holders for screen guidance and knowledge topics, plus a global alias giving
 * the screen type a second name. Neither class has any logic.
 */
global using MelroliaScreenKnowledge = RalveDor.AppClasses.AI.DaqiqScreenKnowledge;
using RalveDor.Permission;

namespace RalveDor.AppClasses.AI
{
    public sealed class DaqiqScreenKnowledge
    {
        /// <summary>
        /// Unlike the other members, the key is visible only inside the assembly.
        /// </summary>
        internal string InternalKey { get; set; }
        public string ArabicName { get; set; }
        public string GroupName { get; set; }
        public string MenuPath { get; set; }
        public string Benefit { get; set; }
        public string[] Steps { get; set; }
        public string[] Keywords { get; set; }
        public bool IsReport { get; set; }
    }

    public sealed class DaqiqKnowledgeTopic
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        public string[] Keywords { get; set; }
        public string[] Phrases { get; set; }
        public string[] Suggestions { get; set; }
    }
}
