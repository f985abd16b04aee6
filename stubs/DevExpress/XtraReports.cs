// Stands in for DevExpress reports (no package registry serves them): it keeps what the code sets and draws nothing.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using System.Drawing;
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;

namespace DevExpress.XtraReports.UI
{
    public enum RightToLeft { No, Yes }
    public enum RightToLeftLayout { No, Yes }
    public enum ReportUnit { HundredthsOfAnInch, TenthsOfAMillimeter, Pixels }
    [Flags]
    public enum HorizontalAnchorStyles { None = 0, Left = 1, Right = 2, Both = 3 }
    public enum SummaryRunning { None, Group, Page, Report }
    public enum SummaryFunc { Avg, Count, Sum, RecordNumber, Percentage, Max, Min, StdDev, Custom }
    public enum GroupUnion { None, WithFirstDetail }
    public enum PageBreak { None, BeforeBand, BeforeBandExceptFirstEntry, AfterBand, AfterBandExceptLastEntry }
    public enum TextFitMode { None, ShrinkOnly }
    [Flags]
    public enum PrintOnPages { NotWithReportHeader = 1 }
    public enum ColumnLayout { AcrossThenDown }
    public enum MultiColumnMode { None, UseColumnCount }
    public enum XRColumnSortOrder { None, Ascending, Descending }

    public delegate void BeforePrintEventHandler(object sender, CancelEventArgs e);

    public class PrintOnPageEventArgs : EventArgs
    {
        // Nothing is printed, so no page raises the event.
        private PrintOnPageEventArgs() { }
        public int PageIndex { get; }
        public int PageCount { get; }
    }

    public delegate void PrintOnPageEventHandler(object sender, PrintOnPageEventArgs e);

    public class StylePriority
    {
        public bool UseBackColor { get; set; } = true;
        public bool UseBorderColor { get; set; } = true;
        public bool UseBorderDashStyle { get; set; } = true;
        public bool UseBorderWidth { get; set; } = true;
        public bool UseBorders { get; set; } = true;
        public bool UseFont { get; set; } = true;
        public bool UseForeColor { get; set; } = true;
        public bool UsePadding { get; set; } = true;
        public bool UseTextAlignment { get; set; } = true;
    }

    public class ExpressionBinding
    {
        public ExpressionBinding() { }
        public ExpressionBinding(string propertyName, string expression) : this("BeforePrint", propertyName, expression) { }
        public ExpressionBinding(string eventName, string propertyName, string expression) { EventName = eventName; PropertyName = propertyName; Expression = expression; }
        public string EventName { get; set; }
        public string PropertyName { get; set; }
        public string Expression { get; set; }
    }

    public class ExpressionBindingCollection : List<ExpressionBinding> { }

    public class XRBinding
    {
        public XRBinding(string propertyName, object dataSource, string dataMember, string formatString) { PropertyName = propertyName; DataSource = dataSource; DataMember = dataMember; FormatString = formatString; }
        public string PropertyName { get; }
        public object DataSource { get; }
        public string DataMember { get; }
        public string FormatString { get; }
    }

    public class XRBindingCollection : List<XRBinding>
    {
        public XRBinding Add(string propertyName, object dataSource, string dataMember) => Add(propertyName, dataSource, dataMember, null);
        public XRBinding Add(string propertyName, object dataSource, string dataMember, string formatString)
        {
            XRBinding binding = new XRBinding(propertyName, dataSource, dataMember, formatString);
            Add(binding);
            return binding;
        }
    }

    public class XRSummary
    {
        public SummaryFunc Func { get; set; }
        public SummaryRunning Running { get; set; }
        public string FormatString { get; set; }
    }

    public class FormattingRule
    {
        public string Name { get; set; }
        public string Condition { get; set; }
        public XRControlStyle Formatting { get; } = new XRControlStyle();
    }

    public class FormattingRuleCollection : List<FormattingRule> { }

    public class XRControlStyle
    {
        public string Name { get; set; }
        public Color BackColor { get; set; }
        public Color ForeColor { get; set; }
        public DXFont Font { get; set; }
        public PaddingInfo Padding { get; set; }
    }

    public class XRControlStyleSheet : List<XRControlStyle> { }

    // A list that tells its owner of each item put in or taken out, so typed views (cells, rows, bands) stay in step with Controls.
    public class OwnedCollection<T> : Collection<T> where T : XRControl
    {
        internal Action<T> Added;
        internal Action<T> Removed;
        public void AddRange(IEnumerable<T> items) { foreach (T item in items) Add(item); }
        public T this[string name] => this.FirstOrDefault(c => c.Name == name);
        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); Added?.Invoke(item); }
        protected override void SetItem(int index, T item) { Removed?.Invoke(this[index]); base.SetItem(index, item); Added?.Invoke(item); }
        protected override void RemoveItem(int index) { T item = this[index]; base.RemoveItem(index); Removed?.Invoke(item); }
        protected override void ClearItems() { List<T> items = this.ToList(); base.ClearItems(); foreach (T item in items) Removed?.Invoke(item); }
    }

    public class XRControlCollection : OwnedCollection<XRControl>
    {
        public XRControlCollection(XRControl owner)
        {
            Added = c => { if (c != null) c.Parent = owner; };
            Removed = c => { if (c != null && c.Parent == owner) c.Parent = null; };
        }
    }

    // A typed view over the owner's Controls.
    public class OwnedView<T> : OwnedCollection<T> where T : XRControl
    {
        public OwnedView(XRControl owner)
        {
            Added = c => { if (!owner.Controls.Contains(c)) owner.Controls.Add(c); };
            Removed = c => owner.Controls.Remove(c);
        }
    }

    public class XRControl : Component, ISupportInitialize
    {
        private XRControlCollection controls;

        public string Name { get; set; }
        public virtual string Text { get; set; }
        public object Tag { get; set; }
        public virtual DXFont Font { get; set; }
        public Color ForeColor { get; set; }
        public Color BackColor { get; set; }
        public Color BorderColor { get; set; }
        public float BorderWidth { get; set; }
        public BorderSide Borders { get; set; }
        public BorderDashStyle BorderDashStyle { get; set; }
        public PaddingInfo Padding { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public RightToLeft RightToLeft { get; set; }
        public StylePriority StylePriority { get; } = new StylePriority();
        public string StyleName { get; set; }
        public string TextFormatString { get; set; }
        public bool Multiline { get; set; }
        public bool WordWrap { get; set; } = true;
        public bool CanGrow { get; set; } = true;
        public bool CanShrink { get; set; }
        public bool AutoWidth { get; set; }
        public bool Visible { get; set; } = true;
        public bool KeepTogether { get; set; }
        public float Dpi { get; set; } = 100f;
        public HorizontalAnchorStyles AnchorHorizontal { get; set; }
        public PointFloat LocationFloat { get; set; }
        public PointF LocationF { get => new PointF(LocationFloat.X, LocationFloat.Y); set => LocationFloat = new PointFloat(value.X, value.Y); }
        public virtual SizeF SizeF { get; set; }
        public virtual float WidthF { get => SizeF.Width; set => SizeF = new SizeF(value, SizeF.Height); }
        public virtual float HeightF { get => SizeF.Height; set => SizeF = new SizeF(SizeF.Width, value); }
        public float LeftF { get => LocationFloat.X; set => LocationFloat = new PointFloat(value, LocationFloat.Y); }
        public float TopF { get => LocationFloat.Y; set => LocationFloat = new PointFloat(LocationFloat.X, value); }
        public float RightF => LocationFloat.X + WidthF;
        public float BottomF => LocationFloat.Y + HeightF;
        public RectangleF BoundsF { get => new RectangleF(LocationFloat.X, LocationFloat.Y, WidthF, HeightF); set { LocationFloat = new PointFloat(value.X, value.Y); SizeF = value.Size; } }
        public XRControl Parent { get; internal set; }
        public XRControlCollection Controls => controls ?? (controls = new XRControlCollection(this));
        public ExpressionBindingCollection ExpressionBindings { get; } = new ExpressionBindingCollection();
        public XRBindingCollection DataBindings { get; } = new XRBindingCollection();
        public FormattingRuleCollection FormattingRules { get; } = new FormattingRuleCollection();
        public XRSummary Summary { get; set; } = new XRSummary();

        public XtraReportBase Report
        {
            get { XRControl c = Parent; while (c != null && !(c is XtraReportBase)) c = c.Parent; return (XtraReportBase)c; }
        }

        public Band Band
        {
            get { XRControl c = Parent; while (c != null && !(c is Band)) c = c.Parent; return (Band)c; }
        }

        public XRControl FindControl(string name, bool ignoreCase)
        {
            foreach (XRControl c in Controls)
            {
                if (string.Equals(c.Name, name, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) return c;
                XRControl found = c.FindControl(name, ignoreCase);
                if (found != null) return found;
            }
            return null;
        }

        public event BeforePrintEventHandler BeforePrint;
        public event PrintOnPageEventHandler PrintOnPage;

        public void BeginInit() { }
        public void EndInit() { }
    }

    public class XRLabel : XRControl { }

    public class XRTableCell : XRLabel
    {
        public TextFitMode TextFitMode { get; set; }
        public DXStringTrimming TextTrimming { get; set; }
        public double Weight { get; set; } = 1d;
        public XRTableRow Row => Parent as XRTableRow;
    }

    public class XRTableCellCollection : OwnedView<XRTableCell>
    {
        public XRTableCellCollection(XRTableRow owner) : base(owner) { }
    }

    public class XRTableRow : XRControl
    {
        public XRTableRow() { Cells = new XRTableCellCollection(this); }
        public double Weight { get; set; } = 1d;
        public XRTableCellCollection Cells { get; }
        public XRTable Table => Parent as XRTable;
    }

    public class XRTableRowCollection : OwnedView<XRTableRow>
    {
        public XRTableRowCollection(XRTable owner) : base(owner) { }
    }

    public class XRTable : XRControl
    {
        public XRTable() { Rows = new XRTableRowCollection(this); }
        public XRTableRowCollection Rows { get; }
        public void AdjustSize() { }
    }

    public class XRPictureBox : XRControl
    {
        public Image Image { get; set; }
        public ImageSizeMode Sizing { get; set; }
        public ImageAlignment ImageAlignment { get; set; }
    }

    public class XRLine : XRControl
    {
        public float LineWidth { get; set; } = 1f;
        public DXDashStyle LineStyle { get; set; }
    }

    public class XRPanel : XRControl { }

    public class XRShape : XRControl
    {
        public DevExpress.XtraPrinting.Shape.ShapeBase Shape { get; set; }
        public Color FillColor { get; set; }
        public float LineWidth { get; set; } = 1f;
        public bool Stretch { get; set; }
    }

    public class XRPageInfo : XRControl
    {
        public PageInfo PageInfo { get; set; }
        public string Format { get; set; }
    }

    public class XRPageBreak : XRControl { }

    public class XRBarCode : XRControl
    {
        public BarCodeGeneratorBase Symbology { get; set; }
        public float Module { get; set; }
        public bool ShowText { get; set; } = true;
        public bool AutoModule { get; set; }
        public TextAlignment Alignment { get; set; }
    }

    public class XRSubreport : XRControl
    {
        public XtraReport ReportSource { get; set; }
        public bool GenerateOwnPages { get; set; }
    }

    public class XRRichText : XRControl
    {
        public string Rtf { get; set; }
    }

    public class PrintableComponentContainer : XRControl
    {
        public object PrintableComponent { get; set; }
    }

    public class XRWatermark : DevExpress.XtraPrinting.Drawing.Watermark
    {
        public string Id { get; set; }
    }

    public class XRWatermarkCollection : List<DevExpress.XtraPrinting.Drawing.Watermark> { }

    public class HierarchyPrintOptions
    {
        public float Indent { get; set; }
    }

    public class Band : XRControl
    {
        public PageBreak PageBreak { get; set; }
        public Band() { SubBands = new SubBandCollection(this); }
        public SubBandCollection SubBands { get; }
    }

    public class SubBand : Band { }

    public class SubBandCollection : OwnedView<SubBand>
    {
        public SubBandCollection(Band owner) : base(owner) { }
    }

    public class MultiColumn
    {
        public MultiColumnMode Mode { get; set; }
        public int ColumnCount { get; set; }
        public float ColumnSpacing { get; set; }
        public float ColumnWidth { get; set; }
        public ColumnLayout Layout { get; set; }
    }

    public class DetailBand : Band
    {
        public MultiColumn MultiColumn { get; } = new MultiColumn();
        public string OddStyleName { get; set; }
        public string EvenStyleName { get; set; }
        public HierarchyPrintOptions HierarchyPrintOptions { get; } = new HierarchyPrintOptions();
    }

    public class ReportHeaderBand : Band { }
    public class ReportFooterBand : Band { public bool PrintAtBottom { get; set; } }
    public class PageHeaderBand : Band { public PrintOnPages PrintOn { get; set; } }
    public class PageFooterBand : Band { public PrintOnPages PrintOn { get; set; } }
    public class TopMarginBand : Band { }
    public class BottomMarginBand : Band { }

    public class GroupField
    {
        public GroupField() { }
        public GroupField(string fieldName) { FieldName = fieldName; }
        public GroupField(string fieldName, XRColumnSortOrder sortOrder) { FieldName = fieldName; SortOrder = sortOrder; }
        public string FieldName { get; set; }
        public XRColumnSortOrder SortOrder { get; set; }
    }

    public class GroupHeaderBand : Band
    {
        public List<GroupField> GroupFields { get; } = new List<GroupField>();
        public GroupUnion GroupUnion { get; set; }
        public bool RepeatEveryPage { get; set; }
        public int Level { get; set; }
    }

    public class GroupFooterBand : Band
    {
        public int Level { get; set; }
        public bool PrintAtBottom { get; set; }
    }

    public class BandCollection : OwnedView<Band>
    {
        public BandCollection(XtraReportBase owner) : base(owner) { }
        public Band GetBandByType(Type bandType) => this.FirstOrDefault(b => bandType.IsInstanceOfType(b));
    }

    public class XtraReportBase : Band
    {
        public XtraReportBase() { Bands = new BandCollection(this); }
        public BandCollection Bands { get; }
        public object DataSource { get; set; }
        public string DataMember { get; set; }
        // Nothing is printed, so there is no current row.
        public object GetCurrentRow() => null;
        public object GetCurrentColumnValue(string columnName) => null;
    }

    public class DetailReportBand : XtraReportBase
    {
        public int Level { get; set; }
    }

    public class XtraReport : XtraReportBase
    {
        private PrintingSystemBase printingSystem;

        public string DisplayName { get; set; }
        public float SnapGridSize { get; set; }
        public DXMargins Margins { get; set; } = new DXMargins(100, 100, 100, 100);
        public DXPaperKind PaperKind { get; set; } = DXPaperKind.Letter;
        public int PageWidth { get; set; } = 850;
        public int PageHeight { get; set; } = 1100;
        public bool Landscape { get; set; }
        public ReportUnit ReportUnit { get; set; }
        public RightToLeftLayout RightToLeftLayout { get; set; }
        public string Version { get; set; }
        public string PrinterName { get; set; }
        public bool ShowPrintMarginsWarning { get; set; }
        public XRWatermark Watermark { get; } = new XRWatermark();
        public XRWatermarkCollection Watermarks { get; } = new XRWatermarkCollection();
        public bool DrawWatermark { get; set; }
        public bool RollPaper { get; set; }
        public XRControlStyleSheet StyleSheet { get; } = new XRControlStyleSheet();
        public FormattingRuleCollection FormattingRuleSheet { get; } = new FormattingRuleCollection();
        public PrintingSystemBase PrintingSystem => printingSystem ?? (printingSystem = new PrintingSystem());
        public PageList Pages => PrintingSystem.Pages;

        public void ModifyDocument(Action<IDocumentModifier> callback) => callback?.Invoke(new DocumentModifier(Pages));
        public void CreateDocument() { }
        public void ExportToPdf(string path) { }
        public void ExportToPdf(string path, PdfExportOptions options) { }
        public void ExportToXlsx(string path) { }
        public void ExportToDocx(string path) { }
    }

    public interface IDocumentModifier
    {
        void AddPages(IEnumerable<Page> pages);
    }

    internal class DocumentModifier : IDocumentModifier
    {
        private readonly PageList pages;
        public DocumentModifier(PageList pages) { this.pages = pages; }
        public void AddPages(IEnumerable<Page> pages) => this.pages.AddRange(pages);
    }

    public class ReportPrintTool : IDisposable
    {
        private readonly XtraReport report;
        public ReportPrintTool(XtraReport report) { this.report = report; }
        public ReportPrintTool(XtraReport report, bool applyUserSettings) { this.report = report; }
        public PrintingSystemBase PrintingSystem => report.PrintingSystem;
        public void ShowRibbonPreviewDialog() { }
        public void Print() { }
        public bool? PrintDialog() => false;
        public void Dispose() { }
    }

}


// Callers only name these namespaces in their usings.
namespace DevExpress.XtraReports.Parameters { internal static class NamespaceAnchor { } }
namespace DevExpress.XtraReports.Expressions { internal static class NamespaceAnchor { } }
