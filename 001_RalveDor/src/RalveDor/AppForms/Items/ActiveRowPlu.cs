namespace RalveDor.AppForms.Items
{
    /// <summary>A unit row with its trimmed name (Plu) and whether it is active, as FrmItemsAdd checks for duplicate names.</summary>
    public sealed class ActiveRowPlu<TRow, TPlu, TActive>
    {
        public ActiveRowPlu(TRow row, TPlu plu, TActive active)
        {
            Row = row;
            Plu = plu;
            Active = active;
        }

        public TRow Row { get; }
        public TPlu Plu { get; }
        public TActive Active { get; }
    }
}
