// Stands in for DevExpress.Export (DevExpress WinForms suite; no package registry here serves it).
namespace DevExpress.Export
{
    public enum PasteMode { Default, None, Append, Update }
    public enum ClipboardMode { Default, PlainText, Formatted }
    public enum ExportType { Default, DataAware, WYSIWYG }
}
