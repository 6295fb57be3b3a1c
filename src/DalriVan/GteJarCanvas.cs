/*
 * Drops queued file strings one at a time into a GteJarSim and draws its items inside a glass jar,
 * with a count of items that are not dying. The constructor hooks a per-frame handler only while
 * the element is loaded. Each frame the handler advances a counter, releases one queued entry
 * every fifth frame, steps the simulation and asks for a repaint while anything remains. OnRender
 * scales the simulation's fixed W × H space to the control. It draws items clipped to the jar
 * interior, then the glass, lid and highlights, then overflow items on top. Pens, brushes and
 * geometries are built once and frozen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DalriVan
{
    /// <summary>Gift jar rendering. Queued gifts are dropped into the simulation one at a time.</summary>
    public class GteJarCanvas : FrameworkElement
    {
        private readonly GteJarSim sim = new GteJarSim();
        /// <summary>
        /// Pending entries that the Rendering handler has not yet passed to the simulation; Queue
        /// caps this at 600.
        /// </summary>
        private readonly Queue<string> queue = new Queue<string>();
        /// <summary>
        /// Frame counter; only its remainder modulo 5 is used, to pace releases from the queue.
        /// </summary>
        private int tick;
        public double Scale = 1;
        public GteJarCanvas()
        {
            EventHandler tickHandler = (s, e) =>
            {
                tick++;
                // With the five-frame stride, ten queued entries enter over about fifty frames
                // rather than all in one frame.
                if (queue.Count > 0 && tick % 5 == 0) sim.Add(queue.Dequeue());
                // When the simulation and the queue are both empty, stepping and repainting stop,
                // so an idle jar costs only the counter increment.
                if (sim.Items.Count > 0 || queue.Count > 0) { sim.Step(); InvalidateVisual(); }
            };
            // Subscribing on Loaded and unsubscribing on Unloaded keeps the static Rendering event
            // from holding this element and stepping it while it is off screen.
            Loaded += (s, e) => CompositionTarget.Rendering += tickHandler;
            Unloaded += (s, e) => CompositionTarget.Rendering -= tickHandler;
        }
        /// <summary>
        /// Entries beyond 600 pending are silently dropped.
        /// </summary>
        public void Queue(string file) { if (queue.Count < 600) queue.Enqueue(file); }
        public void Clear() { sim.Clear(); queue.Clear(); InvalidateVisual(); }
        /// <summary>
        /// Draws one item as a 32-unit image centred on x, y and rotated by rot degrees about that
        /// point, or as a pink circle of radius 12 when GteData.Image returns null. Opacity is
        /// pushed only when alpha is below 1 and is clamped at 0, and the pops undo the pushes in
        /// reverse order.
        /// </summary>
        private void Gift(DrawingContext dc, GteJarSim.Item q)
        {
            BitmapImage img = GteData.Image(q.img);
            bool faded = q.alpha < 1;
            if (faded) dc.PushOpacity(Math.Max(0, q.alpha));
            dc.PushTransform(new RotateTransform(q.rot, q.x, q.y));
            if (img != null) dc.DrawImage(img, new Rect(q.x - 16, q.y - 16, 32, 32));
            else dc.DrawEllipse(Brushes.HotPink, null, new Point(q.x, q.y), 12, 12);
            dc.Pop();
            if (faded) dc.Pop();
        }
        protected override void OnRender(DrawingContext dc)
        {
            double W = ActualWidth, H = ActualHeight;
            // Controls smaller than 10 pixels in either dimension draw nothing.
            if (W < 10 || H < 10) return;
            // A transparent fill over the whole area makes the element hit-testable across its
            // full bounds.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, W, H));
            // full is the largest uniform scale at which the simulation's W × H fits. For example,
            // a control twice the simulation's width but equal in height gives full = 1. Scale
            // then shrinks or grows that.
            double full = Math.Min(W / GteJarSim.W, H / GteJarSim.H), s = full * Scale;
            // The scale is applied first; the translation then centres the jar horizontally and
            // puts its bottom on the control's bottom edge.
            TransformGroup transform = new TransformGroup(); transform.Children.Add(new ScaleTransform(s, s)); transform.Children.Add(new TranslateTransform((W - GteJarSim.W * s) / 2, H - GteJarSim.H * s));
            dc.PushTransform(transform);
            // The clip covers everything above y 322 and, below it, the jar interior between x 154
            // and 346 down to y 555. Items that have not overflowed therefore vanish behind the
            // glass walls. The Pop after the loop removes only this clip.
            dc.PushClip(Clip);
            foreach (var q in sim.Items) if (!q.overflow) Gift(dc, q);
            dc.Pop();
            dc.DrawGeometry(BodyFill, null, Body);
            dc.DrawGeometry(null, BodyPen, Body);
            dc.DrawGeometry(null, FloorPen, FloorLine);
            dc.DrawGeometry(LidFill, LidPen, Lid);
            // Math.Floor(28.0 / 3) is 9, so two stripes are drawn at y 303 and 312 across the lid,
            // which spans y 294 to 322.
            for (int i = 1; i < 3; i++) { double y = 294 + i * Math.Floor(28.0 / 3); dc.DrawLine(StripePen, new Point(163, y), new Point(337, y)); }
            dc.DrawGeometry(null, ShinePen1, Shine1);
            dc.DrawGeometry(null, ShinePen2, Shine2);
            // Overflow items are drawn after the glass and outside the clip, so they appear in
            // front of the jar.
            foreach (var q in sim.Items) if (q.overflow) Gift(dc, q);
            dc.Pop();
            // This is drawn after the transform is popped, so it is in control pixels, centred 4
            // pixels below the top.
            FormattedText count = new FormattedText("🎁 " + sim.Items.Count(p => !p.dying), CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Black, FontStretches.Normal), 16, Brushes.White);
            dc.DrawText(count, new Point((W - count.Width) / 2, 4));
        }
        /// <summary>
        /// The jar outline: a neck from x 164 to 336 at y 322, rounded shoulders out to walls at x
        /// 143 and 357, and rounded corners into a floor at y 570.
        /// </summary>
        static readonly Geometry Body = Geo(string.Format(CultureInfo.InvariantCulture, "M{0},{1} Q{2},{3} {2},{4} L{2},{5} Q{2},{6} {7},{6} L{8},{6} Q{9},{6} {9},{5} L{9},{4} Q{9},{3} {10},{1} Z", 164, 290 + 32, 140 + 3, 290 + 32 + 10, 290 + 32 + 40, 570 - 35, 570, 140 + 35, 360 - 35, 360 - 3, 336));
        static readonly Geometry Clip = Geo(string.Format(CultureInfo.InvariantCulture, "M-500,-2000 L1000,-2000 L1000,{0} L{1},{2} L{1},{3} Q{1},{4} {5},{4} L{6},{4} Q{7},{4} {7},{3} L{7},{2} L-500,{0} Z", 290 + 32, 360 - 14, 290 + 45, 570 - 24, 570 - 15, 360 - 35, 140 + 35, 140 + 14));
        static readonly Geometry FloorLine = Geo(string.Format(CultureInfo.InvariantCulture, "M{0},{1} Q{2},{3} {4},{1}", 140 + 14, 570 - 18, 250, 570 - 10, 360 - 14));
        /// <summary>
        /// The lid is 178 wide and 28 tall at (161, 294), overhanging the neck by 3 on each side.
        /// </summary>
        static readonly Geometry Lid = new RectangleGeometry(new Rect(164 - 3, 290 + 4, 336 - 164 + 6, 32 - 4), 5, 5);
        static readonly Geometry Shine1 = Geo(string.Format(CultureInfo.InvariantCulture, "M{0},{1} Q{2},{3} {4},{5}", 140 + 18, 290 + 32 + 25, 140 + 22, 290 + 32 + 100, 140 + 19, 570 - 45));
        static readonly Geometry Shine2 = Geo(string.Format(CultureInfo.InvariantCulture, "M{0},{1} Q{2},{3} {4},{5}", 360 - 18, 290 + 32 + 30, 360 - 20, 290 + 32 + 80, 360 - 19, 290 + 32 + 130));
        /// <summary>
        /// Both are assigned in the static constructor because their gradients need several steps
        /// to build.
        /// </summary>
        static readonly Brush BodyFill; static readonly Brush LidFill;
        static readonly Pen BodyPen = MakePen(Argb(195, 215, 235, 255), 2.5, false);
        static readonly Pen FloorPen = MakePen(Argb(130, 235, 245, 255), 1.5, false);
        static readonly Pen LidPen = MakePen(Argb(150, 145, 150, 155), 2, false);
        static readonly Pen StripePen = MakePen(Argb(120, 125, 130, 135), 1.5, false);
        static readonly Pen ShinePen1 = MakePen(Argb(140, 255, 255, 255), 6, true);
        static readonly Pen ShinePen2 = MakePen(Argb(90, 255, 255, 255), 3, true);
        static Color Argb(byte a, byte r, byte g, byte b) { return Color.FromArgb(a, r, g, b); }
        static Geometry Geo(string d) { Geometry g = Geometry.Parse(d); g.Freeze(); return g; }
        static Pen MakePen(Color c, double w, bool round)
        {
            Pen p = new Pen(new SolidColorBrush(c), w);
            if (round) { p.StartLineCap = PenLineCap.Round; p.EndLineCap = PenLineCap.Round; }
            p.Freeze(); return p;
        }
        static GteJarCanvas()
        {
            // Lid is the only geometry not built through Geo, so it is frozen here. Static field
            // initializers have already run before this body.
            Lid.Freeze();
            LinearGradientBrush bodyFill = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            // Each pair is an offset percent and an alpha. Alpha falls from 120 at both edges to 5
            // at the centre, so the glass is densest at its sides.
            int[][] stops = { new[] { 0, 120 }, new[] { 10, 50 }, new[] { 30, 15 }, new[] { 50, 5 }, new[] { 70, 15 }, new[] { 90, 50 }, new[] { 100, 120 } };
            foreach (int[] s in stops) bodyFill.GradientStops.Add(new GradientStop(Argb((byte)s[1], 230, 245, 255), s[0] / 100.0));
            bodyFill.Freeze(); BodyFill = bodyFill;
            LinearGradientBrush lidFill = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            lidFill.GradientStops.Add(new GradientStop(Argb(140, 195, 200, 205), 0));
            lidFill.GradientStops.Add(new GradientStop(Argb(160, 245, 248, 250), 0.4));
            lidFill.GradientStops.Add(new GradientStop(Argb(140, 165, 170, 175), 1));
            lidFill.Freeze(); LidFill = lidFill;
        }
    }
}
