/*
 * Draws a WPF chart of valve turn-on and turn-off samples, with current from 0 to 20 along the
 * horizontal axis (labeled A) and power percentage from -100 to 100 vertically. The element's two
 * visual children are DrawingVisuals: one holds the grid, axes and labels, the other the sample
 * bars. Assigning Data redraws only the bars, while a size change redraws both. Both render
 * methods build the same pair of Axis objects from the current ActualWidth and ActualHeight, which
 * maps values into a plot area inset 30 pixels from every edge.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using PrileVel;

namespace ValveTesterApp
{
    public class OnOffDiagram: FrameworkElement
    {
        /// <summary>
        /// Value ranges of the two axes: current on the horizontal axis, signed percentage on the
        /// vertical one.
        /// </summary>
        private const double Ifrom = 0, Ito = 20, Pfrom = -100, Pto = 100;

        /// <summary>
        /// Maps a value range linearly onto a pixel length and lists grid positions as integer
        /// multiples of a grid step. RefStep is the step where the black axis line is drawn.
        /// </summary>
        private class Axis
        {
            private const double LeastGridPoints = 8;

            private double From, To, Length;
            private double Scale;
            private double GridStep;
            private int StepFrom;
            private int StepTo;
            private int RefStep;

            public Axis(double from, double to, double length)
            {
                From = from;
                To = to;
                Length = length;
                Scale = Length / (To - From);
                // The argument 8 / Scale is the number of value units that span eight pixels. For
                // example, a 200-pixel vertical axis over -100..100 has Scale 1, so the argument
                // is 8.
                GridStep = MyMath.HumanQuantCeiling(LeastGridPoints / Scale);
                StepFrom = (int)Math.Ceiling(From / GridStep);
                StepTo = (int)Math.Floor(To / GridStep);
                // Ceiling and floor keep every grid step inside the range. A range wholly above
                // zero uses its first step as the reference and one wholly below zero uses its
                // last step. A range that spans zero uses step 0, the zero value itself.
                RefStep = From > 0 ? StepFrom
                    : To < 0 ? StepTo
                    : 0;
            }

            public bool InRange(double value) => From <= value && value <= To;
            /// <summary>
            /// Pixel offset from the range start. Callers subtract it from plotHeight for the
            /// vertical axis, because WPF y grows downward.
            /// </summary>
            public double Point(double value) => (value - From) * Scale;
            public IEnumerable<(int step, double value, double point)> GridGenerator()
            {
                for(int step = StepFrom; step <= StepTo; step++)
                {
                    // The reference step is skipped because the caller draws it separately as the
                    // black axis line.
                    if(step != RefStep)
                    {
                        double value = step * GridStep;
                        yield return (step, value, Point(value));
                    }
                }
            }
            public double RefPoint => Point(RefStep* GridStep);
        }

        private DataStruct _data;
        public DataStruct Data
        {
            get
            {
                return _data;
            }
            set
            {
                // Only the bars are redrawn here, because the grid depends on size alone.
                _data = value;
                RenderData();
            }
        }
        /// <summary>
        /// The arrays are parallel: Pon[i] belongs to Ion[i] and Poff[i] to Ioff[i]. Any array may
        /// be null or shorter, and its missing samples are skipped. Both index fields default to 0,
        /// so a default struct marks the first sample.
        /// </summary>
        public struct DataStruct
        {
            public float[] Ion;             // instant turn on current
            public ushort[] Pon;            // power consumption in turn on state
            public float[] Ioff;            // instant turn off current
            public ushort[] Poff;           // power consumption in turn off state
            public int TrueOnIndex;         // data index of the true Ion value
            public int TrueOffIndex;        // data index of the true Ioff value
        }

        public OnOffDiagram()
        {
            // The order of Add sets the drawing order, so the data visual, added last, paints its
            // bars over the grid.
            Visuals = new VisualCollection(this);
            ScaleVisual = new DrawingVisual();
            DataVisual = new DrawingVisual();
            Visuals.Add(ScaleVisual);
            Visuals.Add(DataVisual);
        }

        private DrawingVisual ScaleVisual;
        private DrawingVisual DataVisual;
        private VisualCollection Visuals;

        private void RenderScale()
        {
            var blackpen = new Pen(Brushes.Black, 1.0);
            var darkpen = new Pen(new SolidColorBrush(Color.FromRgb(191, 191, 191)), 1.0);
            var lightpen = new Pen(new SolidColorBrush(Color.FromRgb(223, 223, 223)), 1.0);
            using(DrawingContext dc = ScaleVisual.RenderOpen())
            {
                double plotWidth = ActualWidth - 60;
                double plotHeight = ActualHeight - 60;
                // The 30-pixel shift leaves a margin for labels. The extra half pixel centers
                // one-pixel lines drawn at rounded coordinates on device pixels, which keeps them
                // sharp.
                dc.PushTransform(new TranslateTransform(30.5, 30.5));
                var xAxis = new Axis(Ifrom, Ito, plotWidth);
                var yAxis = new Axis(Pfrom, Pto, plotHeight);

                // Vertical gridlines
                foreach((int step, double value, double point) in xAxis.GridGenerator())
                {
                    // Every fifth grid step gets the darker pen. Negative steps give a zero or
                    // negative remainder, so the test works on both sides of zero.
                    dc.DrawLine((step % 5 == 0) ? darkpen : lightpen, new Point(Math.Round(point), 0), new Point(Math.Round(point), plotHeight));
                }

                // Horizontal gridlines
                foreach ((int step, double value, double point) in yAxis.GridGenerator())
                {
                    // Subtracting from plotHeight flips the axis so that larger values are drawn
                    // higher.
                    dc.DrawLine((step % 5 == 0) ? darkpen : lightpen, new Point(0, plotHeight - Math.Round(point)), new Point(plotWidth, plotHeight - Math.Round(point)));
                }

                // Vertical axis with 0-mark
                dc.DrawLine(blackpen, new Point(Math.Round(xAxis.RefPoint), 0), new Point(Math.Round(xAxis.RefPoint), plotHeight));

                // Horizontal axis with 0-mark
                dc.DrawLine(blackpen, new Point(0, plotHeight - Math.Round(yAxis.RefPoint)), new Point(plotWidth, plotHeight - Math.Round(yAxis.RefPoint)));

                var face = new Typeface("Arial");

                // Vertical markings
                foreach ((int step, double value, double point) in xAxis.GridGenerator())
                {
                    // Ticks and one-decimal labels sit on the horizontal zero line at every fifth
                    // step, with the text centered under the tick.
                    if(step % 5 == 0 && point != xAxis.RefPoint)
                    {
                        dc.DrawLine(blackpen, new Point(Math.Round(point), plotHeight - yAxis.RefPoint - 3), new Point(Math.Round(point), plotHeight - yAxis.RefPoint + 3));
                        var ft = new FormattedText(string.Format("{0:f1}", value), CultureInfo.InvariantCulture,
                            FlowDirection.LeftToRight, face, 12, blackpen.Brush, 1.0);
                        dc.DrawText(ft, new Point(point - ft.Width / 2, plotHeight - yAxis.RefPoint + 4));
                    }
                }

                // A-axis designation
                {
                    var ft = new FormattedText("A", CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight, face, 12, blackpen.Brush, 1.0);
                    dc.DrawText(ft, new Point(plotWidth + 4, plotHeight - yAxis.RefPoint - 8));
                }

                // Horizontal markings
                foreach ((int step, double value, double point) in yAxis.GridGenerator())
                {
                    if(step % 5 == 0 && point != yAxis.RefPoint)
                    {
                        dc.DrawLine(blackpen, new Point(xAxis.RefPoint - 3, plotHeight - Math.Round(point)), new Point(xAxis.RefPoint + 3, plotHeight - Math.Round(point)));
                        // Absolute values are printed so that the lower half, used for turn-off
                        // power, also reads as positive percentages.
                        var ft = new FormattedText(string.Format("{0:f0}", Math.Abs(value)), CultureInfo.InvariantCulture,
                            FlowDirection.LeftToRight, face, 12, blackpen.Brush, 1.0);
                        dc.DrawText(ft, new Point(xAxis.RefPoint - ft.Width - 4, plotHeight - point - 6));
                    }
                }

                // %-axis designation
                {
                    var ft = new FormattedText("%", CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight, face, 12, blackpen.Brush, 1.0);
                    // A y of -16 puts the label in the top margin, above the plot area.
                    dc.DrawText(ft, new Point(xAxis.RefPoint - ft.Width / 2, -16));
                }

                dc.Pop();
            }
        }

        private void RenderData()
        {
            var onPen = new Pen(Brushes.Red, 2.0);
            var offPen = new Pen(Brushes.Blue, 2.0);
            using (var dc = DataVisual.RenderOpen())
            {
                double plotWidth = ActualWidth - 60;
                double plotHeight = ActualHeight - 60;
                dc.PushTransform(new TranslateTransform(30.5, 30.5));
                var xAxis = new Axis(Ifrom, Ito, plotWidth);
                var yAxis = new Axis(Pfrom, Pto, plotHeight);

                // Looping to the longer array lets on and off series of different lengths draw
                // together. Each series is checked against its own length at every index, and a
                // null array counts as length 0.
                int count = Math.Max(Data.Ion?.Length ?? 0, Data.Ioff?.Length ?? 0);
                for(int i = 0; i < count; i++)
                {
                    if((Data.Ion?.Length ?? 0) > i)
                    {
                        if((Data.Pon?.Length ?? 0) > i && xAxis.InRange(Data.Ion[i]))
                        {
                            // Power is capped at 100 so bars stop at the plot edge; a Pon of 130
                            // is drawn as 100. A ushort cannot be negative, so no lower clamp is
                            // needed.
                            double p = Math.Min(Data.Pon[i], (ushort)100);
                            var x = Math.Round(xAxis.Point(Data.Ion[i]));
                            var y = Math.Round(yAxis.Point(p));
                            // The bar runs from the zero line to the value. The -0.5 cancels the
                            // half-pixel translate, so the two-pixel pen covers two whole device
                            // pixels.
                            dc.DrawLine(onPen, new Point(x - 0.5, plotHeight - yAxis.RefPoint), new Point(x - 0.5, plotHeight - y));
                            if(i == Data.TrueOnIndex)
                            {
                                // A 6x6 square marks the sample at TrueOnIndex. It spans x-3.5 to
                                // x+2.5, which centers it on the bar at x-0.5.
                                dc.DrawRectangle(onPen.Brush, null, new Rect(x - 3.5, plotHeight - y - 3.5, 6, 6));
                            }
                        }
                    }
                    if((Data.Ioff?.Length ?? 0) > i)
                    {
                        if((Data.Poff?.Length ?? 0) > i && xAxis.InRange(Data.Ioff[i]))
                        {
                            double p = Math.Min(Data.Poff[i], (ushort)100);
                            var x = Math.Round(xAxis.Point(Data.Ioff[i]));
                            // Turn-off power is negated so that its bars point down from the zero
                            // line.
                            var y = Math.Round(yAxis.Point(-p));
                            dc.DrawLine(offPen, new Point(x - 0.5, plotHeight - yAxis.RefPoint), new Point(x - 0.5, plotHeight - y));
                            if(i == Data.TrueOffIndex)
                            {
                                dc.DrawRectangle(offPen.Brush, null, new Rect(x - 3.5, plotHeight - y - 3.5, 6, 6));
                            }
                        }
                    }
                }

                dc.Pop();
            }
        }

        /// <summary>
        /// These overrides expose the visual collection to WPF, which is what makes both
        /// DrawingVisuals render as children of this element.
        /// </summary>
        protected override int VisualChildrenCount => Visuals.Count;
        protected override Visual GetVisualChild(int index) => Visuals[index];

        /// <summary>
        /// A new size changes the Scale of every Axis, so both layers are redrawn from the new
        /// ActualWidth and ActualHeight.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            RenderScale();
            RenderData();
        }

    }
}
