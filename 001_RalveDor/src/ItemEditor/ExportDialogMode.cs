namespace ItemEditor
{
    /// <summary>What PrintChoiceForm asks for: an export (format and range), a document print (paper), or the template only.</summary>
    internal enum Mode
    {
        Export,
        Document,
        Template
    }
}
