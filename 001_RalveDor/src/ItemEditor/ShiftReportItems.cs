namespace ItemEditor
{
    /// <summary>A choice in the shift report's user and cash-box lists (0 = all), written from its callers.</summary>
    public sealed class LookupItem
    {
        public LookupItem(int id, string name) { Id = id; Name = name; }
        public int Id { get; }
        public string Name { get; }
        public override string ToString() => Name;
    }

    /// <summary>One caption/value line of the shift summary; Tone below 0 is negative, above 0 positive.</summary>
    public sealed class ReportLine
    {
        public ReportLine(string caption, string value, bool ltr, int tone) { Caption = caption; Value = value; Ltr = ltr; Tone = tone; }
        public string Caption { get; }
        public string Value { get; }
        public bool Ltr { get; }
        public int Tone { get; }
    }
}
