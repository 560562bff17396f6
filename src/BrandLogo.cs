/*
 * Draws the logo into a new 32x32 bitmap: an arch-shaped white stroke with round caps, and a small
 * rounded square in the accent colour near its top right. The caller owns the returned bitmap and
 * must dispose it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Softpad {
    // The Softpad mark: a handle (stroke) with an accent dot end, drawn on 32x32.
    static class BrandLogo {
        public static Bitmap Render(Color accent) {
            var bmp = new Bitmap(32, 32);
            using (Graphics g = Graphics.FromImage(bmp))
            using (var p = new GraphicsPath())
            using (var pen = new Pen(Color.FromArgb(246, 243, 235), 4f))
            using (var dot = new SolidBrush(accent)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                pen.StartCap = pen.EndCap = LineCap.Round;
                // Handle, counterclockwise from the bottom.
                p.AddLine(8f, 24.8f, 8f, 15.2f);
                // With both control points at y=6 and both ends at 15.2, the curve's top lies at
                // 0.25*15.2 + 0.75*6 = 8.3.
                p.AddBezier(8f, 15.2f, 8f, 6f, 22.4f, 6f, 22.4f, 15.2f);
                p.AddLine(22.4f, 15.2f, 22.4f, 24.8f);
                g.DrawPath(pen, p);
                // Dot: a rounded square.
                using (var dotPath = new GraphicsPath()) {
                    // Four quarter arcs of radius 1.6 round the corners of the square spanning x
                    // 20.4-26.8, y 4.8-11.2; AddArc joins consecutive arcs with straight edges.
                    dotPath.AddArc(20.4f, 4.8f, 3.2f, 3.2f, 180, 90);
                    dotPath.AddArc(23.6f, 4.8f, 3.2f, 3.2f, 270, 90);
                    dotPath.AddArc(23.6f, 8.0f, 3.2f, 3.2f, 0, 90);
                    dotPath.AddArc(20.4f, 8.0f, 3.2f, 3.2f, 90, 90);
                    dotPath.CloseFigure();
                    g.FillPath(dot, dotPath);
                }
            }
            return bmp;
        }
    }
}
