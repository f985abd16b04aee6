namespace RalveDor.Models
{
    /// <summary>One print template offered in a list: its stored code (Value) and the text shown for it.</summary>
    public sealed class MelroliaPrintTemplateOption
    {
        public MelroliaPrintTemplateOption(string value, string text)
        {
            Value = value;
            Text = text;
        }

        public string Value { get; private set; }
        public string Text { get; private set; }
    }
}
