/*
 * One selectable option in a pending choice, identified by Id.
 */
namespace RalveDor.AppForms.AI
{
    public sealed class ChoiceOption
    {
        public int Id { get; set; }
        public string TitleLine { get; set; }
        public string ShortSuggestion { get; set; }
    }
}
