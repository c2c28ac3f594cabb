using System;
using System.Windows;
using System.Windows.Media;

namespace Syvonex.Setup {
    /// <summary>The brand mark drawn as vectors at render size: a sky disc and a
    /// pink disc whose overlap is ink, ink outlines, a white arc and a white
    /// 4-point sparkle.</summary>
    public sealed class BrandMark : FrameworkElement {
        /// <summary>
        /// Frozen brushes are read-only and shared by every instance without change tracking.
        /// </summary>
        private static readonly Brush Ink = Frozen(new SolidColorBrush(Color.FromRgb(0x1b, 0x27, 0x38)));
        private static readonly Brush Sky = Frozen(new SolidColorBrush(Color.FromRgb(0x8f, 0xbb, 0xea)));
        private static readonly Brush Pink = Frozen(new SolidColorBrush(Color.FromRgb(0xf0, 0x8a, 0xb5)));
        private static readonly Brush White = Frozen(Brushes.White.Clone());

        private static Brush Frozen(Brush b) { b.Freeze(); return b; }

        public BrandMark() {
            SnapsToDevicePixels = false;
            Focusable = false;
            // Decoration only: it takes no focus and lets clicks pass through.
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext dc) {
            base.OnRender(dc);
            double w = RenderSize.Width, h = RenderSize.Height;
            // Nothing to draw until layout gives a size.
            if (w <= 0 || h <= 0) return;
            // The mark fits a 208x206 box centred on (128,129).
            const double gw = 208.0, gh = 206.0;
            // Uniform scale that fits the box both ways. Example: a 104x103 area gives s = 0.5.
            double s = Math.Min(w / gw, h / gh);
            // Pushed transforms compose, so a point is first moved by (-128,-129), then scaled,
            // then moved to the element centre.
            dc.PushTransform(new TranslateTransform(w / 2, h / 2));
            dc.PushTransform(new ScaleTransform(s, s));
            dc.PushTransform(new TranslateTransform(-128.0, -129.0));  // reference-mark centre

            Point blue = new Point(104, 106), pink = new Point(168, 166);
            dc.DrawEllipse(Sky, null, blue, 74, 74);
            dc.DrawEllipse(Pink, null, pink, 58, 58);
            // Drawing the pink disc again in ink inside the blue disc's clip colours only the
            // overlap.
            dc.PushClip(new EllipseGeometry(blue, 74, 74));
            dc.DrawEllipse(Ink, null, pink, 58, 58); // the overlap is ink
            dc.Pop();
            // Outlines come after the fills so the 12-wide stroke, 6 each side of the edge, sits
            // over both discs.
            Pen thick = new Pen(Ink, 12);            // ink outline
            dc.DrawEllipse(null, thick, blue, 74, 74);
            dc.DrawEllipse(null, thick, pink, 58, 58);

            // A white arc inside the blue disc and a white 4-point sparkle.
            StreamGeometry arc = new StreamGeometry();
            using (StreamGeometryContext c = arc.Open()) {
                c.BeginFigure(new Point(58.1, 98.7), false, false);
                c.ArcTo(new Point(96.7, 60.1), new Size(45.9, 45.9), 0, false,
                        SweepDirection.Clockwise, true, false);
            }
            Pen arcPen = new Pen(White, 9.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            dc.DrawGeometry(null, arcPen, arc);
            dc.DrawGeometry(White, null, Geometry.Parse(
                "M141.8,126.5 Q146,137.3 156.8,141.5 Q146,145.7 141.8,156.5 Q137.6,145.7 126.8,141.5 Q137.6,137.3 141.8,126.5 Z"));

            // Three pops for the three transforms, in reverse order.
            dc.Pop(); // translate -128,-129
            dc.Pop(); // scale
            dc.Pop(); // translate centre
        }
    }
}
