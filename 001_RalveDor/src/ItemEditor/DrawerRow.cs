/*
 * Holds one account's expected amount beside its counted value, kept as unparsed text.
 */
namespace ItemEditor
{
    internal sealed class DrawerRow
    {
        public int AccountID { get; set; }

        public string AccountName { get; set; }

        public decimal Expected { get; set; }

        public string CountedText { get; set; }
    }
}
