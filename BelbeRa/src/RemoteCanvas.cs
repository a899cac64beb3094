using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BelbeRa
{
    /// <summary>
    /// Shows the customer's screen and turns mouse and keys over it into input messages in the
    /// picture's own pixels.
    /// </summary>
    public sealed class RemoteCanvas : Control
    {
        public string Mode = "fit";
        public bool ViewOnly, Reconnecting;
        public int DisplayEpoch;
        public Action<Dictionary<string, object>> Input;
        public Bitmap Image { get; private set; }

        public RemoteCanvas() { DoubleBuffered = true; BackColor = Color.FromArgb(32, 32, 32); TabStop = true; }

        public void SetImage(Bitmap image) { var old = Image; Image = image; if (old != null) old.Dispose(); Invalidate(); }

        Rectangle Area()
        {
            if (Mode == "stretch") return ClientRectangle;
            if (Mode == "original") return new Rectangle(0, 0, Image.Width, Image.Height);
            float scale = Math.Min((float)Width / Image.Width, (float)Height / Image.Height);
            int width = (int)(Image.Width * scale), height = (int)(Image.Height * scale);
            return new Rectangle((Width - width) / 2, (Height - height) / 2, width, height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Image != null) e.Graphics.DrawImage(Image, Area());
            if (Reconnecting) using (var shade = new SolidBrush(Color.FromArgb(160, 0, 0, 0))) { e.Graphics.FillRectangle(shade, ClientRectangle); TextRenderer.DrawText(e.Graphics, "Bağlantı koptu, yeniden bağlanılıyor…", Font, ClientRectangle, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); }
        }

        void Mouse(string action, MouseEventArgs e)
        {
            if (ViewOnly || Image == null || Input == null) return;
            var area = Area();
            if (!area.Contains(e.Location) && action != "up") return;
            int x = (e.X - area.X) * Image.Width / Math.Max(1, area.Width), y = (e.Y - area.Y) * Image.Height / Math.Max(1, area.Height);
            Input(Json.Map("type", "mouse", "action", action, "button", e.Button == MouseButtons.Right ? "right" : e.Button == MouseButtons.Middle ? "middle" : "left", "x", x, "y", y, "w", Image.Width, "h", Image.Height, "delta", e.Delta, "epoch", DisplayEpoch));
        }

        void Key(KeyEventArgs e, bool down)
        {
            if (ViewOnly || Input == null) return;
            Input(Json.Map("type", "key", "key", (int)e.KeyCode, "down", down, "epoch", DisplayEpoch));
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e) { Mouse("move", e); }
        protected override void OnMouseDown(MouseEventArgs e) { Focus(); Mouse("down", e); }
        protected override void OnMouseUp(MouseEventArgs e) { Mouse("up", e); }
        protected override void OnMouseWheel(MouseEventArgs e) { Mouse("wheel", e); }
        protected override void OnKeyDown(KeyEventArgs e) { Key(e, true); }
        protected override void OnKeyUp(KeyEventArgs e) { Key(e, false); }
        protected override bool IsInputKey(Keys key) { return true; }
    }
}
