using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GameLauncher.Src.UI.UserControls
{
    /// <summary>
    /// 
    /// BorderWidth指定边框线的粗细
    /// BorderColor指定边框线的颜色
    /// </summary>
    class LabelEx : Label
    {
        /// <summary>
        /// 指定边框线的粗细
        /// </summary>
        public int BorderWidth { get; set; } = 1;

        /// <summary>
        /// 指定边框线的颜色
        /// </summary>
        public Color BorderColor { get; set; } = ColorTranslator.FromHtml("#57770a");

        

      


        /// <summary>
        /// Draws the text as a path: the background is filled first, then the outline is stroked in
        /// BorderColor, then the glyphs are filled with ForeColor over the inner half of the
        /// stroke.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (var back = new SolidBrush(BackColor))
                g.FillRectangle(back, this.ClientRectangle);
            using (GraphicsPath gp = new GraphicsPath())
            using (Pen p = new Pen(BorderColor, BorderWidth))
            using (var format = new StringFormat())
            {
                // TextAlign holds one ContentAlignment flag. Masking it with the any* groups maps
                // its column to Alignment and its row to LineAlignment, so MiddleRight gives Far
                // and Center.
                if ((TextAlign & anyRight) != 0)
                    format.Alignment = StringAlignment.Far;
                else if ((TextAlign & anyCenter) != 0)
                    format.Alignment = StringAlignment.Center;
                else
                    format.Alignment = StringAlignment.Near;

                if ((TextAlign & anyBottom) != 0)
                    format.LineAlignment = StringAlignment.Far;
                else if ((TextAlign & anyMiddle) != 0)
                    format.LineAlignment = StringAlignment.Center;
                else
                    format.LineAlignment = StringAlignment.Near;

                gp.AddString(
                    this.Text,
                    this.Font.FontFamily, (int)this.Font.Style, this.Font.SizeInPoints * g.DpiY / 72f,
                    this.ClientRectangle,
                    format);

                g.SmoothingMode = SmoothingMode.HighQuality;
                g.DrawPath(p, gp);
                using (var fore = new SolidBrush(this.ForeColor))
                    g.FillPath(fore, gp);
            }
        }

        /// <summary>
        /// ContentAlignment values are distinct bit flags, so OR-ing one column's or one row's
        /// three values gives a mask that can be tested with &amp;.
        /// </summary>
        ContentAlignment anyRight = ContentAlignment.TopRight | ContentAlignment.MiddleRight | ContentAlignment.BottomRight;
        ContentAlignment anyBottom = ContentAlignment.BottomLeft | ContentAlignment.BottomCenter | ContentAlignment.BottomRight;
        ContentAlignment anyCenter = ContentAlignment.TopCenter | ContentAlignment.MiddleCenter | ContentAlignment.BottomCenter;
        ContentAlignment anyMiddle = ContentAlignment.MiddleLeft | ContentAlignment.MiddleCenter | ContentAlignment.MiddleRight;
    }
}
