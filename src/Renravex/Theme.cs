/*
 * Supplies the shared look for owner-drawn controls: a fixed dark palette, fonts built from the
 * embedded Khmer family with a system fallback, rounded-rectangle paths, progress bars,
 * single-line text, and a vector logo and icons. Every drawing method takes the caller's Graphics
 * and draws at the given position. Round is the building block that FillRound and Progress use.
 * Logo and Icon draw their shapes on a fixed design grid and scale it, saving and restoring the
 * Graphics state so the caller's transform and smoothing are left unchanged.
 */
namespace Renravex
{
    using System;
    using System.Windows.Forms;
    using System.Drawing;
    using System.Drawing.Drawing2D;

    // -----------------------------------------------------------------
    // Dark green – orange look: dark green page colours, rounded shapes,
    // a logo of two dots joined by a smile, and rounded progress bars
    // running from mint to orange.
    // -----------------------------------------------------------------
    static class Theme
    {
	        /// <summary>
	        /// Background shades grow lighter from Back through Panel, Raised and Hover; Line is
	        /// for borders, Ink and Muted are for text, and Green, Mint, Orange and Red are accents
	        /// for the logo and the progress bars.
	        /// </summary>
	        public static readonly Color Back   = Color.FromArgb(13, 24, 21);
	        public static readonly Color Panel  = Color.FromArgb(19, 34, 30);
	        public static readonly Color Raised = Color.FromArgb(28, 48, 42);
	        public static readonly Color Hover  = Color.FromArgb(36, 61, 53);
	        public static readonly Color Line   = Color.FromArgb(40, 62, 55);
	        public static readonly Color Ink    = Color.FromArgb(232, 242, 238);
	        public static readonly Color Muted  = Color.FromArgb(142, 168, 159);
	        public static readonly Color Green  = Color.FromArgb(12, 121, 98);
	        public static readonly Color Mint   = Color.FromArgb(46, 190, 155);
	        public static readonly Color Orange = Color.FromArgb(241, 166, 49);
	        public static readonly Color Red    = Color.FromArgb(232, 100, 96);

        /// <summary>
        /// Each call returns a new Font that the caller owns. It uses the embedded family when
        /// Fonts loaded one, and the fallback name when none loaded or the family cannot supply the
        /// style, because the constructor then throws and the catch falls through.
        /// </summary>
        public static Font Font(float size, FontStyle style = FontStyle.Regular)
        {
            FontFamily f = Fonts.Family;
            if (f != null)
            {
                try { return new Font(f, size, style); }
                catch (Exception) { }
            }
            // The Khmer font could not be loaded — an ordinary system Khmer font, or at the
            // very least Segoe UI, so the screen still draws instead of failing to start.
            return new Font(Fonts.Fallback, size, style);
        }

        /// <summary>
        /// Traces four quarter-circle arcs of diameter twice the radius, clockwise from the
        /// top-left corner; the path itself joins them with the straight edges. For a 100 by 20
        /// rectangle with radius 10, the ends become full semicircles and the shape is a pill.
        /// </summary>
        public static GraphicsPath Round(RectangleF r, float radius)
        {
            float d = radius * 2f;
            GraphicsPath p = new GraphicsPath();
            p.AddArc(r.X, r.Y, d, d, 180f, 90f);
            p.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            p.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            p.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            p.CloseFigure();
            return p;
        }

        /// <summary>
        /// Path and brush are both disposed after one fill, so nothing is kept between calls.
        /// </summary>
        public static void FillRound(Graphics g, Color c, RectangleF r, float radius)
        {
            using (GraphicsPath p = Round(r, radius))
            using (SolidBrush b = new SolidBrush(c))
            {
                g.FillPath(b, p);
            }
        }

        // Mint-to-orange progress bar on a dark track; failed downloads go red.
        public static void Progress(Graphics g, RectangleF r, int percent, bool failed)
        {
            // The track is a pill as wide as the whole bar, with a radius of half its height.
            FillRound(g, Raised, r, r.Height / 2f);
            // Percent is clamped to 0..100. For a bar 200 wide and 8 high, 3 percent gives a fill
            // 6 wide, which is less than the height, so only the track shows.
            float w = r.Width * Math.Max(0, Math.Min(100, percent)) / 100f;
            if (w < r.Height)
            {
                return; // too short to draw as a pill
            }
            // The gradient spans the whole track rather than the fill alone, so a half-full bar
            // ends at the middle colour and only a full bar reaches orange; it is one pixel wider
            // on each side so the fill's edges fall inside it.
            using (GraphicsPath p = Round(new RectangleF(r.X, r.Y, w, r.Height), r.Height / 2f))
            using (Brush b = failed
                ? (Brush)new SolidBrush(Red)
                : new LinearGradientBrush(new RectangleF(r.X - 1, r.Y, r.Width + 2, r.Height),
                                          Mint, Orange, 0f))
            {
                g.FillPath(b, p);
            }
        }

        // Single-line text drawn with TextRenderer, which uses the Windows text
        // engine and so shapes Khmer correctly.
        public static void Text(Graphics g, string text, Font font, Rectangle r,
                                Color color, TextFormatFlags extra = TextFormatFlags.Default)
        {
            // EndEllipsis shortens text that is too long, NoPrefix keeps ampersands literal, and
            // extra adds flags such as alignment; null text is drawn as an empty string.
            TextRenderer.DrawText(g, text ?? "", font, r, color,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | extra);
        }

        // The logo: a white and an orange dot joined by a smile on a green
        // rounded square.
        public static void Logo(Graphics g, float x, float y, float size)
        {
            // The design lives in a 184-unit square whose corner is at (8, 8). The transforms move
            // that corner to (x, y) and scale 184 units to size, so a size of 46 draws the logo at
            // a quarter of its design size.
            GraphicsState st = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TranslateTransform(x, y);
            g.ScaleTransform(size / 184f, size / 184f);
            g.TranslateTransform(-8f, -8f);

            // The corner radius is a quarter of the square's side, and it scales with the logo.
            FillRound(g, Green, new RectangleF(8f, 8f, 184f, 184f), 46f);
            g.FillEllipse(Brushes.White, 43, 60, 46, 46);
            using (SolidBrush b = new SolidBrush(Orange))
            {
                g.FillEllipse(b, 95, 60, 46, 46);
            }
            using (Pen p = new Pen(Color.White, 11f))
            {
                p.StartCap = p.EndCap = LineCap.Round;
                // The smile is a symmetric curve below and between the two dots, with rounded
                // ends.
                g.DrawBezier(p, 58f, 132f, 86f, 152f, 114f, 152f, 142f, 132f);
            }
            g.Restore(st);
        }

        /// <summary>
        /// Draws a named outline icon on a 20-unit grid scaled to size, so the 1.6-unit stroke is
        /// 1.6 pixels at size 20 and 2.4 at size 30. The brush is used only for the solid dots in
        /// help and image, and an unknown name draws a plain circle.
        /// </summary>
        public static void Icon(Graphics g, string name, float x, float y, float size, Color color)
        {
            GraphicsState st = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TranslateTransform(x, y);
            g.ScaleTransform(size / 20f, size / 20f);
            using (Pen p = new Pen(color, 1.6f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (SolidBrush b = new SolidBrush(color))
            {
                switch (name)
                {
                    case "add":
                        g.DrawLine(p, 10, 4, 10, 16);
                        g.DrawLine(p, 4, 10, 16, 10);
                        break;
                    case "play":
                        g.DrawPolygon(p, new PointF[] {
                            new PointF(6f, 4f), new PointF(16f, 10f), new PointF(6f, 16f) });
                        break;
                    case "stop":
                        g.DrawRectangle(p, 5, 5, 10, 10);
                        break;
                    // A square with an offset corner outline behind it, shown as a second stacked
                    // square.
                    case "stopall":
                        g.DrawRectangle(p, 3, 7, 10, 10);
                        g.DrawLines(p, new PointF[] {
                            new PointF(7f, 4f), new PointF(16f, 4f), new PointF(16f, 13f) });
                        break;
                    case "delete":
                        g.DrawLine(p, 4, 5, 16, 5);
                        g.DrawLine(p, 8, 3, 12, 3);
                        g.DrawLines(p, new PointF[] {
                            new PointF(5.5f, 5f), new PointF(6.5f, 17f),
                            new PointF(13.5f, 17f), new PointF(14.5f, 5f) });
                        break;
                    case "options":
                        g.DrawEllipse(p, 7, 7, 6, 6);
                        // Eight short spokes 45 degrees apart, running from radius 6 to 8 around
                        // the centre (10, 10), form the gear teeth.
                        for (int i = 0; i < 8; i++)
                        {
                            double a = i * Math.PI / 4;
                            g.DrawLine(p,
                                10f + 6f * (float)Math.Cos(a), 10f + 6f * (float)Math.Sin(a),
                                10f + 8f * (float)Math.Cos(a), 10f + 8f * (float)Math.Sin(a));
                        }
                        break;
                    // Like stopall, but the back outline is a full frame reaching down to y 13.
                    case "queue":
                        g.DrawRectangle(p, 3, 7, 10, 10);
                        g.DrawLines(p, new PointF[] {
                            new PointF(7f, 7f), new PointF(7f, 3f),
                            new PointF(17f, 3f), new PointF(17f, 13f), new PointF(13f, 13f) });
                        break;
                    case "clock":
                        g.DrawEllipse(p, 3, 3, 14, 14);
                        g.DrawLines(p, new PointF[] {
                            new PointF(10f, 6f), new PointF(10f, 10f), new PointF(13f, 12f) });
                        break;
                    case "help":
                        g.DrawEllipse(p, 3, 3, 14, 14);
                        g.DrawLine(p, 10, 9, 10, 14);
                        g.FillEllipse(b, 9f, 5.5f, 2f, 2f);
                        break;
                    case "folder":
                        g.DrawPolygon(p, new PointF[] {
                            new PointF(3f, 5f), new PointF(8f, 5f), new PointF(10f, 7f),
                            new PointF(17f, 7f), new PointF(17f, 16f), new PointF(3f, 16f) });
                        break;
                    case "all":
                        g.DrawRectangle(p,  3,  3, 6, 6);
                        g.DrawRectangle(p, 11,  3, 6, 6);
                        g.DrawRectangle(p,  3, 11, 6, 6);
                        g.DrawRectangle(p, 11, 11, 6, 6);
                        break;
                    case "video":
                        g.DrawRectangle(p, 3, 5, 10, 10);
                        g.DrawPolygon(p, new PointF[] {
                            new PointF(13f, 9f), new PointF(17f, 6f), new PointF(17f, 14f), new PointF(13f, 11f) });
                        break;
                    case "music":
                        g.DrawEllipse(p, 4, 12, 4, 4);
                        g.DrawEllipse(p, 12, 10, 4, 4);
                        g.DrawLines(p, new PointF[] {
                            new PointF(8f, 14f), new PointF(8f, 5f), new PointF(16f, 3f), new PointF(16f, 12f) });
                        break;
                    case "image":
                        g.DrawRectangle(p, 3, 4, 14, 12);
                        g.DrawLines(p, new PointF[] {
                            new PointF(4f, 14f), new PointF(8f, 10f), new PointF(11f, 13f),
                            new PointF(13f, 11f), new PointF(16f, 14f) });
                        g.FillEllipse(b, 12f, 6f, 2.5f, 2.5f);
                        break;
                    case "document":
                        g.DrawPolygon(p, new PointF[] {
                            new PointF(5f, 3f), new PointF(12f, 3f), new PointF(15f, 6f),
                            new PointF(15f, 17f), new PointF(5f, 17f) });
                        g.DrawLine(p, 8, 9, 12, 9);
                        g.DrawLine(p, 8, 12, 12, 12);
                        break;
                    case "program":
                        g.DrawRectangle(p, 3, 4, 14, 12);
                        g.DrawLine(p, 3, 8, 17, 8);
                        break;
                    case "archive":
                        g.DrawRectangle(p, 4, 3, 12, 14);
                        // Zipper marks at y 4, 7 and 10, each one unit long, above a small pull
                        // tab.
                        for (int i = 4; i < 12; i += 3) { g.DrawLine(p, 10, i, 10, i + 1); }
                        g.DrawRectangle(p, 8.5f, 13f, 3f, 2f);
                        break;
                    case "search":
                        g.DrawEllipse(p, 4, 4, 9, 9);
                        g.DrawLine(p, 12, 12, 16, 16);
                        break;
                    case "done":
                        g.DrawLines(p, new PointF[] {
                            new PointF(4f, 10f), new PointF(8.5f, 14.5f), new PointF(16f, 6f) });
                        break;
                    case "spark":
                        // An eight-point star whose long points reach 2.5 units from the edges and
                        // whose inner points sit 2 units from the centre.
                        g.DrawPolygon(p, new PointF[] {
                            new PointF(10f, 2.5f), new PointF(12f, 8f), new PointF(17.5f, 10f),
                            new PointF(12f, 12f), new PointF(10f, 17.5f), new PointF(8f, 12f),
                            new PointF(2.5f, 10f), new PointF(8f, 8f) });
                        break;
                    default:
                        g.DrawEllipse(p, 4, 4, 12, 12);
                        break;
                }
            }
            g.Restore(st);
        }
    }
}
