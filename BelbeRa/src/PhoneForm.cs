using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BelbeRa
{
    /// <summary>
    /// The technician's phone window: the phone's state, the devices adb sees and the messages.
    /// </summary>
    public sealed class PhoneForm : Form
    {
        readonly SupportEngine engine;
        readonly Label state = new Label { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8), Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
        readonly ListBox devices = new ListBox { Dock = DockStyle.Fill };
        readonly TextBox messages = new TextBox { Dock = DockStyle.Bottom, Height = 110, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

        public PhoneForm(SupportEngine engine)
        {
            this.engine = engine; Text = "Telefon — Valvitor Uzaktan Destek"; Icon = Ui.AppIcon(); Font = new Font("Segoe UI", 9f); ClientSize = new Size(480, 330);
            Controls.Add(devices); Controls.Add(messages); Controls.Add(state);
            Action<string, Dictionary<string, object>> changed = (kind, m) => { if (kind == "usb-status" || kind == "usb-offer") Ui.Post(this, () => Show(kind, m)); };
            engine.Changed += changed;
            FormClosed += (s, e) => engine.Changed -= changed;
        }

        void Show(string kind, Dictionary<string, object> m)
        {
            Report(kind == "usb-offer" ? "Müşteri telefonu hazır: " + Json.S(m, "name") : Json.S(m, "text"));
            object list;
            if (m.TryGetValue("devices", out list)) { devices.Items.Clear(); devices.Items.AddRange((object[])list); }
        }

        void Report(string text) { state.Text = text; messages.AppendText(text + Environment.NewLine); }

        public void ConnectPhone() { Report("Telefon bağlanıyor…"); Ui.Run(engine.ConnectPhone, Report); }
        public void ConnectFastPhone() { Report("Hızlı ADB hazırlanıyor…"); Ui.Run(engine.ConnectFastPhone, Report); }
    }
}
