/*
 * Draws a round gauge as two cached drawing layers: a face with housing, colored bands, arc,
 * ticks, numbered dots and unit label, and a needle that is drawn once and then only rotated.
 * Nearly every appearance setter calls RenderVisuals, which rebuilds both layers from the current
 * size and settings and then reapplies the needle angle. The bound Value is only a target. An
 * async loop started at initialization moves a separate filtered position toward it with a
 * spring-and-damper model and rotates the needle from that position. The loop is cancelled on
 * Unloaded and restarted on a later Loaded, so it runs only while the control is loaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace Gauge
{
	/// <summary>
	/// Scale values map linearly to angles in degrees, measured clockwise on screen from the
	/// positive x axis because y grows downward. With the defaults, 0 to 260 over 270 degrees from
	/// 135, the value 130 lands at 270 degrees, straight up.
	/// </summary>
	public class Dial : FrameworkElement
	{
		/// <summary>
		/// Unit is a dependency property so it can be bound; its change callback redraws the face,
		/// and the CLR setter redraws as well.
		/// </summary>
		public static readonly DependencyProperty UnitProperty = DependencyProperty.Register("Unit", typeof(string), typeof(Dial),
			new PropertyMetadata("Unit", (obj, e) => ((Dial)obj).RenderVisuals()));

		/// <summary>
		/// The housing stroke thickness is subtracted from the available radius before the scale
		/// radius is derived.
		/// </summary>
		Pen _housingPen = new Pen(Brushes.Black, 6.0);
		Brush _backgroundBrush = Brushes.White;
		/// <summary>
		/// The arc and every tick and subtick line use this pen, with round caps on both ends.
		/// </summary>
		Pen _scalePen = new Pen(Brushes.Black, 1.0) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
		Brush _numbersBrush = Brushes.Black;
		Brush _unitBrush = Brushes.Black;
		Brush _dotsBrush = Brushes.Black;
		Brush _needleBrush = Brushes.Red;
		double _startAngle = 135.0;
		double _scaleAngle = 270.0;
		double _maximum = 260.0;
		/// <summary>
		/// Each numbered label is divided by this value, and when it is not 1 it is shown under the
		/// unit as x followed by its value; 1000 turns a dot at 50000 into the label 50.
		/// </summary>
		double _multiplier = 1.0;
		double _tickStep = 10.0;
		/// <summary>
		/// Number of parts each TickStep is split into, so the number of subtick lines per step is
		/// one less.
		/// </summary>
		int _subticks = 5;
		double _numeratedStep = 50.0;
		bool _showArc = true;
		/// <summary>
		/// From here on, sizes and radii are fractions of the scale radius, not pixels.
		/// </summary>
		double _dotSize = 0.05;
		double _scaleRadius = 0.97;
		double _tickRadius = 0.85;
		double _subtickRadius = 0.92;
		double _dotsRadius = 0.85;
		double _numbersRadius = 0.65;
		double _unitRadius = 0.4;
		double _numbersFontSize = 0.18;
		double _unitFontSize = 0.18;

		List<Range> _ranges = new List<Range>();

		[Category("Brush")]
		[DefaultValue(typeof(SolidColorBrush), "#FF000000")]
		public Brush HousingBrush { get { return _housingPen.Brush; } set { _housingPen.Brush = value; } }
		[Category("Appearance")]
		[DefaultValue(6.0)]
		public double HousingThickness { get { return _housingPen.Thickness; } set { _housingPen.Thickness = value; } }
		[Category("Brush")]
		[DefaultValue(typeof(SolidColorBrush), "#FFFFFFFF")]
		public Brush BackgroundBrush { get { return _backgroundBrush; } set { _backgroundBrush = value; RenderVisuals(); } }
		[Category("Brush")]
		[DefaultValue(typeof(SolidColorBrush), "#FF000000")]
		public Brush ScaleBrush { get { return _scalePen.Brush; } set { _scalePen.Brush = value; } }
		[Category("Appearance")]
		[DefaultValue(1.0)]
		public double ScaleThickness { get { return _scalePen.Thickness; } set { _scalePen.Thickness = value; } }
		[Category("Brush")]
		[DefaultValue(typeof(SolidColorBrush), "#FF000000")]
		public Brush NumbersBrush { get { return _numbersBrush; } set { _numbersBrush = value; RenderVisuals(); } }
		[Category("Brush")]
		[DefaultValue(typeof(SolidColorBrush), "#FF000000")]
		public Brush UnitBrush { get { return _unitBrush; } set { _unitBrush = value; RenderVisuals(); } }
		[Category("Brush")]
		[DefaultValue(typeof(SolidColorBrush), "#FF000000")]
		public Brush DotsBrush { get { return _dotsBrush; } set { _dotsBrush = value; RenderVisuals(); } }
		[Category("Brush")]
		[DefaultValue(typeof(SolidColorBrush), "#FFFF0000")]
		public Brush NeedleBrush { get { return _needleBrush; } set { _needleBrush = value; RenderVisuals(); } }
		/// <summary>
		/// Stored on the needle visual itself, so it survives redraws, which replace only the
		/// visual's content and transform.
		/// </summary>
		[Category("Appearance")]
		public Effect NeedleEffect { get { return NeedleVisual.Effect; } set { NeedleVisual.Effect = value; } }

		/// <summary>
		/// Divides the distance to the target in the spring model, so a smaller value pulls the
		/// needle harder; it has to stay nonzero.
		/// </summary>
		[Category("Custom")]
        [DefaultValue(0.02)]
		public double Inertia { get; set; } = 0.02;
		/// <summary>
		/// Drag on the needle's velocity; with Inertia 0.02, critical damping is 2 / sqrt(0.02) ≈
		/// 14.1, so 15 settles without overshoot.
		/// </summary>
		[Category("Custom")]
        [DefaultValue(15.0)]
		public double Damping { get; set; } = 15.0;
		[Category("Custom")]
		[DefaultValue(135.0)]
		public double StartAngle { get { return _startAngle; } set { _startAngle = value; RenderVisuals(); } }
		[Category("Custom")]
		[DefaultValue(270.0)]
		public double ScaleAngle { get { return _scaleAngle; } set { _scaleAngle = value; RenderVisuals(); } }
		[Category("Custom")]
		[DefaultValue(0.0)]
		public double Minimum { get { return _minimum; } set { _minimum = value; RenderVisuals(); } }
		[Category("Custom")]
		[DefaultValue(260.0)]
		public double Maximum { get { return _maximum; } set { _maximum = value; RenderVisuals(); } }
		[Category("Custom")]
		[DefaultValue(1.0)]
		public double Multiplier { get { return _multiplier; } set { _multiplier = value; RenderVisuals(); } }
		[Category("Custom")]
		[DefaultValue(10.0)]
		public double TickStep { get { return _tickStep; } set { _tickStep = value; RenderVisuals(); } }
		[Category("Custom")]
		[DefaultValue(5)]
		public int Subticks { get { return _subticks; } set { _subticks = value; RenderVisuals(); } }
		[Category("Custom")]
		[DefaultValue(50.0)]
		public double NumeratedStep { get { return _numeratedStep; } set { _numeratedStep = value; RenderVisuals(); } }
		[Category("Appearance")]
		[DefaultValue(true)]
		public bool ShowArc { get { return _showArc; } set { _showArc = value; RenderVisuals(); } }
		[Category("Custom")]
		[DefaultValue("Unit")]
		public string Unit { get { return (string)GetValue(UnitProperty); } set { SetValue(UnitProperty, value); RenderVisuals(); } }
		[Category("Appearance")]
		[DefaultValue(0.05)]
		public double DotSize { get { return _dotSize; } set { _dotSize = value; RenderVisuals(); } }
		[Category("Appearance")]
		[DefaultValue(0.97)]
		public double ScaleRadius { get { return _scaleRadius; } set { _scaleRadius = value; RenderVisuals(); } }
		[Category("Appearance")]
		[DefaultValue(0.85)]
		public double TickRadius { get { return _tickRadius; } set { _tickRadius = value; RenderVisuals(); } }
		[Category("Appearance")]
		[DefaultValue(0.92)]
		public double SubtickRadius { get { return _subtickRadius; } set { _subtickRadius = value; RenderVisuals(); } }
		[Category("Appearance")]
		[DefaultValue(0.85)]
		public double DotsRadius { get { return _dotsRadius; } set { _dotsRadius = value; RenderVisuals(); } }
		[Category("Appearance")]
		[DefaultValue(0.65)]
		public double NumbersRadius { get { return _numbersRadius; } set { _numbersRadius = value; RenderVisuals(); } }
		[Category("Appearance")]
		[DefaultValue(0.4)]
		public double UnitRadius { get { return _unitRadius; } set { _unitRadius = value; RenderVisuals(); } }
		[Category("Appearance")]
		[DefaultValue(0.18)]
		public double NumbersFontSize { get { return _numbersFontSize; } set { _numbersFontSize = value; RenderVisuals(); } }
		[Category("Appearance")]
		[DefaultValue(0.18)]
		public double UnitFontSize { get { return _unitFontSize; } set { _unitFontSize = value; RenderVisuals(); } }
		/// <summary>
		/// Assigning a new list redraws the face; editing items inside the list shows only at the
		/// next redraw.
		/// </summary>
		[Category("Ranges")]
		public List<Range> Ranges { get { return _ranges; } set { _ranges = value; RenderVisuals(); } }
		/// <summary>
		/// Moves the center by this fraction of half the width. With width 200 and 0.5, the center
		/// is at x 150, and the radius may grow to 150 so the dial still reaches the left edge.
		/// </summary>
		double _offsetX = 0.0;
		[Category("Appearance")]
		[DefaultValue(0.0)]
		public double OffsetX { get { return _offsetX; } set { _offsetX = value; RenderVisuals(); } }
		double _offsetY = 0.0;
		[Category("Appearance")]
		[DefaultValue(0.0)]
		public double OffsetY { get { return _offsetY; } set { _offsetY = value; RenderVisuals(); } }

		/// <summary>
		/// The setter falls back to the built-in path on null.
		/// </summary>
		Geometry _needleGeometry = Geometry.Parse(NeedleGeometryString);

		[Category("Appearance")]
		public Geometry NeedleGeometry { get { return _needleGeometry; } set { _needleGeometry = value ?? Geometry.Parse(NeedleGeometryString); RenderVisuals(); } }

		FontFamily _fontFamily = new FontFamily("Arial");

		[Category("Appearance")]
		[DefaultValue("Arial")]
		public FontFamily FontFamily { get { return _fontFamily; } set { _fontFamily = value; RenderVisuals(); } }

		FontStyle _fontStyle = FontStyles.Normal;

		[Category("Appearance")]
		public FontStyle FontStyle { get { return _fontStyle; } set { _fontStyle = value; RenderVisuals(); } }

		FontWeight _fontWeight = FontWeights.Bold;

		[Category("Appearance")]
		public FontWeight FontWeight { get { return _fontWeight; } set { _fontWeight = value; RenderVisuals(); } }

		/// <summary>
		/// Needle path drawn around the origin, which becomes the pivot, and extending along
		/// positive x; the renderer scales any geometry by its right bound, so a replacement should
		/// use the same layout.
		/// </summary>
		static readonly string NeedleGeometryString = @"F1 M 1,1.90735e-006C 1,-0.552284 0.552289,-0.999996 4.01338e-006,-0.999996C -0.552281,-0.999996 -0.999996,-0.55228 -0.999996,1.90735e-006
C -0.999996,0.552286 -0.552281,1 4.01338e-006,1C 0.552289,1 1,0.552286 1,1.90735e-006 Z
M 21.9626,-0.160976C 22,-0.130199 22,-0.0729065 22,-0.0156097C 22,0.0520935 22,0.119799 21.9626,0.155777
C 21.9253,0.191757 21.8506,0.196009 21.7759,0.200264L 2.71121,1.28592C 2.22968,2.29936 1.19666,3 3.3776e-006,3
C -1.05398,3 -1.98102,2.45647 -2.51611,1.63441L -7.02083,1.9375C -7.34722,1.95834 -7.67361,1.97917 -7.84027,1.81771
C -8.00694,1.65625 -8.01389,1.3125 -8.02083,0.96875L -8.02083,-1.04688C -8.01389,-1.36458 -8.00694,-1.68229 -7.84027,-1.83333
C -7.67361,-1.98438 -7.34722,-1.96875 -7.02083,-1.95313L -2.51611,-1.6344C -1.98102,-2.45647 -1.05398,-3 3.3776e-006,-3
C 1.19666,-3 2.22968,-2.29936 2.71121,-1.28592L 21.7759,-0.20026C 21.8506,-0.196007 21.9253,-0.191753 21.9626,-0.160976 Z";

		/// <summary>
		/// Target value only: the animation loop reads it on every substep, and it has no change
		/// callback, so setting it never redraws directly.
		/// </summary>
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double), typeof(Dial));

		public double Value { get { return (double)GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }

		/// <summary>
		/// Token source for the running loop; a fresh one replaces it when the control is loaded
		/// again after Unloaded cancelled it.
		/// </summary>
		CancellationTokenSource FilterServerCancel = new CancellationTokenSource();

		public Dial()
		{
			// WPF renders these visuals only because they sit in this collection and are exposed
			// by the overrides below. The scale is added first so the needle draws on top.
			Visuals = new VisualCollection(this);
			// Bitmap caching lets the needle turn by changing only its transform instead of
			// redrawing its geometry on every tick.
			ScaleVisual = new DrawingVisual() { CacheMode = new BitmapCache() };
			NeedleVisual = new DrawingVisual() { CacheMode = new BitmapCache() };
			Visuals.Add(ScaleVisual);
			Visuals.Add(NeedleVisual);
			// The animation loop stops when the dial leaves the visual tree and starts again when
			// it comes back.
			Unloaded += (sender, e) => FilterServerCancel.Cancel();
			Loaded += (sender, e) =>
			{
				// The first Loaded skips this, because OnInitialized already started a loop with
				// the constructor's token.
				if (FilterServerCancel.IsCancellationRequested)
				{
					FilterServerCancel = new CancellationTokenSource();
					FilterServer(FilterServerCancel.Token);
				}
			};
		}

		double _minimum = 0.0;

		DrawingVisual ScaleVisual;
		DrawingVisual NeedleVisual;
		VisualCollection Visuals;

		/// <summary>
		/// Filtered needle position in scale units, trailing Value; velocity is its rate of change
		/// per second.
		/// </summary>
		double value;
		double velocity;

		void RenderVisuals()
		{
			// Setters called before initialization completes draw nothing; the first size change
			// afterwards draws everything.
			if (!IsInitialized) return;

            var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretches.Normal);
            var unitTypeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretches.Normal);

			double centerX = ActualWidth / 2.0 * (1.0 + _offsetX);
			double centerY = ActualHeight / 2.0 * (1.0 + _offsetY);
			// Uses the smaller half-extent, enlarged by the same offset fraction so that a shifted
			// dial still touches the edge it moved away from.
			double maxRadius = Math.Min(ActualWidth / 2.0 * (1.0 + Math.Abs(_offsetX)), ActualHeight / 2.0 * (1.0 + Math.Abs(_offsetY)));
			// A 200 by 200 control with housing 6 and the default 0.97 gives (100 - 6) * 0.97 =
			// 91.18.
			double scaleRadius = (maxRadius - HousingThickness) * _scaleRadius;
            if (scaleRadius <= 0)
                return;

            // Degrees per scale unit, and the angle scale value zero would have. The defaults give
            // 270 / 260 ≈ 1.0385 and 135, and every angle below is angleShift + scaleMultiplier *
            // v.
            double scaleMultiplier = _scaleAngle / (_maximum - _minimum);
			double angleShift = _startAngle - scaleMultiplier * _minimum;

			using (DrawingContext dc = ScaleVisual.RenderOpen())
			{
				// Half the stroke is subtracted so the outer edge of the housing stroke lies
				// exactly on maxRadius.
				dc.DrawEllipse(_backgroundBrush, _housingPen, new Point(centerX, centerY), maxRadius - HousingThickness / 2.0, maxRadius - HousingThickness / 2.0);
				if (Ranges != null)
					foreach (Range range in Ranges)
					{
						StreamGeometry geometry = new StreamGeometry();
						// A band is one thick stroke along its middle radius. Radius1 0.8 and
						// Radius2 0.9 give a stroke at 0.85 of the scale radius, 0.1 of it wide,
						// filling the ring between them in either order.
						double rangeRadius = (range.Radius1 + range.Radius2) / 2.0 * scaleRadius;
						double rangeThickness = Math.Abs(range.Radius1 - range.Radius2) * scaleRadius;
						using (StreamGeometryContext sgc = geometry.Open())
						{
							sgc.BeginFigure(new Point(centerX + rangeRadius * Math.Cos((angleShift + scaleMultiplier * range.Begin) / 180.0 * Math.PI), centerY + rangeRadius * Math.Sin((angleShift + scaleMultiplier * range.Begin) / 180.0 * Math.PI)), false, false);
							// The large-arc flag is set when the band sweeps more than 180
							// degrees, and clockwise on screen is the direction of increasing
							// angle.
							sgc.ArcTo(new Point(centerX + rangeRadius * Math.Cos((angleShift + scaleMultiplier * range.End) / 180.0 * Math.PI), centerY + rangeRadius * Math.Sin((angleShift + scaleMultiplier * range.End) / 180.0 * Math.PI)), new Size(rangeRadius, rangeRadius), 0.0, scaleMultiplier * (range.End - range.Begin) > 180.0, SweepDirection.Clockwise, true, false);
						}
						dc.DrawGeometry(null, new Pen(range.Brush, rangeThickness), geometry);
					}
				if (ShowArc)
				{
					StreamGeometry geometry = new StreamGeometry();
					using (StreamGeometryContext sgc = geometry.Open())
					{
						// The bare arc uses StartAngle and ScaleAngle directly, independent of
						// Minimum and Maximum.
						sgc.BeginFigure(new Point(centerX + scaleRadius * Math.Cos(StartAngle / 180.0 * Math.PI), centerY + scaleRadius * Math.Sin(StartAngle / 180.0 * Math.PI)), false, false);
						sgc.ArcTo(new Point(centerX + scaleRadius * Math.Cos((StartAngle + ScaleAngle) / 180.0 * Math.PI), centerY + scaleRadius * Math.Sin((StartAngle + ScaleAngle) / 180.0 * Math.PI)), new Size(scaleRadius, scaleRadius), 0.0, ScaleAngle > 180.0, SweepDirection.Clockwise, true, false);
					}
					dc.DrawGeometry(null, _scalePen, geometry);
				}
				// Major ticks run from Minimum to Maximum inclusive in steps of TickStep, from the
				// scale radius inward to TickRadius.
				for (double scaleValue = _minimum; scaleValue <= _maximum; scaleValue += _tickStep)
				{
					double scaleAngle = (angleShift + scaleMultiplier * scaleValue) / 180.0 * Math.PI;
					dc.DrawLine(_scalePen, new Point(centerX + scaleRadius * Math.Cos(scaleAngle), centerY + scaleRadius * Math.Sin(scaleAngle)), new Point(centerX + _tickRadius * scaleRadius * Math.Cos(scaleAngle), centerY + _tickRadius * scaleRadius * Math.Sin(scaleAngle)));
					// The defaults 10 and 5 put shorter lines at +2, +4, +6 and +8; none are drawn
					// at or past Maximum, and a Subticks of 1 or less draws none.
					for (int substep = 1; substep < _subticks; ++substep)
					{
						double subscaleValue = scaleValue + _tickStep / _subticks * substep;
						if (subscaleValue >= _maximum) break;
						double subscaleAngle = (angleShift + scaleMultiplier * subscaleValue) / 180.0 * Math.PI;
						dc.DrawLine(_scalePen, new Point(centerX + scaleRadius * Math.Cos(subscaleAngle), centerY + scaleRadius * Math.Sin(subscaleAngle)), new Point(centerX + _subtickRadius * scaleRadius * Math.Cos(subscaleAngle), centerY + _subtickRadius * scaleRadius * Math.Sin(subscaleAngle)));
					}
				}
				// Dots and numbers share the NumeratedStep positions; a null dots brush hides the
				// dots but not the numbers.
				for (double dotValue = _minimum; dotValue <= _maximum; dotValue += _numeratedStep)
				{
					double dotAngle = (angleShift + scaleMultiplier * dotValue) / 180.0 * Math.PI;
					if (_dotsBrush != null)
						dc.DrawEllipse(_dotsBrush, null, new Point(centerX + _dotsRadius * scaleRadius * Math.Cos(dotAngle), centerY + _dotsRadius * scaleRadius * Math.Sin(dotAngle)),
							_dotSize * scaleRadius / 2.0, _dotSize * scaleRadius / 2.0);
					var formattedText = new FormattedText((dotValue / _multiplier).ToString(), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, scaleRadius * _numbersFontSize, _numbersBrush, 1.0);
					// Subtracting half the measured width and height centers the text on its
					// point.
					dc.DrawText(formattedText, new Point(centerX + _numbersRadius * scaleRadius * Math.Cos(dotAngle) - formattedText.Width / 2.0, centerY + _numbersRadius * scaleRadius * Math.Sin(dotAngle) - formattedText.Height / 2.0));
				}
				var unitText = new FormattedText(Unit, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, unitTypeface, scaleRadius * _unitFontSize, UnitBrush, 1.0);
				// The unit sits in the middle of the gap the scale leaves: the defaults give 135 +
				// 270 + 45 = 450 degrees, straight below the center.
				double unitAngle = (StartAngle + ScaleAngle + (360.0 - ScaleAngle) / 2.0) / 180.0 * Math.PI;
				double unitCenterX = centerX + scaleRadius * _unitRadius * Math.Cos(unitAngle);
				double unitCenterY = centerY + scaleRadius * _unitRadius * Math.Sin(unitAngle);
				dc.DrawText(unitText, new Point(unitCenterX - unitText.Width / 2.0, unitCenterY - unitText.Height / 2.0));
				if (_multiplier != 1.0)
				{
					unitText = new FormattedText(string.Format("x{0}", _multiplier), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, unitTypeface, scaleRadius * _unitFontSize, _unitBrush, 1.0);
					// The multiplier line is placed one unit font size below the unit text.
					dc.DrawText(unitText, new Point(unitCenterX - unitText.Width / 2.0, unitCenterY + scaleRadius * _unitFontSize - unitText.Height / 2.0));
				}
			}

			using (DrawingContext dc = NeedleVisual.RenderOpen())
			{
				// The transform is set on a clone, so the stored or user-supplied geometry is left
				// untouched.
				Geometry g = _needleGeometry.Clone();
				TransformGroup tg = new TransformGroup();
				// Scales the path so its rightmost point reaches 97 percent of the scale radius,
				// then moves its origin to the dial center.
				double sc = 0.97 * scaleRadius / g.Bounds.Right;
				tg.Children.Add(new ScaleTransform(sc, sc));
				tg.Children.Add(new TranslateTransform(centerX, centerY));
				g.Transform = tg;
				dc.DrawGeometry(NeedleBrush, null, g);
			}
			// A fresh rotation about the new center replaces the old one. UpdateNeedlePosition
			// only writes its angle, so this assignment must come first.
			NeedleVisual.Transform = new RotateTransform(0.0, centerX, centerY);

			UpdateNeedlePosition();
		}

		protected override int VisualChildrenCount => Visuals.Count;

		protected override Visual GetVisualChild(int index) => Visuals[index];

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);
			RenderVisuals();
		}

		protected override void OnInitialized(EventArgs e)
		{
			base.OnInitialized(e);
			// Starts the animation loop with the constructor's token once the element is
			// initialized.
			FilterServer(FilterServerCancel.Token);
		}

		/// <summary>
		/// Jumps the filtered position to v and stops its motion, so the needle snaps there on the
		/// next tick instead of sweeping, then moves on toward Value.
		/// </summary>
		public void InitState(double v)
		{
			value = v;
			velocity = 0.0;
		}

		void UpdateNeedlePosition()
		{
			RotateTransform t = NeedleVisual.Transform as RotateTransform;
            // Maps the filtered value linearly to degrees; on the default scale, 65 gives 135 + 65
            // * 270 / 260 = 202.5.
            if (t != null)
                t.Angle = _startAngle + (value - _minimum) * _scaleAngle / (_maximum - _minimum);
        }

        /// <summary>
        /// Runs while the element is in the visual tree, one tick roughly every delayMs. It reads
        /// Value fresh on every substep, so binding changes take effect within the next tick.
        /// </summary>
        async void FilterServer(CancellationToken cancel)
        {
            // Each 50 ms tick runs two substeps of 0.025 s.
            int delayMs = 50;
            int divider = 2;
            double delayS = delayMs / 1000.0 / divider;
            // Starts at rest on the current target, so the needle does not sweep in from zero.
            value = Value;
            velocity = 0.0;
            double lastValue = value;
            while (true)
            {
                for (int it = 0; it < divider; ++it)
                {
                    // The spring pull (Value - value) / Inertia minus the velocity drag, times the
                    // substep, gives this substep's change in velocity. The position then advances
                    // by the mean of the old and new velocity.
                    double acceleration = ((Value - value) / Inertia - velocity * Damping) * delayS;
                    value += (velocity + acceleration / 2.0) * delayS;
                    velocity += acceleration;
                }
                // Stops the needle at 2 percent of the span past either end; with 0 to 260, that
                // is -5.2 and 265.2.
                if (value < Minimum - (_maximum - _minimum) * 0.02)
                {
                    value = Minimum - (_maximum - _minimum) * 0.02;
                    velocity = 0.0;
                }
                if (value > _maximum + (_maximum - _minimum) * 0.02)
                {
                    value = Maximum + (_maximum - _minimum) * 0.02;
                    velocity = 0.0;
                }
                // Skips moves under 0.02 percent of the span, 0.052 units on the default scale, so
                // a settled needle is not touched every tick.
                if (Math.Abs(lastValue - value) / (_maximum - _minimum) > 0.0002)
                {
                    UpdateNeedlePosition();
                    lastValue = value;
                }
                try
                {
                    // The loop is started from UI-thread events, so each await resumes on the
                    // dispatcher and property reads and transform writes stay on the UI thread.
                    // Cancellation ends the loop through the exception.
                    await Task.Delay(delayMs, cancel);
                }
                catch (TaskCanceledException)
                {
                    return;
                }
            }
        }
	}

	/// <summary>
	/// One colored band: Begin and End are scale values, and Radius1 and Radius2 are fractions of
	/// the scale radius bounding the band.
	/// </summary>
	public class Range
	{
		public Brush Brush { get; set; }
		public double Begin { get; set; }
		public double End { get; set; }
		public double Radius1 { get; set; }
		public double Radius2 { get; set; }
	}
}
