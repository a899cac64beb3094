using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelbeRa
{
    /// <summary>
    /// Shows the picture (scaled down to fit the screen); the dragged rectangle becomes Selection
    /// in the picture's pixels and closes with OK. Escape cancels.
    /// </summary>
    public sealed class RegionForm : Form
    {
        public Rectangle Selection;
        readonly Bitmap image;
        readonly float scale;
        Point start, end;
        bool dragging;

        public RegionForm(Bitmap image)
        {
            this.image = image; Text = "Kaydedilecek alanı sürükleyerek seçin (Esc: vazgeç)"; Icon = Ui.AppIcon(); DoubleBuffered = true; KeyPreview = true;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
            var area = Screen.PrimaryScreen.WorkingArea;
            scale = Math.Min(1f, Math.Min((area.Width - 40f) / image.Width, (area.Height - 80f) / image.Height));
            ClientSize = new Size((int)(image.Width * scale), (int)(image.Height * scale));
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel; };
            MouseDown += (s, e) => { start = end = e.Location; dragging = true; };
            MouseMove += (s, e) => { if (dragging) { end = e.Location; Invalidate(); } };
            MouseUp += (s, e) =>
            {
                dragging = false;
                var chosen = Rectangle.Intersect(Rectangle.FromLTRB((int)(Math.Min(start.X, end.X) / scale), (int)(Math.Min(start.Y, end.Y) / scale), (int)(Math.Max(start.X, end.X) / scale), (int)(Math.Max(start.Y, end.Y) / scale)), new Rectangle(Point.Empty, image.Size));
                if (chosen.Width > 0 && chosen.Height > 0) { Selection = chosen; DialogResult = DialogResult.OK; }
            };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.DrawImage(image, ClientRectangle);
            if (dragging) using (var pen = new Pen(Color.OrangeRed, 2)) e.Graphics.DrawRectangle(pen, Rectangle.FromLTRB(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y), Math.Max(start.X, end.X), Math.Max(start.Y, end.Y)));
        }
    }
}
