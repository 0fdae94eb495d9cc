/*
 * Draws a scrolling line graph from a ring buffer of 1280 readings, each stored with the time it
 * arrived. Push stores a value and its timestamp, adjusts the ceiling for non-percent data and
 * asks for a redraw. SmoothTick only asks for a redraw, so the curve keeps sliding between
 * readings. OnRender places each reading horizontally by its age in seconds rather than by its
 * buffer slot, so spacing follows real time. Stats reads the newest slots of the same buffer.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using WPoint = System.Windows.Point;

namespace TaskManPerf {
    public class GraphCanvas : FrameworkElement {
        /// <summary>
        /// Ring capacity. _idx is the next slot to write and _count stops growing at N, so the
        /// oldest stored reading sits at (_idx - _count + N) % N.
        /// </summary>
        const int N = 1280;
        double[] _vals = new double[N];
        DateTime[] _times = new DateTime[N];
        int _idx = 0, _count = 0;
        /// <summary>
        /// Set only by a Push made while _count is 0, so later calls cannot switch an existing
        /// graph between percent mode and auto-scaled mode.
        /// </summary>
        bool _percent = true;
        double _maxY = 100;
        readonly Pen _gridPen, _linePen, _glowPen;
        readonly Brush _fillBrush, _dotFill, _dotGlow;
        static readonly Typeface _tf = new Typeface("Segoe UI");
        static readonly Brush _labBrush = new SolidColorBrush(Color.FromRgb(110, 118, 130));
        /// <summary>
        /// Axis labels are cached and rebuilt only when _ftKey changes; the key holds label text,
        /// height and DPI scale.
        /// </summary>
        FormattedText _ftMax, _ftMin;
        string _ftKey;

        /// <summary>Current graph ceiling - 100 for percent metrics, auto-scaled otherwise.</summary>
        public double MaxY { get { return _maxY; } }

        /// <summary>Average, peak and minimum of the recent readings in the current graph units.</summary>
        public void Stats(out double avg, out double peak, out double min) {
            avg = peak = min = 0;
            if (_count == 0) return;
            // Looks at the newest 120 readings at most. Index (_idx - n + k + N) % N walks them
            // oldest to newest across the wrap, e.g. _idx 3 and n 5 visit slots 1278, 1279, 0, 1,
            // 2.
            int n = Math.Min(_count, 120);
            double sum = 0; peak = 0; min = double.MaxValue;
            for (int k = 0; k < n; k++) {
                double v = _vals[(_idx - n + k + N) % N];
                sum += v; if (v > peak) peak = v; if (v < min) min = v;
            }
            avg = sum / n; if (min == double.MaxValue) min = 0;
        }

        public GraphCanvas(Color c) {
            var dash = new DashStyle(new double[] { 2, 4 }, 0);
            _gridPen = new Pen(new SolidColorBrush(Color.FromRgb(43, 48, 58)), 1) { DashStyle = dash };
            _gridPen.Freeze();
            _linePen = new Pen(new SolidColorBrush(c), 1.8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            _linePen.Freeze();
            _glowPen = new Pen(new SolidColorBrush(Color.FromArgb(55, c.R, c.G, c.B)), 4.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            _glowPen.Freeze();
            _dotFill = new SolidColorBrush(c); _dotFill.Freeze();
            _dotGlow = new SolidColorBrush(Color.FromArgb(55, c.R, c.G, c.B)); _dotGlow.Freeze();
            var g = new LinearGradientBrush();
            g.StartPoint = new WPoint(0, 0); g.EndPoint = new WPoint(0, 1);
            g.GradientStops.Add(new GradientStop(Color.FromArgb(75, c.R, c.G, c.B), 0));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(10, c.R, c.G, c.B), 1));
            g.Freeze(); _fillBrush = g;
        }

        public void Push(double v, bool isPercent) {
            // Non-finite readings are stored as 0, so the sums in Stats and the y mapping stay
            // finite.
            if (double.IsNaN(v) || double.IsInfinity(v)) v = 0;
            if (_count == 0) _percent = isPercent;
            _vals[_idx] = v; _times[_idx] = DateTime.Now;
            _idx = (_idx + 1) % N; if (_count < N) _count++;
            if (!_percent) {
                // The ceiling decays 1.5% per push but keeps 15% headroom over the newest value.
                // For example, a ceiling of 100 with a reading of 40 gives max(98.5, 46) = 98.5,
                // while a reading of 90 gives 103.5. The floor of 1 keeps the later division by
                // maxY meaningful.
                _maxY = Math.Max(_maxY * 0.985, v * 1.15);
                if (_maxY < 1) _maxY = 1;
            }
            InvalidateVisual();
        }

        /// <summary>Re-renders only while on screen so the curve glides.</summary>
        public void SmoothTick() { if (Visibility == Visibility.Visible) InvalidateVisual(); }

        protected override void OnRender(DrawingContext dc) {
            double w = ActualWidth, h = ActualHeight;
            if (w <= 0 || h <= 0) return;

            for (int i = 1; i < 4; i++) {
                // Three dashed lines sit at quarter heights inside a 6 px margin; rounding and
                // then adding 0.5 puts each 1 px line on a single pixel row.
                double y = Math.Round(6 + (h - 12) * i / 4.0) + 0.5;
                dc.DrawLine(_gridPen, new WPoint(0, y), new WPoint(w, y));
            }

            double maxY = _percent ? 100.0 : _maxY;
            if (maxY <= 0) maxY = 1;
            // Ceilings of 100 or more are labelled as integers and smaller ones with at most one
            // decimal, e.g. 12.34 shows as 12.3.
            string topStr = maxY >= 100 ? ((int)Math.Round(maxY)).ToString(System.Globalization.CultureInfo.InvariantCulture) : maxY.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            string key = topStr + "|" + h.ToString("0.#") + "|" + ppd.ToString("0.##");
            // Building FormattedText every frame is avoided; a new label is made only when the
            // text, height or DPI scale changes.
            if (_ftMax == null || key != _ftKey) {
                _ftKey = key;
                _ftMax = new FormattedText(topStr, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, _tf, 8.5, _labBrush, ppd);
                _ftMin = new FormattedText("0", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, _tf, 8.5, _labBrush, ppd);
            }
            // Labels are prepared even with fewer than two readings, but nothing is drawn until
            // there are two points to join.
            if (_count < 2) return;

            const double xLeft = 0;
            double xRight = w - 5;   // newest reading sits here; 3.2 px per second of history
            // With a 400 px wide control, xRight is 395 and a reading 10 s old lands at 395 - 32 =
            // 363. Points more than 8 px left of the edge are skipped in the loop below.
            double xFor(double secondsAgo) { return xRight - secondsAgo * 3.2; }

            var now = DateTime.Now;
            var pts = new List<WPoint>();
            WPoint last = new WPoint(0, 0);
            int n = Math.Min(_count, N);
            for (int k = 0; k < n; k++) {
                int i = (_idx - n + k + N) % N;
                double secondsAgo = (now - _times[i]).TotalSeconds;
                // A clock that moves backwards would give a negative age; clamping it keeps every
                // point at or left of xRight.
                if (secondsAgo < 0) secondsAgo = 0;
                double x = xFor(secondsAgo);
                if (x < xLeft - 8) continue;
                // Values are clamped to 0..maxY, and y runs from h - 8 for 0 up to 11 for maxY.
                // For example, with h = 100, half of maxY maps to 92 - 0.5 * 81 = 51.5.
                double v = Math.Min(maxY, Math.Max(0, _vals[i]));
                double y = 7 + (h - 15) - (v / maxY) * (h - 19);
                last = new WPoint(x, y);
                pts.Add(last);
            }
            if (pts.Count < 2) return;
            // A copy of the newest point's height at xRight extends the curve flat to the right
            // edge, while the time-based x positions move older points left on each redraw.
            pts.Add(new WPoint(xRight, pts[pts.Count - 1].Y));

            // The clip covers only the fill and the line; it is popped before the dot and labels
            // are drawn.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h)));

            var fillGeo = new StreamGeometry();
            using (var ctx = fillGeo.Open()) {
                // The closed figure starts on the baseline h - 7 below the first point, follows
                // the curve and drops back to the baseline under the last point, which fills the
                // area under the graph.
                ctx.BeginFigure(new WPoint(pts[0].X, h - 7), true, true);
                for (int k = 0; k < pts.Count; k++) ctx.LineTo(pts[k], true, false);
                ctx.LineTo(new WPoint(pts[pts.Count - 1].X, h - 7), true, false);
            }
            fillGeo.Freeze();
            dc.DrawGeometry(_fillBrush, null, fillGeo);

            var lineGeo = new StreamGeometry();
            using (var ctx = lineGeo.Open()) {
                ctx.BeginFigure(pts[0], false, false);
                for (int k = 1; k < pts.Count; k++) ctx.LineTo(pts[k], true, false);
            }
            lineGeo.Freeze();
            // The wide translucent stroke goes first and the thin solid stroke is drawn over it,
            // which gives the line its glow.
            dc.DrawGeometry(null, _glowPen, lineGeo);
            dc.DrawGeometry(null, _linePen, lineGeo);
            dc.Pop();

            // The dot marks last, the newest real reading from the loop, not the flat extension at
            // xRight.
            dc.DrawEllipse(_dotGlow, null, last, 5, 5);
            dc.DrawEllipse(_dotFill, null, last, 2.5, 2.5);

            dc.DrawText(_ftMax, new WPoint(7, 2));
            dc.DrawText(_ftMin, new WPoint(7, h - _ftMin.Height - 2));
        }
    }
}
