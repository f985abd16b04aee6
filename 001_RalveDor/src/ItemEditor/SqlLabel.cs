namespace ItemEditor
{
    /// <summary>A probe query and the label its failure is reported under.</summary>
    internal readonly struct SqlLabel<TSql, TLabel>
    {
        public SqlLabel(TSql sql, TLabel label)
        {
            Sql = sql;
            Label = label;
        }

        public TSql Sql { get; }
        public TLabel Label { get; }
    }
}
