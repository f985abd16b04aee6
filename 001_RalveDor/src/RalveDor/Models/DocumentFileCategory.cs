namespace RalveDor.Models
{
    /// <summary>File categories of an attachment, as DocumentAttachmentService stores them.</summary>
    public static class DocumentFileCategory
    {
        public const string Document = "DOCUMENT";
    }
}
