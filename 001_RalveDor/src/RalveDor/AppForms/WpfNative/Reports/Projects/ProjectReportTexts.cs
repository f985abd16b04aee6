namespace RalveDor.AppForms.WpfNative.Reports.Projects
{
    // Captions, keys and severity names of the projects attention and backlog reports, whose text was not
    // shipped: each returns its own name.
    public static partial class ProjectAttention
    {
        public const string Heading = "Heading";
        public const string OnlyAll = "OnlyAll";
        public const string OnlyDanger = "OnlyDanger";
        public const string OnlyGroup = "OnlyGroup";
        public const string OnlyLabel = "OnlyLabel";
        public const string OnlyTitle = "OnlyTitle";
        public const string PrintKicker = "PrintKicker";
        public const string PrintTitle = "PrintTitle";
        public const string ProjectKeyPrefix = "ProjectKeyPrefix";
        public const string SeverityDanger = "SeverityDanger";
        public const string SeverityWarn = "SeverityWarn";
    }

    public static partial class ProjectBacklog
    {
        public const string HostTitle = "HostTitle";
    }
}
