// Stands in for DevExpress rich text (no package registry serves it): the document is kept as plain text, RtfText is that text, and nothing is drawn or formatted.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using DevExpress.Drawing.Printing;
using DevExpress.Office;
using DevExpress.XtraRichEdit.API.Native;

namespace DevExpress.Office
{
    public enum DocumentUnit { Document, Inch, Millimeter, Point }
}

namespace DevExpress.XtraRichEdit
{
    public enum RichEditViewType { Simple, Draft, PrintLayout }
    public enum RichEditRulerVisibility { Auto, Visible, Hidden }

    public class RulerOptions
    {
        public RichEditRulerVisibility Visibility { get; set; }
    }

    public class RichEditControlOptions
    {
        public RulerOptions HorizontalRuler { get; } = new RulerOptions();
        public RulerOptions VerticalRuler { get; } = new RulerOptions();
    }

    public class RichEditDocumentServer : IDisposable
    {
        private readonly StringBuilder content = new StringBuilder();
        public RichEditDocumentServer() { Document = new Document(() => content.ToString(), v => { content.Clear(); content.Append(v); }); }
        public Document Document { get; }
        public string RtfText { get => Document.RtfText; set => Document.RtfText = value; }
        public string Text { get => Document.Text; set => Document.Text = value; }
        public void CreateNewDocument(bool raiseEvents) { content.Clear(); }
        public void Dispose() { }
    }

    public class RichEditControl : RichTextBox
    {
        public RichEditControl()
        {
            Document = new Document(() => Text, v => Text = v, () => SelectionStart, p => SelectionStart = p);
            TextChanged += (s, e) => ContentChanged?.Invoke(this, EventArgs.Empty);
        }
        public Document Document { get; }
        public string RtfText { get => Text; set => Text = value; }
        public RichEditViewType ActiveViewType { get; set; }
        public RichEditControlOptions Options { get; } = new RichEditControlOptions();
        public event EventHandler ContentChanged;
        public void CreateNewDocument(bool raiseEvents) { Text = string.Empty; }
        /// <summary>
        /// Shows nothing here, unlike DevExpress, which opens a print preview of the document.
        /// </summary>
        public void ShowPrintPreview() { }
    }
}

namespace DevExpress.XtraRichEdit.Commands
{
    public abstract class RichEditCommand
    {
        protected RichEditCommand(RichEditControl control) { }
        // Formatting is not kept by the stand-in, so a command changes nothing.
        public virtual void Execute() { }
    }

    public class ToggleFontBoldCommand : RichEditCommand { public ToggleFontBoldCommand(RichEditControl control) : base(control) { } }
    public class ToggleFontItalicCommand : RichEditCommand { public ToggleFontItalicCommand(RichEditControl control) : base(control) { } }
    public class ToggleFontUnderlineCommand : RichEditCommand { public ToggleFontUnderlineCommand(RichEditControl control) : base(control) { } }
    public class ToggleParagraphAlignmentRightCommand : RichEditCommand { public ToggleParagraphAlignmentRightCommand(RichEditControl control) : base(control) { } }
    public class ToggleParagraphAlignmentCenterCommand : RichEditCommand { public ToggleParagraphAlignmentCenterCommand(RichEditControl control) : base(control) { } }
    public class ToggleParagraphAlignmentLeftCommand : RichEditCommand { public ToggleParagraphAlignmentLeftCommand(RichEditControl control) : base(control) { } }
    public class ToggleParagraphAlignmentJustifyCommand : RichEditCommand { public ToggleParagraphAlignmentJustifyCommand(RichEditControl control) : base(control) { } }
    public class RtlToggleBulletedListCommand : RichEditCommand { public RtlToggleBulletedListCommand(RichEditControl control) : base(control) { } }
    public class RtlToggleSimpleNumberingListCommand : RichEditCommand { public RtlToggleSimpleNumberingListCommand(RichEditControl control) : base(control) { } }
}

// Callers only name these namespaces in their usings.
namespace DevExpress.XtraRichEdit.Fields { internal static class NamespaceAnchor { } }
namespace DevExpress.XtraRichEdit.Export { internal static class NamespaceAnchor { } }

namespace DevExpress.XtraRichEdit.API.Native
{
    public enum ParagraphAlignment { Left, Right, Center, Justify }
    [Flags]
    public enum SearchOptions { None = 0, CaseSensitive = 1 }
    public enum AutoFitBehaviorType { AutoFitToWindow }
    public enum BorderLineStyle { None, Single, Double }

    public class DocumentPosition
    {
        internal DocumentPosition(int offset, TableCell cell = null) { ToInt = offset; Cell = cell; }
        public int ToInt { get; }
        internal TableCell Cell { get; }
    }

    public class DocumentRange
    {
        internal DocumentRange(int start, int length, TableCell cell = null) { Start = new DocumentPosition(start, cell); End = new DocumentPosition(start + length, cell); Length = length; }
        public DocumentPosition Start { get; }
        public DocumentPosition End { get; }
        public int Length { get; }
    }

    public class CharacterProperties
    {
        public string FontName { get; set; }
        public string FontNameComplexScript { get; set; }
        public float? FontSize { get; set; }
        public bool? Bold { get; set; }
        public Color? ForeColor { get; set; }
        public Color? BackColor { get; set; }
    }

    public class ParagraphProperties
    {
        public bool? RightToLeft { get; set; }
        public ParagraphAlignment? Alignment { get; set; }
        public float? SpacingAfter { get; set; }
        public float? SpacingBefore { get; set; }
    }

    public class SectionPage
    {
        public DXPaperKind PaperKind { get; set; }
    }

    public class SectionMargins
    {
        public float Left { get; set; }
        public float Right { get; set; }
        public float Top { get; set; }
        public float Bottom { get; set; }
    }

    public class Section
    {
        public bool RightToLeft { get; set; }
        public SectionPage Page { get; } = new SectionPage();
        public SectionMargins Margins { get; } = new SectionMargins();
    }

    public class TableBorder
    {
        public BorderLineStyle LineStyle { get; set; }
    }

    public class TableBorders
    {
        public TableBorder Left { get; } = new TableBorder();
        public TableBorder Right { get; } = new TableBorder();
        public TableBorder Top { get; } = new TableBorder();
        public TableBorder Bottom { get; } = new TableBorder();
        public TableBorder InsideHorizontalBorder { get; } = new TableBorder();
        public TableBorder InsideVerticalBorder { get; } = new TableBorder();
    }

    // A table's cells hold their own text; it is not merged into the document text.
    public class TableCell
    {
        internal readonly StringBuilder Content = new StringBuilder();
        public DocumentRange Range => new DocumentRange(0, Content.Length, this);
    }

    public class TableRow
    {
        internal TableRow(int columns) { for (int i = 0; i < columns; i++) Cells.Add(new TableCell()); }
        public List<TableCell> Cells { get; } = new List<TableCell>();
    }

    public class Table
    {
        internal Table(int rows, int columns) { for (int i = 0; i < rows; i++) Rows.Add(new TableRow(columns)); }
        public bool RightToLeft { get; set; }
        public TableBorders Borders { get; } = new TableBorders();
        public List<TableRow> Rows { get; } = new List<TableRow>();
    }

    public class TableCollection : List<Table>
    {
        /// <summary>
        /// The position and auto-fit arguments are ignored and no table text enters the document,
        /// unlike DevExpress, which inserts the table at the given position.
        /// </summary>
        public Table Create(DocumentPosition pos, int rowCount, int columnCount, AutoFitBehaviorType autoFitBehavior)
        {
            Table table = new Table(rowCount, columnCount);
            Add(table);
            return table;
        }
    }

    public class Document
    {
        private readonly Func<string> getText;
        private readonly Action<string> setText;
        private readonly Func<int> getCaret;
        private readonly Action<int> setCaret;
        private int caret;

        internal Document(Func<string> getText, Action<string> setText, Func<int> getCaret = null, Action<int> setCaret = null)
        {
            this.getText = getText;
            this.setText = setText;
            this.getCaret = getCaret ?? (() => caret);
            this.setCaret = setCaret ?? (p => caret = p);
        }

        public string Text { get => getText(); set => setText(value ?? string.Empty); }
        public string RtfText { get => Text; set => Text = value; }
        public DocumentUnit Unit { get; set; }
        public List<Section> Sections { get; } = new List<Section> { new Section() };
        public TableCollection Tables { get; } = new TableCollection();
        public CharacterProperties DefaultCharacterProperties { get; } = new CharacterProperties();
        public ParagraphProperties DefaultParagraphProperties { get; } = new ParagraphProperties();
        public DocumentRange Range => new DocumentRange(0, Text.Length);
        public DocumentPosition CaretPosition
        {
            get => new DocumentPosition(Math.Min(getCaret(), Text.Length));
            set => setCaret(value.ToInt);
        }

        public void BeginUpdate() { }
        public void EndUpdate() { }
        /// <summary>
        /// The returned properties are not linked to the range, so values set on them are dropped
        /// at EndUpdateCharacters, unlike DevExpress, which applies them to that range;
        /// BeginUpdateParagraphs behaves the same way.
        /// </summary>
        public CharacterProperties BeginUpdateCharacters(DocumentRange range) => new CharacterProperties();
        public void EndUpdateCharacters(CharacterProperties properties) { }
        public ParagraphProperties BeginUpdateParagraphs(DocumentRange range) => new ParagraphProperties();
        public void EndUpdateParagraphs(ParagraphProperties properties) { }

        public DocumentRange AppendText(string text)
        {
            int start = Text.Length;
            Text = Text + text;
            return new DocumentRange(start, (text ?? string.Empty).Length);
        }

        public DocumentRange InsertText(DocumentPosition pos, string text)
        {
            text = text ?? string.Empty;
            if (pos.Cell != null)
            {
                pos.Cell.Content.Insert(Math.Min(pos.ToInt, pos.Cell.Content.Length), text);
                return new DocumentRange(pos.ToInt, text.Length, pos.Cell);
            }
            Text = Text.Insert(pos.ToInt, text);
            return new DocumentRange(pos.ToInt, text.Length);
        }

        public void Delete(DocumentRange range) => Replace(range, string.Empty);

        public void Replace(DocumentRange range, string text)
        {
            // A range taken from a cell's Range is applied to the main document text here, not to
            // the cell, unlike DevExpress, which edits that cell.
            Text = Text.Remove(range.Start.ToInt, range.Length).Insert(range.Start.ToInt, text ?? string.Empty);
        }

        public DocumentRange[] FindAll(string text, SearchOptions options)
        {
            List<DocumentRange> found = new List<DocumentRange>();
            if (string.IsNullOrEmpty(text)) return found.ToArray();
            StringComparison comparison = (options & SearchOptions.CaseSensitive) != 0 ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            string content = Text;
            for (int i = content.IndexOf(text, comparison); i >= 0; i = content.IndexOf(text, i + text.Length, comparison))
                found.Add(new DocumentRange(i, text.Length));
            return found.ToArray();
        }

        public int ReplaceAll(string text, string replacement, SearchOptions options)
        {
            DocumentRange[] found = FindAll(text, options);
            for (int i = found.Length - 1; i >= 0; i--) Replace(found[i], replacement);
            return found.Length;
        }
    }
}
