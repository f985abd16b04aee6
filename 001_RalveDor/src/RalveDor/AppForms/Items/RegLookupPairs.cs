namespace RalveDor.AppForms.Items
{
    /// <summary>A journal entry's two tables: its header row (by id) and its detail lines.</summary>
    internal sealed class TablePair<TWithId, TDetails>
    {
        public TablePair(TWithId withId, TDetails details)
        {
            Dt_WithID = withId;
            Dt_Details = details;
        }

        public TWithId Dt_WithID { get; private set; }
        public TDetails Dt_Details { get; private set; }
    }

    /// <summary>An account as the quick entry searches it: id, code, name and "code - name".</summary>
    internal sealed class CodedEntity<TId, TCode, TName, TCodeName>
    {
        public CodedEntity(TId id, TCode code, TName name, TCodeName codeName)
        {
            Id = id;
            Code = code;
            Name = name;
            CodeName = codeName;
        }

        public TId Id { get; private set; }
        public TCode Code { get; private set; }
        public TName Name { get; private set; }
        public TCodeName CodeName { get; private set; }
    }
}
