/*
 * Paints a header panel background: a diagonal gradient, repeated slanted lines, two rings, and a
 * shield-shaped polygon with lettering near the right edge. Every right-side shape is positioned
 * from Width, so the artwork stays anchored to the right edge as the panel resizes.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace TelbeDex
{
    internal class HeroPanel : Panel
    {
        /// <summary>
        /// Double buffering stops the full repaint from flickering during resize.
        /// </summary>
        public HeroPanel() { DoubleBuffered = true; }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (ClientRectangle.Width > 0 && ClientRectangle.Height > 0)
                using (var brush = new LinearGradientBrush(ClientRectangle, Color.FromArgb(18, 52, 84), Color.FromArgb(6, 17, 31), 25F))
                    e.Graphics.FillRectangle(brush, ClientRectangle);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var linePen = new Pen(Color.FromArgb(32, 117, 174), 1F))
                for (int x = -500; x < Width + 400; x += 65) e.Graphics.DrawLine(linePen, x, Height, x + 500, 0);
            using (var circlePen = new Pen(Color.FromArgb(46, 149, 202), 2F))
                e.Graphics.DrawEllipse(circlePen, Width - 365, -80, 420, 420);
            using (var outerPen = new Pen(Color.FromArgb(37, 102, 148), 1F))
                e.Graphics.DrawEllipse(outerPen, Width - 385, -100, 460, 460);
            // The five points form a flat top narrowing to a point at the bottom. The fill is
            // drawn first, then the border, then the text on top.
            Point[] symbol = {new Point(Width - 275,60), new Point(Width - 145,60), new Point(Width - 160,155), new Point(Width - 210,195), new Point(Width - 260,155)};
            using (var fill = new SolidBrush(Color.FromArgb(22, 37, 53))) e.Graphics.FillPolygon(fill, symbol);
            using (var border = new Pen(Color.FromArgb(185, 146, 68), 2F)) e.Graphics.DrawPolygon(border, symbol);
            using (var font = new Font("Segoe UI", 36F, FontStyle.Bold))
            using (var text = new SolidBrush(Color.FromArgb(217, 185, 112)))
                e.Graphics.DrawString("JL", font, text, Width - 255, 84);
        }
    }
}
