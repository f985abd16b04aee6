namespace RalveDor.AppForms.Items
{
    public partial class FrmRegsAddQuick
    {
        /// <summary>The header and detail tables that RegDetailsLoader (FrmRegsAddQuick.9.cs) reads together.</summary>
        private sealed class TablePair<TWithId, TDetails>
        {
            public TablePair(TWithId dtWithId, TDetails dtDetails)
            {
                Dt_WithID = dtWithId;
                Dt_Details = dtDetails;
            }

            public TWithId Dt_WithID { get; }
            public TDetails Dt_Details { get; }
        }

        /// <summary>An account as AccountSearchHolder (FrmRegsAddQuick.9.cs) matches it: id, code, name, and code with name.</summary>
        private sealed class CodedEntity<TId, TCode, TName, TCodeName>
        {
            public TId ID { get; set; }
            public TCode Code { get; set; }
            public TName Name { get; set; }
            public TCodeName CodeName { get; set; }
        }
    }
}
