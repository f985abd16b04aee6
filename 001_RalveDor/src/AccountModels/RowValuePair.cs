namespace AccountModels
{
    /// <summary>A row with the value it weighs in a proportional spread.</summary>
    public sealed class RowValuePair<TRow, TValue>
    {
        public RowValuePair(TRow row, TValue value)
        {
            Row = row;
            Value = value;
        }

        public TRow Row { get; }
        public TValue Value { get; }
    }
}
