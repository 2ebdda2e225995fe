// 替代品: System.Windows.Forms.DataVisualization.Charting 的 Chart 控件 (Mono 的实现在 Series.Add 时抛出 NotImplementedException).
// 只含 mqtt.cs 与 main_form 用到的成员; 把每条启用的曲线画成折线加圆点, 其余成员只保存数值.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum SeriesChartType { Line }
    public enum ChartValueType { DateTime }
    public enum MarkerStyle { Circle }

    public class ChartArea
    {
        public string Name { get; set; }
    }

    public class DataPointCollection : List<(double x, double y)>
    {
        internal Chart chart;

        public void AddXY(double x, double y)
        {
            Add((x, y));
            // Returns nothing here, whereas the real AddXY returns the index of the added point.
            chart?.Invalidate();
        }
    }

    public class Series
    {
        private bool enabled = true;
        public string Name, ToolTip, ChartArea;
        public SeriesChartType ChartType;
        public ChartValueType XValueType;
        public Color Color, MarkerBorderColor, MarkerColor;
        public int BorderWidth = 1, MarkerBorderWidth, MarkerSize = 5;
        public MarkerStyle MarkerStyle;
        public DataPointCollection Points { get; } = new DataPointCollection();

        public Series(string name)
        {
            Name = name;
        }

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; Points.chart?.Invalidate(); }
        }
    }

    public class SeriesCollection : List<Series>
    {
        internal Chart chart;

        public new void Add(Series series)
        {
            base.Add(series);
            series.Points.chart = chart;
            chart.Invalidate();
        }

        public new void Clear()
        {
            base.Clear();
            chart.Invalidate();
        }
    }

    public class Chart : Control
    {
        public SeriesCollection Series { get; } = new SeriesCollection();
        public List<ChartArea> ChartAreas { get; } = new List<ChartArea>();

        public Chart()
        {
            Series.chart = this;
            DoubleBuffered = true;
            BackColor = Color.White;
        }

        /// <summary>
        /// Draws only lines with round markers, scaled to the data range, with no axes or grid;
        /// ChartType, MarkerStyle, MarkerBorderColor, MarkerBorderWidth, XValueType, ToolTip and
        /// ChartArea are ignored, unlike in the real Chart.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            List<Series> shown = Series.Where(s => s.Enabled && (s.Points.Count > 0)).ToList();
            if (shown.Count == 0)
            {
                return;
            }
            var points = shown.SelectMany(s => s.Points).ToList();
            double x_min = points.Min(p => p.x), x_range = (points.Max(p => p.x) - x_min),
                   y_min = points.Min(p => p.y), y_range = (points.Max(p => p.y) - y_min);
            const int margin = 10;
            PointF scale((double x, double y) p) => new PointF(
                (float)(margin + ((x_range > 0) ? (p.x - x_min) / x_range : 0.5) * (Width - 2 * margin)),
                (float)(Height - margin - ((y_range > 0) ? (p.y - y_min) / y_range : 0.5) * (Height - 2 * margin)));

            foreach (Series series in shown)
            {
                PointF[] line = series.Points.Select(scale).ToArray();
                if (line.Length > 1)
                {
                    using (Pen pen = new Pen(series.Color, series.BorderWidth))
                        e.Graphics.DrawLines(pen, line);
                }
                using (Brush brush = new SolidBrush(series.MarkerColor))
                {
                    foreach (PointF p in line)
                        e.Graphics.FillEllipse(brush, p.X - series.MarkerSize / 2f, p.Y - series.MarkerSize / 2f, series.MarkerSize, series.MarkerSize);
                }
            }
        }
    }
}
