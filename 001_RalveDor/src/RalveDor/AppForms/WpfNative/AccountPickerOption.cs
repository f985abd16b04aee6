/*
 * Holds one account choice for the picker: a numeric id, a code and a name.
 */
namespace RalveDor.AppForms.WpfNative
{
    public sealed class AccountPickerOption
    {
        public int Id { get; set; }

        public string Code { get; set; }

        public string Name { get; set; }
    }
}
