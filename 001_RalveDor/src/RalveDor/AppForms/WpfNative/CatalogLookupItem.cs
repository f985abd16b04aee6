/*
 * Lookup entry with an id, a name and a default flag; ToString returns Name, so list controls
 * display the name.
 */
namespace RalveDor.AppForms.WpfNative
{
    public sealed class CatalogLookupItem
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public bool IsDefault { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
