namespace RalveDor
{
    /// <summary>A child table, its date column and its label, as FiscalYear checks the rows that fall outside a changed year (Fiscal_Year.cs).</summary>
    internal sealed class TableColumnLabel<TTable, TCol, TLabel>
    {
        public TableColumnLabel(TTable table, TCol col, TLabel label)
        {
            Table = table;
            Col = col;
            Label = label;
        }

        public TTable Table { get; }
        public TCol Col { get; }
        public TLabel Label { get; }
    }
}
