namespace AccountModels
{
    /// <summary>An id with its display name, as a lookup editor's data source row.</summary>
    public sealed class IdNamePair<TId, TName>
    {
        public IdNamePair(TId id, TName name)
        {
            Id = id;
            Name = name;
        }

        public TId Id { get; }
        public TName Name { get; }
    }
}
