namespace RalveDor.Classes
{
    /// <summary>Hidden names named by their callers: each member is its own name; the text is not in the repo.</summary>
    public static class ShareMelroliaPaperChoices
    {
        public const string A4 = nameof(A4);
        public const string A5 = nameof(A5);
        public const string Mm80Classic = nameof(Mm80Classic);
        public const string OptionSanad80 = nameof(OptionSanad80);
        public const string OptionSanadA5 = nameof(OptionSanadA5);
        public const string PreviewOff = nameof(PreviewOff);
        public const string PreviewOn = nameof(PreviewOn);
        public const string Roll80 = nameof(Roll80);
        public const string SharedTemplateKey = nameof(SharedTemplateKey);
        public const string UserSharedKeyCopies = nameof(UserSharedKeyCopies);
        public const string UserSharedKeyPaper = nameof(UserSharedKeyPaper);
        public const string UserSharedTemplateKey = nameof(UserSharedTemplateKey);
    }
}
