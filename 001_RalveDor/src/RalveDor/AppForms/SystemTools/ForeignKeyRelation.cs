namespace RalveDor.AppForms.SystemTools
{
    /// <summary>One parent/child column pair the health check verifies for orphan rows.</summary>
    internal sealed class ForeignKeyRelation
    {
        public string ChildTable { get; set; }
        public string ChildColumn { get; set; }
        public string ParentTable { get; set; }
        public string ParentColumn { get; set; }
        public string Caption { get; set; }
        public bool Critical { get; set; }
    }
}
