// Stand-in for System.Windows.Forms.DataVisualization.Charting, which Mono ships unimplemented (adding a
// chart area or a point throws NotImplementedException): a plain chart control that draws line, point
// and column series with axes, custom labels, point labels and a legend, and hit-tests data points.
// Only the members that ModelBuilder calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum SeriesChartType { Point, Line, Column }

    public enum MarkerStyle { None, Square, Circle }

    public enum ChartElementType { Nothing, DataPoint }

    public enum LegendSeparatorStyle { None, Line, DoubleLine }

    public enum LabelOutsidePlotAreaStyle { Partial, Yes, No }

    public enum LabelCalloutStyle { None, Underlined, Box }

    /// <summary>
    /// These settings are stored but never read when drawing, so labels are not moved apart as the
    /// real chart's smart labels move them.
    /// </summary>
    public class SmartLabelStyle
    {
        public bool IsMarkerOverlappingAllowed { get; set; }
        public LabelOutsidePlotAreaStyle AllowOutsidePlotArea { get; set; }
        public bool IsOverlappedHidden { get; set; }
        public Color CalloutBackColor { get; set; }
        public LabelCalloutStyle CalloutStyle { get; set; }
        public double MaxMovingDistance { get; set; }
    }

    public class DataPoint
    {
        internal Series Owner;
        private MarkerStyle? markerStyle;
        private int? markerSize;

        public DataPoint(double x, double y) { XValue = x; YValues = new[] { y }; }

        public double XValue { get; set; }
        public double[] YValues { get; set; }
        public Color Color { get; set; }
        public Color MarkerColor { get; set; }
        public Color LabelForeColor { get; set; } = Color.Black;
        /// <summary>
        /// Label text is drawn exactly as given; the real chart replaces keywords such as #VALY
        /// with the point's values, and this stub does not.
        /// </summary>
        public string Label { get; set; } = "";
        public string AxisLabel { get; set; } = "";
        public Font Font { get; set; } = new Font(FontFamily.GenericSansSerif, 8f);
        /// <summary>
        /// A point added through Points.Add rather than AddXY has no owner series, so reading its
        /// marker style or size throws here. In the real chart a point needs no owner.
        /// </summary>
        public MarkerStyle MarkerStyle { get { return markerStyle ?? Owner.MarkerStyle; } set { markerStyle = value; } }
        public int MarkerSize { get { return markerSize ?? Owner.MarkerSize; } set { markerSize = value; } }
    }

    public class DataPointCollection : Collection<DataPoint>
    {
        private readonly Series series;

        internal DataPointCollection(Series series) { this.series = series; }

        public int AddXY(double xValue, double yValue)
        {
            Add(new DataPoint(xValue, yValue) { Owner = series });
            return Count - 1;
        }
    }

    public class Series
    {
        public Series(string name) { Name = name; Points = new DataPointCollection(this); }

        public string Name { get; set; }
        public SeriesChartType ChartType { get; set; } = SeriesChartType.Column;
        public Color Color { get; set; }
        public Color MarkerColor { get; set; }
        public MarkerStyle MarkerStyle { get; set; }
        public int MarkerSize { get; set; } = 5;
        public int BorderWidth { get; set; } = 1;
        public bool IsVisibleInLegend { get; set; } = true;
        public DataPointCollection Points { get; private set; }
        public SmartLabelStyle SmartLabelStyle { get; } = new SmartLabelStyle();
    }

    public class Grid { public bool Enabled { get; set; } = true; }

    public class AxisScaleView { public bool Zoomable { get; set; } }

    public class LabelStyle
    {
        public string Format { get; set; } = "";
        public bool Enabled { get; set; } = true;
    }

    public class CustomLabel
    {
        public double FromPosition { get; set; }
        public double ToPosition { get; set; }
        public string Text { get; set; }
    }

    public class CustomLabelsCollection : Collection<CustomLabel>
    {
        public CustomLabel Add(double fromPosition, double toPosition, string text)
        {
            CustomLabel label = new CustomLabel { FromPosition = fromPosition, ToPosition = toPosition, Text = text };
            Add(label);
            return label;
        }
    }

    public class Axis
    {
        // Set on each paint: the pixel span the axis range is drawn over.
        internal double ShownMinimum, ShownMaximum;
        internal float PixelStart, PixelEnd;

        public Grid MajorGrid { get; } = new Grid();
        public Grid MinorGrid { get; } = new Grid { Enabled = false };
        public AxisScaleView ScaleView { get; } = new AxisScaleView();
        public LabelStyle LabelStyle { get; } = new LabelStyle();
        public CustomLabelsCollection CustomLabels { get; } = new CustomLabelsCollection();
        public string Title { get; set; } = "";
        public double Minimum { get; set; } = double.NaN;
        public double Maximum { get; set; } = double.NaN;
        public double IntervalOffset { get; set; }

        public double ValueToPixelPosition(double value)
        {
            double span = ShownMaximum - ShownMinimum;
            return span == 0 ? PixelStart : PixelStart + (value - ShownMinimum) / span * (PixelEnd - PixelStart);
        }
    }

    public class ChartArea
    {
        public ChartArea() : this("ChartArea") { }
        public ChartArea(string name) { Name = name; }

        public string Name { get; set; }
        public Axis AxisX { get; } = new Axis();
        public Axis AxisY { get; } = new Axis();
    }

    public class Legend
    {
        public Legend() : this("Legend") { }
        public Legend(string name) { Name = name; }

        public string Name { get; set; }
        public bool Enabled { get; set; } = true;
        public LegendSeparatorStyle HeaderSeparator { get; set; }
    }

    /// <summary>
    /// Title has no members and nothing in Titles is ever drawn, unlike the real chart, which draws
    /// its titles.
    /// </summary>
    public class Title { }

    public class HitTestResult
    {
        public ChartElementType ChartElementType { get; set; }
        public int PointIndex { get; set; } = -1;
        public Series Series { get; set; }
        public object Object { get; set; }
        public ChartArea ChartArea { get; set; }
    }

    /// <summary>A collection that repaints its chart when series are added or removed.</summary>
    public class SeriesCollection : Collection<Series>
    {
        private readonly Chart chart;

        internal SeriesCollection(Chart chart) { this.chart = chart; }

        protected override void InsertItem(int index, Series item) { base.InsertItem(index, item); chart.Changed(); }

        /// <summary>
        /// Only adding and clearing repaint here; removing a single series does not, whereas the
        /// real chart repaints after any change to its series.
        /// </summary>
        protected override void ClearItems() { base.ClearItems(); chart.Changed(); }
    }

    public class Chart : Control
    {
        private static readonly Color[] palette = { Color.SteelBlue, Color.OrangeRed, Color.SeaGreen, Color.Goldenrod, Color.MediumPurple, Color.Teal };
        private readonly List<KeyValuePair<RectangleF, HitTestResult>> hitAreas = new List<KeyValuePair<RectangleF, HitTestResult>>();

        public Chart()
        {
            Series = new SeriesCollection(this);
            BackColor = Color.White;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        public Collection<ChartArea> ChartAreas { get; } = new Collection<ChartArea>();
        public Collection<Legend> Legends { get; } = new Collection<Legend>();
        public SeriesCollection Series { get; private set; }
        public Collection<Title> Titles { get; } = new Collection<Title>();
        public Collection<object> Annotations { get; } = new Collection<object>();

        /// <summary>Points drawn before a change of series cannot be hit until the next paint.</summary>
        internal void Changed()
        {
            hitAreas.Clear();
            Invalidate();
        }

        public HitTestResult HitTest(int x, int y) { return HitTest(x, y, ChartElementType.DataPoint); }

        /// <summary>
        /// requestedElement is ignored and only data points are ever found, whereas the real chart
        /// returns the element of the requested type, such as a gridline or the plotting area.
        /// </summary>
        public HitTestResult HitTest(int x, int y, ChartElementType requestedElement)
        {
            // The last drawn element under the point wins, as it is the one on top.
            for (int i = hitAreas.Count - 1; i >= 0; i--)
            {
                if (hitAreas[i].Key.Contains(x, y))
                    return hitAreas[i].Value;
            }
            return new HitTestResult { ChartArea = ChartAreas.FirstOrDefault() };
        }

        /// <summary>
        /// This overload ignores both the transparency flag and the requested types and always
        /// returns a single result, while the real chart filters by them.
        /// </summary>
        public HitTestResult[] HitTest(int x, int y, bool ignoreTransparent, params ChartElementType[] requestedElements)
        {
            return new[] { HitTest(x, y) };
        }

        // Handlers change points and labels in place; the real chart repaints after every change.
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); Invalidate(); }

        private static void Range(Axis axis, IEnumerable<double> values, out double min, out double max)
        {
            List<double> finite = values.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToList();
            min = !double.IsNaN(axis.Minimum) ? axis.Minimum : finite.Count > 0 ? finite.Min() : 0;
            max = !double.IsNaN(axis.Maximum) ? axis.Maximum : finite.Count > 0 ? finite.Max() : 1;
            if (max <= min)
                max = min + 1;
        }

        private static double NiceStep(double span)
        {
            double raw = span / 6, magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double fraction = raw / magnitude;
            return (fraction < 1.5 ? 1 : fraction < 3 ? 2 : fraction < 7 ? 5 : 10) * magnitude;
        }

        private static string Format(double value, string format)
        {
            try { return value.ToString(string.IsNullOrEmpty(format) ? "G4" : format); }
            catch (FormatException) { return value.ToString("G4"); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            hitAreas.Clear();
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            if (ChartAreas.Count == 0)
                return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Only the first chart area is drawn and only the first legend is consulted; the real
            // chart draws every area.
            ChartArea area = ChartAreas[0];
            Font font = Font;
            List<Series> legendSeries = Series.Where(s => s.IsVisibleInLegend && !string.IsNullOrEmpty(s.Name)).ToList();
            bool legend = Legends.Count > 0 && Legends[0].Enabled && legendSeries.Count > 0;
            float legendWidth = legend ? Math.Min(Width / 3f, legendSeries.Max(s => g.MeasureString(s.Name, font).Width) + 30) : 0;
            RectangleF plot = new RectangleF(70, 15, Math.Max(10, Width - 90 - legendWidth), Math.Max(10, Height - 60));

            double xMin, xMax, yMin, yMax;
            Range(area.AxisX, Series.SelectMany(s => s.Points).Select(p => p.XValue), out xMin, out xMax);
            Range(area.AxisY, Series.SelectMany(s => s.Points).Select(p => p.YValues[0]), out yMin, out yMax);
            area.AxisX.ShownMinimum = xMin; area.AxisX.ShownMaximum = xMax; area.AxisX.PixelStart = plot.Left; area.AxisX.PixelEnd = plot.Right;
            area.AxisY.ShownMinimum = yMin; area.AxisY.ShownMaximum = yMax; area.AxisY.PixelStart = plot.Bottom; area.AxisY.PixelEnd = plot.Top;
            Func<double, float> px = v => (float)area.AxisX.ValueToPixelPosition(v);
            Func<double, float> py = v => (float)area.AxisY.ValueToPixelPosition(v);

            // Axes, ticks and titles.
            using (Pen axisPen = new Pen(Color.DimGray))
            using (Pen gridPen = new Pen(Color.Gainsboro))
            {
                double yStep = NiceStep(yMax - yMin);
                for (double v = Math.Ceiling(yMin / yStep) * yStep; v <= yMax + yStep / 1000; v += yStep)
                {
                    // Only the Y axis draws major grid lines. The X axis grid setting is never
                    // read, though the real chart draws vertical grid lines by default.
                    if (area.AxisY.MajorGrid.Enabled) g.DrawLine(gridPen, plot.Left, py(v), plot.Right, py(v));
                    if (area.AxisY.LabelStyle.Enabled)
                    {
                        string text = Format(v, area.AxisY.LabelStyle.Format);
                        SizeF size = g.MeasureString(text, font);
                        g.DrawString(text, font, Brushes.Black, plot.Left - size.Width - 3, py(v) - size.Height / 2);
                    }
                }
                if (area.AxisX.LabelStyle.Enabled)
                {
                    if (area.AxisX.CustomLabels.Count > 0)
                    {
                        foreach (CustomLabel label in area.AxisX.CustomLabels)
                        {
                            SizeF size = g.MeasureString(label.Text, font);
                            g.DrawString(label.Text, font, Brushes.Black, px((label.FromPosition + label.ToPosition) / 2) - size.Width / 2, plot.Bottom + 3);
                        }
                    }
                    else
                    {
                        double xStep = area.AxisX.IntervalOffset > 0 ? Math.Max(1, Math.Round(NiceStep(xMax - xMin))) : NiceStep(xMax - xMin);
                        double first = area.AxisX.IntervalOffset > 0 ? xMin + area.AxisX.IntervalOffset : Math.Ceiling(xMin / xStep) * xStep;
                        for (double v = first; v <= xMax + xStep / 1000; v += xStep)
                        {
                            string text = Format(v, area.AxisX.LabelStyle.Format);
                            SizeF size = g.MeasureString(text, font);
                            g.DrawString(text, font, Brushes.Black, px(v) - size.Width / 2, plot.Bottom + 3);
                        }
                    }
                }
                g.DrawLine(axisPen, plot.Left, plot.Top, plot.Left, plot.Bottom);
                g.DrawLine(axisPen, plot.Left, plot.Bottom, plot.Right, plot.Bottom);
                SizeF xTitle = g.MeasureString(area.AxisX.Title, font);
                g.DrawString(area.AxisX.Title, font, Brushes.Black, plot.Left + plot.Width / 2 - xTitle.Width / 2, plot.Bottom + 22);
                GraphicsState state = g.Save();
                SizeF yTitle = g.MeasureString(area.AxisY.Title, font);
                g.TranslateTransform(4, plot.Top + plot.Height / 2 + yTitle.Width / 2);
                g.RotateTransform(-90);
                g.DrawString(area.AxisY.Title, font, Brushes.Black, 0, 0);
                g.Restore(state);
            }

            // Series, clipped to the plot area.
            GraphicsState clip = g.Save();
            g.SetClip(RectangleF.Inflate(plot, 1, 1));
            for (int s = 0; s < Series.Count; s++)
            {
                Series series = Series[s];
                Color color = series.Color.IsEmpty ? palette[s % palette.Length] : series.Color;
                if (series.ChartType == SeriesChartType.Line && series.Points.Count > 1)
                {
                    using (Pen pen = new Pen(color, series.BorderWidth))
                        g.DrawLines(pen, series.Points.Select(p => new PointF(px(p.XValue), py(p.YValues[0]))).ToArray());
                }
                float columnWidth = series.Points.Count == 0 ? 0 : plot.Width / (float)Math.Max(series.Points.Count + 1, (xMax - xMin) + 1) * 0.8f;
                for (int i = 0; i < series.Points.Count; i++)
                {
                    DataPoint point = series.Points[i];
                    float x = px(point.XValue), y = py(point.YValues[0]);
                    RectangleF hit;
                    if (series.ChartType == SeriesChartType.Column)
                    {
                        float baseline = py(Math.Max(yMin, Math.Min(0, yMax)));
                        hit = new RectangleF(x - columnWidth / 2, Math.Min(y, baseline), columnWidth, Math.Abs(baseline - y));
                        using (Brush brush = new SolidBrush(point.Color.IsEmpty ? color : point.Color))
                            g.FillRectangle(brush, hit);
                    }
                    else
                    {
                        MarkerStyle marker = point.MarkerStyle == MarkerStyle.None && series.ChartType == SeriesChartType.Point ? MarkerStyle.Circle : point.MarkerStyle;
                        float size = Math.Max(point.MarkerSize, 1);
                        hit = new RectangleF(x - Math.Max(size, 6) / 2, y - Math.Max(size, 6) / 2, Math.Max(size, 6), Math.Max(size, 6));
                        if (marker != MarkerStyle.None)
                        {
                            Color fill = !point.MarkerColor.IsEmpty ? point.MarkerColor : !series.MarkerColor.IsEmpty ? series.MarkerColor : point.Color.IsEmpty ? color : point.Color;
                            using (Brush brush = new SolidBrush(fill))
                            {
                                if (marker == MarkerStyle.Circle) g.FillEllipse(brush, x - size / 2, y - size / 2, size, size);
                                else g.FillRectangle(brush, x - size / 2, y - size / 2, size, size);
                            }
                        }
                    }
                    hitAreas.Add(new KeyValuePair<RectangleF, HitTestResult>(hit,
                        new HitTestResult { ChartElementType = ChartElementType.DataPoint, PointIndex = i, Series = series, Object = point, ChartArea = area }));
                    if (!string.IsNullOrEmpty(point.Label))
                    {
                        SizeF size = g.MeasureString(point.Label, point.Font);
                        using (Brush brush = new SolidBrush(point.LabelForeColor))
                            g.DrawString(point.Label, point.Font, brush, x - size.Width / 2, Math.Max(plot.Top, y - size.Height - point.MarkerSize / 2f));
                    }
                }
            }
            g.Restore(clip);

            if (legend)
            {
                float top = plot.Top;
                foreach (Series series in legendSeries)
                {
                    Color color = series.Color.IsEmpty ? palette[Series.IndexOf(series) % palette.Length] : series.Color;
                    using (Brush brush = new SolidBrush(color))
                        g.FillRectangle(brush, plot.Right + 10, top + 3, 12, 8);
                    g.DrawString(series.Name, font, Brushes.Black, new RectangleF(plot.Right + 26, top, legendWidth - 26, 40));
                    top += g.MeasureString(series.Name, font, (int)Math.Max(1, legendWidth - 26)).Height + 4;
                }
            }
        }
    }
}
