namespace SalesStatements
{
    /// <summary>
    /// عنصر يحمل معرفا رقميا واسما، ويعرض اسمه.
    /// </summary>
    internal sealed class NamedItem
    {
        public NamedItem(int id, string name)
        {
            Id = id;
            // A null name is stored as empty.
            Name = name ?? string.Empty;
        }

        public int Id { get; }

        public string Name { get; }

        /// <summary>
        /// Lists display the item by its name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
