namespace AccountModels
{
    /// <summary>A section name (Amount, as the statement reads it) with its summed figure (Sum).</summary>
    public sealed class TotalPair<TAmount, TSum>
    {
        public TotalPair(TAmount amount, TSum sum)
        {
            Amount = amount;
            Sum = sum;
        }

        public TAmount Amount { get; }
        public TSum Sum { get; }
    }
}
