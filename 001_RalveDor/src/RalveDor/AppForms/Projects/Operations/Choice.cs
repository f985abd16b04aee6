namespace RalveDor.AppForms.Projects.Operations
{
    /// <summary>An item of the operation dialogs' combo boxes (the progress billing's milestones): its id, the text shown, and the row it stands for.</summary>
    public sealed class Choice
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public object Tag { get; set; }

        public override string ToString() => Name;
    }
}
