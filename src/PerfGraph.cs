/*
 * Builds one performance lane in code as a WPF control: an accent-striped panel holding a header
 * row, a detail line and a GraphCanvas, with sweep and grain overlays behind them. Callers feed it
 * through Push, which updates the texts, appends the value to the canvas and rebuilds the tooltip
 * text. SmoothTick, called per frame, advances the canvas tween and eases the icon glow toward
 * Activity(). Collapse state is shared by SetCollapsed, Push and UpdateFill: while collapsed, the
 * detail line and graph hide and a header fill sized by Activity takes their place. Header mouse
 * handlers tell a click, which toggles, from a drag, which moves the owning window.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Point=System.Windows.Point;

namespace TaskManPerf
{
    // One collapsible lane: header (chevron, icon, title, value), a detail
    // line and a scrolling usage graph.
    public class PerfGraph : UserControl
    {
        private  TextBlock _val, _sub, _chev;
        /// <summary>
        /// _pressDown marks a header press still in progress and _pressDrag marks one promoted to a
        /// window drag; the header's mouse handlers set and clear both.
        /// </summary>
        private bool       _pressDown, _pressDrag;
        /// <summary>
        /// Start time and position of the header press, relative to this control, used to judge the
        /// 500 ms drag window and the drag threshold.
        /// </summary>
        private DateTime   _pressAt;
        private Point      _pressPt;
        /// <summary>
        /// Read by Push to decide whether the header fill needs refreshing.
        /// </summary>
        private  bool      _collapsed;
        private  GraphCanvas _canvas;
        /// <summary>
        /// _fill sits in column _fCol; the star widths of _fCol and _spCol always sum to 1, so
        /// _fCol's share is the fill's fraction of the header width.
        /// </summary>
        private  Border    _fill;
        private  ColumnDefinition _fCol, _spCol;
        /// <summary>
        /// Last pushed sample, kept for Activity, the tooltip and the public read-only properties.
        /// </summary>
        private  double    _lastV;
        private  bool      _lastPct;
        private  string    _lastUnit;
        private  readonly Action _onToggle;   // widget hooks this to re-fit its height
        private  readonly string _tipTitle, _tipInfo;
        /// <summary>
        /// Held as empty strings rather than null so UpdateTip can test Length directly.
        /// </summary>
        private  string _lastTipExtra = "";
        private  string _lastTipTop = "";
        /// <summary>
        /// Tooltip text colour: the accent moved 25% of the way toward white.
        /// </summary>
        private  Color  _accentLight;
        private TextBlock _tipTxt;            // content TextBlock, rebuilt each UpdateTip
        /// <summary>
        /// Static, so every lane and every tooltip box shares this one border brush.
        /// </summary>
        private static readonly System.Windows.Media.Brush Hairline =
            new SolidColorBrush(Color.FromRgb(0x26, 0x2b, 0x33));
        private  System.Windows.Media.Effects.DropShadowEffect _iconGlow;
        /// <summary>
        /// Current icon-glow opacity, stepped toward its activity target on each SmoothTick.
        /// </summary>
        private  double    _glow;

        // Letter-space short caps labels with thin spaces between characters.
        private static string LetterSpace(string s)
        {
            // Null or empty input is returned as is.
            if (string.IsNullOrEmpty(s)) return s;
            var b = new System.Text.StringBuilder(s.Length * 3);
            for (int i = 0; i < s.Length; i++)
            {
                // The separator goes only before characters after the first, so "CPU" becomes C,
                // thin space, P, thin space, U with no trailing space.
                if (i > 0) b.Append('\u2009');            // thin space
                b.Append(s[i]);
            }
            return b.ToString();
        }

        // ---- Small icon primitives: every glyph is drawn as a stroked shape
        // with round caps and joins, optionally filled.
        static void IconStroke(Canvas cv, Geometry geo, Brush stroke, double th, Brush fill)
        {
            // A null geometry adds nothing to the canvas.
            if (geo == null) return;
            var p = new System.Windows.Shapes.Path {
                Data = geo, Stroke = stroke, StrokeThickness = th,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round };
            // With no fill only the outline is drawn; the dot shapes pass a null stroke and zero
            // thickness, so they show only their fill.
            if (fill != null) p.Fill = fill;
            cv.Children.Add(p);
        }
        static void IconRect(Canvas cv, double x, double y, double w, double h, double r,
                             Brush stroke, double th, Brush fill)
        {
            // The one radius r is used for both corner radii, so corners are circular.
            IconStroke(cv, new RectangleGeometry(new Rect(x, y, w, h), r, r),
                       stroke, th, fill);
        }
        static void IconCircle(Canvas cv, double cx, double cy, double r,
                               Brush stroke, double th, Brush fill)
        {
            IconStroke(cv, new EllipseGeometry(new Point(cx, cy), r, r),
                       stroke, th, fill);
        }
        static void IconPath(Canvas cv, string data, Brush stroke, double th, Brush fill)
        {
            // The string is WPF path markup: M moves, L draws a line, A draws an arc.
            IconStroke(cv, Geometry.Parse(data), stroke, th, fill);
        }

        // Small monochrome icon for a lane, drawn in the accent colour:
        // CPU chip, RAM module, disk, network arcs and a GPU board with fan.
        // Brightness tiers use alpha variants of the accent.
        // Build a 16-px viewbox holding a 24-unit canvas with the lane glyph.
        static FrameworkElement MakeIcon(string kind, Color c)
        {
            // Brushes are frozen so they can no longer change and can be shared across the icon's
            // shapes.
            var main = new SolidColorBrush(c);                main.Freeze();   // stroke + fills
            var light = new SolidColorBrush(Lighten(c, 0.45)); light.Freeze(); // chip core
            // Alpha tiers of the accent: 38 for faint body fills, 120 and 166 for the outer and
            // middle network arcs.
            var soft  = new SolidColorBrush(Color.FromArgb(38,  c.R, c.G, c.B)); soft.Freeze();
            var hot   = new SolidColorBrush(Color.FromArgb(166, c.R, c.G, c.B)); hot.Freeze();
            var mid   = new SolidColorBrush(Color.FromArgb(120, c.R, c.G, c.B)); mid.Freeze();

            // Glyphs are laid out in a 24-unit square; the Viewbox below scales it to 16 px, so a
            // 2.0 stroke renders at about 1.33 px.
            var cv = new Canvas { Width = 24, Height = 24, IsHitTestVisible = false };
            switch (kind)
            {
                case "cpu": // chip with pin ticks + core
                    IconRect(cv, 3.5, 3.5, 17, 17, 2.5, main, 2.0, soft);
                    IconRect(cv, 8.5, 8.5, 7, 7, 1.2, light, 1.5, null);
                    // Three pin ticks per side at 8, 12 and 16, each 1.5 units long, sitting just
                    // outside the chip body that spans 3.5 to 20.5.
                    IconPath(cv, "M8 2 L8 3.5 M12 2 L12 3.5 M16 2 L16 3.5 " +
                                 "M8 20.5 L8 22 M12 20.5 L12 22 M16 20.5 L16 22 " +
                                 "M2 8 L3.5 8 M2 12 L3.5 12 M2 16 L3.5 16 " +
                                 "M20.5 8 L22 8 M20.5 12 L22 12 M20.5 16 L22 16",
                             main, 1.6, null);
                    break;
                case "mem": // DIMM module with chips and contact pins
                    IconRect(cv, 2.5, 6.5, 19, 11, 1.5, main, 2.0, soft);
                    IconPath(cv, "M7 9.5 L7 14.5 M12 9.5 L12 14.5 M17 9.5 L17 14.5",
                             light, 1.4, null);
                    IconPath(cv, "M4.5 17.5 L4.5 20.5 M7.5 17.5 L7.5 20.5 M10.5 17.5 L10.5 20.5 " +
                                 "M13.5 17.5 L13.5 20.5 M16.5 17.5 L16.5 20.5 M19.5 17.5 L19.5 20.5",
                             main, 1.4, null);
                    break;
                case "disk": // drum platters with spindle and a busy-LED dot
                    IconRect(cv, 2.5, 5.5, 19, 13, 2.0, main, 2.0, soft);
                    IconCircle(cv, 9.5, 12, 4.1, light, 1.5, null);
                    IconCircle(cv, 9.5, 12, 1.1, null, 0, light);
                    IconCircle(cv, 17.6, 15.7, 1.15, null, 0, main);
                    break;
                case "net": // climbing radio waves: fading arcs + fixed node
                    // Arcs grow from radius 4.5 to 12.5 and use the full, 166- and 120-alpha
                    // brushes in turn, so the waves fade outward.
                    IconPath(cv, "M8.31 15.92 A4.5 4.5 0 0 1 15.69 15.92", main, 2.0, null);
                    IconPath(cv, "M5.04 13.62 A8.5 8.5 0 0 1 18.96 13.62", hot, 1.9, null);
                    IconPath(cv, "M1.76 11.33 A12.5 12.5 0 0 1 22.24 11.33", mid, 1.8, null);
                    IconCircle(cv, 12, 18.6, 1.6, null, 0, main);
                    break;
                case "gpu": // board with the fan-cooler and bracket pins
                    IconRect(cv, 2, 6, 20, 12, 2.0, main, 2.0, soft);
                    IconCircle(cv, 8.8, 12, 4.0, light, 1.5, null);
                    IconCircle(cv, 8.8, 12, 1.1, null, 0, light);
                    IconPath(cv, "M4 18 L4 20.5 M6.5 18 L6.5 20.5 M9 18 L9 20.5 M11.5 18 L11.5 20.5 M14 18 L14 20.5",
                             main, 1.5, null);
                    break;
                // An unrecognised kind leaves the canvas empty; the Viewbox still occupies 16 by
                // 16 px, keeping the header aligned.
                default:
                    break;
            }
            return new Viewbox {
                Width = 16, Height = 16, Stretch = Stretch.Uniform,
                Child = cv, IsHitTestVisible = false,
                VerticalAlignment = VerticalAlignment.Center };
        }

        public PerfGraph(string title, string glyph, Color color, Action onToggle,
                         System.Windows.Media.Brush sweepBrush,
                         System.Windows.Media.Brush grainBrush, string info)
        {
            _onToggle = onToggle;
            _tipTitle = title;
            // Null info becomes empty, which makes UpdateTip head the tooltip with the title and
            // current value instead.
            _tipInfo  = Util.Clip(info ?? "", 64);
            _accentLight = Lighten(color, 0.25);

            var bg = new LinearGradientBrush { StartPoint=new Point(0,0), EndPoint=new Point(1,0) };
            // A faint accent tint at the left edge blends into the dark panel colour by 30% of the
            // width.
            bg.GradientStops.Add(new GradientStop(Color.FromArgb(0x16, color.R, color.G, color.B), 0));
            bg.GradientStops.Add(new GradientStop(Color.FromRgb(0x18,0x1c,0x23), 0.30));
            bg.GradientStops.Add(new GradientStop(Color.FromRgb(0x14,0x17,0x1d), 1));
            bg.Freeze();

            var accent = new SolidColorBrush(color); accent.Freeze();
            // The 3-px left border is the accent stripe of the lane.
            var outer = new Border {
                BorderBrush = accent, BorderThickness = new Thickness(3,0,0,0),
                CornerRadius = new CornerRadius(8), Margin = new Thickness(4,3,4,3) };
            var inner = new Border {
                BorderBrush = Hairline, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Background = bg,
                Padding = new Thickness(8,4,10,6) };
            // Right-side rim in a darkened accent, layered over the panel.
            var rimBrush = new SolidColorBrush(Color.FromRgb(
                (byte)(color.R*0.30), (byte)(color.G*0.30), (byte)(color.B*0.30)));
            rimBrush.Freeze();
            var rim = new Border {
                BorderBrush = rimBrush,
                BorderThickness = new Thickness(0,0,3,0),
                CornerRadius = new CornerRadius(7),
                Margin = new Thickness(0,0,1,0),
                IsHitTestVisible = false
            };

            // Rows, top to bottom: header, detail line, graph.
            var panel = new Grid();
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The chevron shows down when expanded and right when collapsed; SetCollapsed swaps
            // it.
            _chev = new TextBlock {
                Text = "▾", FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(0x82,0x89,0x93)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0,0,6,0)
            };

            var icon = MakeIcon(glyph, color);
            icon.Margin = new Thickness(0,0,8,0);
            // The icon glow tracks activity (see SmoothTick); it starts dark.
            _iconGlow = new System.Windows.Media.Effects.DropShadowEffect {
                Color = color, ShadowDepth = 0, Direction = 0,
                BlurRadius = 10, Opacity = 0 };
            icon.Effect = _iconGlow;

            var titleText = new TextBlock {
                Text = LetterSpace(title), Foreground = new SolidColorBrush(Color.FromRgb(0xd5,0xda,0xe0)),
                FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            var accentBright = new SolidColorBrush(color); accentBright.Freeze();
            _val = new TextBlock {
                FontSize = 15, FontWeight = FontWeights.Bold,
                Foreground = accentBright,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            // LastChildFill is off so the title keeps its own width and _val stays docked at the
            // right edge.
            var top = new DockPanel { LastChildFill = false };
            top.Children.Add(_chev); DockPanel.SetDock(_chev, Dock.Left);
            top.Children.Add(icon); DockPanel.SetDock(icon, Dock.Left);
            top.Children.Add(titleText); DockPanel.SetDock(titleText, Dock.Left);
            top.Children.Add(_val);  DockPanel.SetDock(_val,  Dock.Right);

            // Usage fill: width-proportional tint behind the header row.
            var fillGrad = new LinearGradientBrush { StartPoint = new Point(0,0), EndPoint = new Point(1,0) };
            fillGrad.GradientStops.Add(new GradientStop(Color.FromArgb(0x50, color.R, color.G, color.B), 0));
            fillGrad.GradientStops.Add(new GradientStop(Color.FromArgb(0x0e, color.R, color.G, color.B), 1));
            fillGrad.Freeze();

            // Starts as 1* and 0*; the fill stays hidden until the lane is collapsed and
            // UpdateFill sets real shares.
            _fCol  = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
            _spCol = new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) };
            var fillGrid = new Grid { IsHitTestVisible = false };
            fillGrid.ColumnDefinitions.Add(_fCol);
            fillGrid.ColumnDefinitions.Add(_spCol);
            _fill = new Border { Background = fillGrad,
                CornerRadius = new CornerRadius(6,3,3,6),
                Visibility = Visibility.Collapsed };
            Grid.SetColumn(_fill, 0);
            fillGrid.Children.Add(_fill);

            var topCell = new Grid();
            // fillGrid is added before the header row, so it draws behind it.
            topCell.Children.Add(fillGrid);
            topCell.Children.Add(top);
            Grid.SetRow(topCell, 0); panel.Children.Add(topCell);

            _sub = new TextBlock {
                FontSize = 10.5,
                Foreground = new SolidColorBrush(Color.FromRgb(0x82,0x89,0x93)),
                Margin = new Thickness(0,0,0,3),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetRow(_sub, 1); panel.Children.Add(_sub);

            // The negative margins cancel the inner border's 8 and 10 px side padding, so the
            // graph spans the panel edge to edge.
            _canvas = new GraphCanvas(color) {
                Height = 74,
                Margin = new Thickness(-8,0,-10,0)
            };
            Grid.SetRow(_canvas, 2); panel.Children.Add(_canvas);

            // Drag-to-move on the whole lane surface; the transparent
            // background makes the grid hit-testable everywhere.
            panel.Background = Brushes.Transparent;
            panel.Cursor = System.Windows.Input.Cursors.SizeAll;
            // Header presses set Handled, so this bubbling handler only sees presses on the detail
            // line and graph; any exception from DragMove is swallowed.
            panel.MouseLeftButtonDown += (s, e) => {
                try {
                    var ownWin = Window.GetWindow(this);
                    if (ownWin != null) ownWin.DragMove();
                } catch { }
            };

            // Header tap toggles the whole lane down to just the title bar;
            // dragging the header past the system threshold moves the window.
            top.Background = Brushes.Transparent;
            top.Cursor = System.Windows.Input.Cursors.Hand;
            var barHover = new SolidColorBrush(Color.FromArgb(0x28,0,0,0));
            barHover.Freeze();
            top.MouseEnter += (s,e) => top.Background = barHover;
            top.MouseLeave += (s,e) => top.Background = Brushes.Transparent;

            // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving at the header
            // even after the pointer leaves it.
            top.MouseLeftButtonDown += (s,e) => {
                e.Handled = true;
                _pressDown = true; _pressDrag = false;
                _pressAt = DateTime.Now;
                _pressPt = e.GetPosition(this);
                try { top.CaptureMouse(); } catch {}
            };
            top.MouseMove += (s,e) => {
                // Ignored unless a press is pending and not yet promoted; a button found released
                // ends the press without a toggle.
                if (!_pressDown || _pressDrag) return;
                if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) { _pressDown = false; return; }
                // After 500 ms any movement is ignored, so a long hold released later still counts
                // as a click and toggles.
                if ((DateTime.Now - _pressAt).TotalMilliseconds > 500) return; // drag-promotion window
                var d = e.GetPosition(this);
                // Movement under the system threshold on both axes still counts as a click.
                if (Math.Abs(d.X - _pressPt.X) < SystemParameters.MinimumHorizontalDragDistance &&
                    Math.Abs(d.Y - _pressPt.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                // Native move loop: it relies on OUR capture, so release first.
                _pressDrag = true;
                // Releasing capture fires LostMouseCapture, which clears _pressDown, so the later
                // mouse-up returns early and the lane does not toggle.
                try { top.ReleaseMouseCapture(); var ownWin = Window.GetWindow(this); if (ownWin != null) ownWin.DragMove(); } catch {}
            };
            top.MouseLeftButtonUp += (s,e) => {
                // A press already cancelled by lost capture or a released button ends here without
                // a toggle.
                if (!_pressDown) return;
                _pressDown = false;
                try { top.ReleaseMouseCapture(); } catch {}
                // A mouse-down with no drag on the header toggles the lane.
                if (!_pressDrag) Toggle();
            };
            // Any loss of capture cancels the pending press, so no toggle follows.
            top.LostMouseCapture += (s,e) => { _pressDown = false; };

            // Sweep and grain overlays span the whole lane behind its content;
            // they are not hit-testable.
            var sweepClip = new Border {
                Background = sweepBrush, CornerRadius = new CornerRadius(6),
                IsHitTestVisible = false };
            var fieldClip = new Border {
                Background = grainBrush, CornerRadius = new CornerRadius(6),
                IsHitTestVisible = false };
            // Later children draw on top: sweep first, grain over it, then the lane content above
            // both.
            var drift = new Grid();
            drift.Children.Add(sweepClip);
            drift.Children.Add(fieldClip);
            drift.Children.Add(panel);
            inner.Child = drift;

            var mount = new Grid();
            mount.Children.Add(inner);
            // The rim is added after the inner border, so it draws over the panel's right edge.
            mount.Children.Add(rim);
            outer.Child = mount;

            // Made once and attached or removed on hover rather than recreated.
            var glow = new System.Windows.Media.Effects.DropShadowEffect {
                Color = color, BlurRadius = 14, ShadowDepth = 0, Opacity = 0.55 };

            // Hover "promotes" the lane with a soft outer glow halo around the
            // whole panel.
            outer.MouseEnter += (s,e) => { outer.Effect = glow; };
            outer.MouseLeave += (s,e) => { outer.Effect = null; };

            // Order matters: UpdateTip returns early until BuildTip has set _tipTxt, and it reads
            // _canvas, which exists by now.
            BuildTip();
            UpdateTip();
            // The tooltip opens after a 2 s hover and stays for up to 15 s.
            ToolTipService.SetInitialShowDelay(this, 2000);
            ToolTipService.SetShowDuration(this, 15000);
            ToolTipService.SetBetweenShowDelay(this, 250);

            Content = outer;
        }

        /// <summary>
        /// Moves each channel the fraction f toward 255, for example R 100 with f 0.45 gives 100 +
        /// 155 * 0.45 = 169.75, truncated to 169.
        /// </summary>
        static Color Lighten(Color c, double f) =>
            Color.FromRgb((byte)(c.R + (255 - c.R) * f),
                          (byte)(c.G + (255 - c.G) * f),
                          (byte)(c.B + (255 - c.B) * f));

        void BuildTip()
        {
            var box = new Border {
                Background = new SolidColorBrush(Color.FromRgb(0x16, 0x19, 0x1f)),
                BorderBrush = Hairline, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 8, 12, 8) };
            var tb = new TextBlock {
                FontSize = 12.5,
                Foreground = new SolidColorBrush(_accentLight),
                TextTrimming = TextTrimming.CharacterEllipsis };
            // The box and its TextBlock are built once; UpdateTip later changes only the Text.
            box.Child = _tipTxt = tb;

            var tip = new ToolTip {
                Content = box,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Absolute,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Padding = new Thickness(0), HasDropShadow = false };
            // On open, the tip is placed in screen coordinates with its bottom edge 50 px above
            // the cursor; exceptions leave the offsets unchanged.
            tip.Opened += (s,e) => {
                try {
                    Point cur = PointToScreen(System.Windows.Input.Mouse.GetPosition(this));
                    double w = tip.ActualWidth, h = tip.ActualHeight;
                    double x = cur.X, y = cur.Y - 50;
                    double l = SystemParameters.VirtualScreenLeft, t = SystemParameters.VirtualScreenTop;
                    double r = l + SystemParameters.VirtualScreenWidth;
                    // If the top would rise past the virtual screen top, the tip is pinned so its
                    // top edge meets it.
                    if (y - h < t) y = t + h;
                    // Clamped to 6 px inside the right edge, then 6 px inside the left, so the
                    // left clamp wins when the tip is wider than the screen.
                    if (x + w > r) x = r - w - 6;
                    x = Math.Max(l + 6, x);
                    // Example: cursor at (1900, 300), tip 300 by 60 px, screens spanning 0 to 1920
                    // wide: y = 250, x clamps to 1614, giving offsets (1614, 190).
                    tip.HorizontalOffset = x; tip.VerticalOffset = y - h;
                } catch {}
            };
            ToolTip = tip;
        }

        void UpdateTip()
        {
            if (_tipTxt == null) return;
            double avg, hi, lo;
            _canvas.Stats(out avg, out hi, out lo);
            // An explicit unit wins even when empty; otherwise percent series get "%" and others
            // no suffix.
            string u = _lastUnit != null ? _lastUnit : (_lastPct ? "%" : "");
            // run info first (the thing a tooltip is for), then live numbers
            string head = string.IsNullOrEmpty(_tipInfo)
                ? (_tipTitle + "  -  " + (_val.Text ?? ""))
                : _tipInfo;
            // Format "0.#" gives at most one decimal and invariant culture keeps '.' as the
            // separator, for example 42.56 shows as 42.6 and 40 as 40.
            string text = head + "\n"
                + "Avg " + avg.ToString("0.#", CultureInfo.InvariantCulture) + u + "   "
                + "Peak " + hi.ToString("0.#", CultureInfo.InvariantCulture) + u + "   "
                + "Low " + lo.ToString("0.#", CultureInfo.InvariantCulture) + u;
            // Tip extra text takes the place of the detail line; the two never both appear.
            if (_lastTipExtra.Length > 0) text += "\n" + _lastTipExtra;
            else if (_sub.Text != null && _sub.Text.Length > 0) text += "\n" + _sub.Text;
            if (_lastTipTop.Length > 0) text += "\n" + _lastTipTop;
            _tipTxt.Text = text;
        }

        public void Push(Sample s)
        {
            // Null texts are shown as empty strings.
            _val.Text = s.ValueText ?? "";
            _sub.Text = s.SubText ?? "";
            // The canvas gets the value before UpdateTip runs, so the stats include this sample.
            _canvas.Push(s.GraphValue, s.IsPercent);
            _lastV = s.GraphValue; _lastPct = s.IsPercent;
            _lastUnit = s.Unit;
            _lastTipExtra = s.TipExtra ?? "";
            _lastTipTop = s.TipTop ?? "";
            // While expanded the fill is hidden; SetCollapsed refreshes it on collapse.
            if (_collapsed) UpdateFill();
            UpdateTip();
        }

        // 0..1 usage for icon aura + fill; unscaled series read against the
        // top of their own window.
        public double Activity()
        {
            // Percent series are measured against 100, others against the canvas's current MaxY,
            // for example 30 against a MaxY of 120 gives 0.25.
            double m = _lastPct ? 100.0 : _canvas.MaxY;
            // A nonpositive scale or NaN value gives 0; results are clamped, so 150% reads as 1.
            return m > 0 && !double.IsNaN(_lastV)
                   ? Math.Max(0.0, Math.Min(1.0, _lastV / m)) : 0.0;
        }

        void UpdateFill()
        {
            if (_fill == null) return;
            // Example: activity 0.3 sets the columns to 0.3* and 0.7*, so the fill covers 30% of
            // the header width.
            double f = Activity();
            _fCol.Width  = new GridLength(f, GridUnitType.Star);
            _spCol.Width = new GridLength(Math.Max(0.0, 1.0 - f), GridUnitType.Star);
        }

        void Toggle() => SetCollapsed(!_collapsed);

        public void SetCollapsed(bool collapsed)
        {
            // Setting the current state is a no-op, so _onToggle runs only on a real change.
            if (_collapsed == collapsed) return;
            _collapsed = collapsed;
            var vis = _collapsed ? Visibility.Collapsed : Visibility.Visible;
            _sub.Visibility    = vis;
            _canvas.Visibility = vis;
            _chev.Text = _collapsed ? "▸" : "▾";
            if (_fill != null) {
                // The fill shows only while collapsed, standing in for the hidden graph.
                _fill.Visibility = _collapsed ? Visibility.Visible : Visibility.Collapsed;
                if (_collapsed) UpdateFill();
            }
            if (_onToggle != null) _onToggle();   // widget re-fits window height
        }
        public bool Collapsed { get { return _collapsed; } }

        // Per-frame tween + glow easing so charts and headers glide instead
        // of stepping.
        public void SmoothTick()
        {
            _canvas.SmoothTick();
            if (_iconGlow != null)
            {
                // Activity-driven: nothing at light load, a soft kindling
                // once the lane passes 50%.
                double t = Activity();
                // Target is 0 up to 50% activity, then jumps to 0.10 and rises 0.8 per unit, for
                // example 0.75 gives 0.30 and 1.0 gives 0.50.
                double target = t <= 0.50 ? 0.0
                              : 0.10 + (t - 0.50) * 0.80;
                // Closes 16% of the remaining gap per tick, so from 0 toward 0.30 the glow goes
                // 0.048, then about 0.088.
                _glow += (target - _glow) * 0.16;
                // Snaps once within 0.002 so the opacity stops changing by ever smaller steps.
                if (Math.Abs(target - _glow) < 0.002) _glow = target;
                _iconGlow.Opacity = _glow;
            }
        }

        /// <summary>
        /// Read-only views of the last sample; ScaleMax reads the canvas's current MaxY.
        /// </summary>
        public double Value     { get { return _lastV; } }
        public bool   IsPercent { get { return _lastPct; } }
        public double ScaleMax  { get { return _canvas.MaxY; } }
    }
}
