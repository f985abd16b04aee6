namespace ItemEditor
{
    /// <summary>What PrintChoiceForm asks for: an export (format and range) or a document print (paper).</summary>
    internal enum Mode
    {
        Export,
        Document
    }
}
