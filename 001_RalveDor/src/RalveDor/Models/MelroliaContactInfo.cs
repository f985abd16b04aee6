/*
 * Holds a contact's title, name, qualification, description, phone and address as plain settable
 * strings, with no validation or behavior.
 */
namespace RalveDor.Models
{
    /// <summary>
    /// Contact information model.
    /// </summary>
    public sealed class MelroliaContactInfo
    {
        public string Title { get; set; }
        public string PersonName { get; set; }
        public string Qualification { get; set; }
        public string Description { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
    }
}
