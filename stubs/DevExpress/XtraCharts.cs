// Stands in for DevExpress charts (no package registry serves them): it keeps what the code sets and draws nothing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;

namespace DevExpress.XtraCharts
{
    /// <summary>
    /// Keeps every chart setting as a plain property and draws nothing; each Series gets a view
    /// object chosen from its ViewType.
    /// </summary>
    public enum ViewType { Bar, Line, Pie, Doughnut, Area }
    public enum LegendAlignmentHorizontal { Left, Center, Right }
    public enum LegendAlignmentVertical { Top, Center, Bottom }
    public enum LegendDirection { LeftToRight, RightToLeft }

    public class SeriesPoint
    {
        public SeriesPoint(object argument, params double[] values) { Argument = argument?.ToString(); Values = values; }
        public string Argument { get; set; }
        public double[] Values { get; set; }
        public Color Color { get; set; }
    }

    public class SeriesPointCollection : List<SeriesPoint> { }

    public class SeriesViewBase
    {
        public Color Color { get; set; }
    }

    public class SideBySideBarSeriesView : SeriesViewBase { }
    public class LineSeriesView : SeriesViewBase { public DefaultBoolean MarkerVisibility { get; set; } }
    public class PieSeriesView : SeriesViewBase { }
    public class DoughnutSeriesView : PieSeriesView
    {
        public int HoleRadiusPercent { get; set; }
        public int Rotation { get; set; }
    }

    public class Series
    {
        public Series(string name, ViewType viewType) { Name = name; View = CreateView(viewType); }
        public string Name { get; set; }
        public SeriesPointCollection Points { get; } = new SeriesPointCollection();
        public SeriesViewBase View { get; set; }
        public string LegendTextPattern { get; set; }
        public DefaultBoolean LabelsVisibility { get; set; }

        private static SeriesViewBase CreateView(ViewType viewType)
        {
            switch (viewType)
            {
                case ViewType.Line: return new LineSeriesView();
                case ViewType.Pie: return new PieSeriesView();
                case ViewType.Doughnut: return new DoughnutSeriesView();
                // Area, like Bar, gets a SideBySideBarSeriesView here, while DevExpress gives area
                // series an area view.
                default: return new SideBySideBarSeriesView();
            }
        }
    }

    public class SeriesCollection : List<Series> { }

    public class AxisLabel
    {
        public Color TextColor { get; set; }
        public string TextPattern { get; set; }
    }

    public class GridLines
    {
        public bool Visible { get; set; }
        public Color Color { get; set; }
    }

    public class Axis
    {
        public Color Color { get; set; }
        public DefaultBoolean Visibility { get; set; }
        public AxisLabel Label { get; } = new AxisLabel();
        public GridLines GridLines { get; } = new GridLines();
    }

    public class Diagram { }

    public class XYDiagramPane
    {
        public Color BackColor { get; set; }
        public bool BorderVisible { get; set; }
    }

    public class XYDiagram : Diagram
    {
        public XYDiagramPane DefaultPane { get; } = new XYDiagramPane();
        public Axis AxisX { get; } = new Axis();
        public Axis AxisY { get; } = new Axis();
    }

    public class BorderOptions
    {
        public DefaultBoolean Visibility { get; set; }
    }

    public class Legend
    {
        public string Name { get; set; }
        public DefaultBoolean Visibility { get; set; }
        public LegendAlignmentHorizontal AlignmentHorizontal { get; set; }
        public LegendAlignmentVertical AlignmentVertical { get; set; }
        public LegendDirection Direction { get; set; }
        public Font Font { get; set; }
        public Color BackColor { get; set; }
        public Color TextColor { get; set; }
        public BorderOptions Border { get; } = new BorderOptions();
    }

    public class ChartTitle { }

    public class ChartControl : Control
    {
        public object DataSource { get; set; }
        public DefaultBoolean CrosshairEnabled { get; set; }
        public List<ChartTitle> Titles { get; } = new List<ChartTitle>();
        public SeriesCollection Series { get; } = new SeriesCollection();
        public Series[] SeriesSerializable { get => Series.ToArray(); set { Series.Clear(); Series.AddRange(value); } }
        public Diagram Diagram { get; set; } = new XYDiagram();
        public Legend Legend { get; } = new Legend();
        public BorderOptions BorderOptions { get; } = new BorderOptions();
    }
}
