using System.Collections.Generic;

namespace RalveDor.AppForms.AI
{
    /// <summary>Hidden keyword tables of the chat engine: each pattern is its own name, each phrase list is empty; nothing is decoded.</summary>
    internal static class AiChatKeywords
    {
        internal const string AccountPhrasesRegex = nameof(AccountPhrasesRegex);
        internal const string ItemPhrasesRegex = nameof(ItemPhrasesRegex);
        internal const string PictureChoiceRegex = nameof(PictureChoiceRegex);
        internal static readonly List<string> AccountPhraseList = new List<string>();
        internal static readonly List<string> ItemPhraseList = new List<string>();
    }
}
