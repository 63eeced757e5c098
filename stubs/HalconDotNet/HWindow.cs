// Stand-in for the image library's display window and its Windows Forms control: draws what it
// is given into a picture that the control shows, and reports the mouse in image coordinates.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace HalconDotNet
{
    public class HWindowControl : Control
    {
        public HWindowControl()
        {
            DoubleBuffered = true;
            HalconWindow = new HWindow(this);
            HWindow.Flushed += Invalidate;
        }

        protected override void Dispose(bool disposing)
        {
            HWindow.Flushed -= Invalidate;
            base.Dispose(disposing);
        }

        public HWindow HalconWindow { get; }

        protected override void OnPaint(PaintEventArgs e) => e.Graphics.DrawImageUnscaled(HalconWindow.Canvas, 0, 0);

        protected override void OnResize(EventArgs e)
        {
            HalconWindow.Canvas = new Bitmap(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height));
            base.OnResize(e);
        }
    }

    public class HWindow : HHandle
    {
        /// <summary>Off while "flush_graphic" is "false": drawing then reaches the screen only when it is turned on again.</summary>
        static bool Flush = true;
        /// <summary>Raised when output is turned on again, so every window shows what was drawn meanwhile.</summary>
        internal static event Action Flushed;
        readonly HWindowControl control;
        internal Bitmap Canvas = new Bitmap(1, 1);
        /// <summary>The image part shown: first row, first column, last row, last column.</summary>
        internal double[] Part = { 0, 0, 479, 639 };
        Color color = Color.White;
        bool fill = true;
        float[] dash;

        internal HWindow(HWindowControl control) { this.control = control; }

        internal static void SetFlush(bool on)
        {
            Flush = on;
            if (on) Flushed?.Invoke();
        }

        public void ClearWindow() => Draw(g => g.Clear(Color.Black));

        public void GetPart(out HTuple row1, out HTuple column1, out HTuple row2, out HTuple column2)
        {
            row1 = Part[0]; column1 = Part[1]; row2 = Part[2]; column2 = Part[3];
        }

        public void SetPart(HTuple row1, HTuple column1, HTuple row2, HTuple column2) => Part = new double[] { row1, column1, row2, column2 };

        /// <summary>"fill" or "margin": regions filled or outlined.</summary>
        public void SetDraw(string mode) => fill = mode != "margin";

        public void SetColor(string colorName) => color = ColorTranslator.FromHtml(colorName);

        /// <summary>An empty tuple draws solid lines; otherwise alternating dash and gap lengths.</summary>
        public void SetLineStyle(HTuple style) => dash = style.Length >= 2 ? style.DArr.Select(v => (float)v).ToArray() : null;

        /// <summary>Images in gray, regions and contours in the current colour; nothing for an object not initialized.</summary>
        public void DispObj(HObject obj)
        {
            switch (obj?.Data)
            {
                case ImageData image:
                    Draw(g =>
                    {
                        g.InterpolationMode = InterpolationMode.NearestNeighbor;
                        PointF a = ToWindow(-0.5, -0.5), b = ToWindow(image.Height - 0.5, image.Width - 0.5);
                        g.DrawImage(image.View(), new RectangleF(a.X, a.Y, b.X - a.X, b.Y - a.Y));
                    });
                    break;
                case Runs region:
                    Draw(g =>
                    {
                        using (var brush = new SolidBrush(color))
                        {
                            void Pixels(int row, int begin, int end)
                            {
                                PointF a = ToWindow(row - 0.5, begin - 0.5), b = ToWindow(row + 0.5, end + 0.5);
                                g.FillRectangle(brush, a.X, a.Y, Math.Max(1, b.X - a.X), Math.Max(1, b.Y - a.Y));
                            }
                            foreach (Run run in region.Items)
                                if (fill)
                                    Pixels(run.R, run.B, run.E);
                                else
                                    for (int c = run.B; c <= run.E; c++)
                                        if (c == run.B || c == run.E || !region.Contains(run.R - 1, c) || !region.Contains(run.R + 1, c))
                                            Pixels(run.R, c, c);
                        }
                    });
                    break;
                case XldData xld:
                    Draw(g =>
                    {
                        using (var pen = new Pen(color))
                        {
                            if (dash != null) pen.DashPattern = dash;
                            foreach (double[][] contour in xld.Contours.Where(p => p.Length >= 2))
                                g.DrawLines(pen, contour.Select(p => ToWindow(p[0], p[1])).ToArray());
                        }
                    });
                    break;
            }
        }

        internal void DispCircle(double row, double column, double radius)
        {
            if (fill)
                DispObj(new HRegion(Runs.Circle(row, column, radius)));
            else
                DispObj(new HXLDCont(XldData.Circle(row, column, radius, 1)));
        }

        /// <summary>Mouse row and column in the image, and 1 while the left button is down.</summary>
        internal void GetMposition(out HTuple row, out HTuple column, out HTuple button)
        {
            Point p = control.PointToClient(Control.MousePosition);
            if (!control.ClientRectangle.Contains(p))
                throw new HalconException("mouse is outside the window");
            row = (int)Math.Round(Part[0] - 0.5 + (p.Y + 0.5) * (Part[2] - Part[0] + 1) / Canvas.Height);
            column = (int)Math.Round(Part[1] - 0.5 + (p.X + 0.5) * (Part[3] - Part[1] + 1) / Canvas.Width);
            button = (Control.MouseButtons & MouseButtons.Left) != 0 ? 1 : 0;
        }

        internal PointF ToWindow(double row, double column) =>
            new PointF((float)((column - Part[1] + 0.5) * Canvas.Width / (Part[3] - Part[1] + 1)),
                (float)((row - Part[0] + 0.5) * Canvas.Height / (Part[2] - Part[0] + 1)));

        void Draw(Action<Graphics> paint)
        {
            using (Graphics g = Graphics.FromImage(Canvas))
                paint(g);
            if (Flush) control.Invalidate();
        }
    }
}
