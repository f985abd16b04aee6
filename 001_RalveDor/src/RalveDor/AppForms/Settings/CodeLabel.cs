namespace RalveDor.AppForms.Settings
{
    /// <summary>A combo item: the stored code (Value) and the label shown (Text).</summary>
    public sealed class CodeLabel<TValue, TText>
    {
        public CodeLabel(TValue value, TText text)
        {
            Value = value;
            Text = text;
        }

        public TValue Value { get; }
        public TText Text { get; }

        public override string ToString() => Text?.ToString() ?? string.Empty;
    }
}
