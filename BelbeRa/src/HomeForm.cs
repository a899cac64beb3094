using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BelbeRa
{
    public sealed class HomeForm : Form
    {
        public readonly SupportEngine Engine;
        private readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 28, Padding = new Padding(8, 6, 8, 0), BackColor = Color.FromArgb(240, 240, 240) };
        private readonly Panel customer = new Panel { Dock = DockStyle.Fill, Visible = false, Padding = new Padding(12) };
        private readonly RichTextBox log = new RichTextBox { ReadOnly = true, Dock = DockStyle.Fill };
        private ControlForm control;

        public HomeForm(SupportEngine engine)
        {
            Engine = engine; Text = "Valvitor Uzaktan Destek"; Icon = Ui.AppIcon(); Font = new Font("Segoe UI", 9f); ClientSize = new Size(720, 420); StartPosition = FormStartPosition.CenterScreen;
            var menu = new MenuStrip();
            var settings = new ToolStripMenuItem("Ayarlar");
            settings.DropDownItems.Add("Kalıcı erişim ve otomatik bağlantı…", null, (s, e) => { using (var form = new AccessSetupForm(Engine.Config)) form.ShowDialog(this); });
            settings.DropDownItems.Add("Valvitor İletişim web sitesi", null, (s, e) => { try { BrandLinks.OpenWebsite(); } catch (Exception ex) { ShowError(ex.Message); } });
            menu.Items.Add(settings);
            var home = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
            home.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); home.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            var own = new GroupBox { Text = "Bu bilgisayar", Dock = DockStyle.Fill };
            own.Controls.Add(new Label { Text = "ID\n" + Engine.Config.Id + "\n\nŞifre\n" + Engine.Password, Font = new Font(Font.FontFamily, 14f, FontStyle.Bold), Location = new Point(16, 28), Size = new Size(300, 150) });
            own.Controls.Add(new Label { Text = "Destek alacaksanız bu ID ve şifreyi teknisyene okuyun.", Location = new Point(16, 190), Size = new Size(300, 40) });
            var remote = new GroupBox { Text = "Uzak bilgisayara bağlan", Dock = DockStyle.Fill };
            var id = new TextBox { Location = new Point(16, 50), Width = 290 }; var password = new TextBox { Location = new Point(16, 104), Width = 290, UseSystemPasswordChar = true };
            var connect = Ui.Button("Bağlan"); connect.SetBounds(16, 145, 140, 32);
            connect.Click += (s, e) => { status.Text = "Bağlanılıyor…"; Ui.Run(() => Engine.Connect(id.Text, password.Text), ShowError); };
            var paste = Ui.Button("Yapıştır ve bağlan"); paste.SetBounds(166, 145, 140, 32);
            paste.Click += (s, e) => { status.Text = "Bağlanılıyor…"; Ui.Run(() => Engine.ConnectLink(Clipboard.GetText()), ShowError); };
            remote.Controls.AddRange(new Control[] { new Label { Text = "Karşı bilgisayarın ID’si", Location = new Point(16, 28), AutoSize = true }, id, new Label { Text = "Şifre", Location = new Point(16, 82), AutoSize = true }, password, connect, paste });
            home.Controls.Add(own, 0, 0); home.Controls.Add(remote, 1, 0);
            // The customer's side of a running session: chat, files and the way out.
            var input = new TextBox { Dock = DockStyle.Fill };
            var send = Ui.Button("Gönder"); send.Dock = DockStyle.Right;
            send.Click += (s, e) => { string text = input.Text; input.Clear(); Ui.Run(() => Engine.SendChat(text), ShowError); };
            input.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; send.PerformClick(); } };
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 34 }; bottom.Controls.Add(input); bottom.Controls.Add(send);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40 };
            var file = Ui.Button("Dosya gönder"); file.Click += (s, e) => ChooseFile(this);
            var end = Ui.Button("Bağlantıyı kes"); end.ForeColor = Color.Firebrick; end.Click += (s, e) => Ui.Run(() => Engine.Stop(true), ShowError);
            var phone = Ui.Button("Telefon paylaş"); phone.Click += (s, e) => Ui.Run(Engine.OfferPhone, ShowError);
            buttons.Controls.AddRange(new Control[] { file, phone, end });
            customer.Controls.Add(log); customer.Controls.Add(bottom); customer.Controls.Add(buttons);
            Controls.Add(customer); Controls.Add(home); Controls.Add(status); Controls.Add(menu); MainMenuStrip = menu;
            // What the engine said before this window could take it.
            HandleCreated += (s, e) => status.Text = Engine.Online ? "Sunucuya bağlı. Bağlantı bekleniyor." : "Sunucuya bağlanılıyor…";
            Engine.Ask = text => (bool)Invoke(new Func<bool>(() => MessageBox.Show(this, text, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes));
            Engine.Changed += (kind, m) => Ui.Post(this, () => Show(kind, m));
            customer.VisibleChanged += (s, e) => home.Visible = !customer.Visible;
        }

        void Show(string kind, Dictionary<string, object> m)
        {
            bool open = control != null && !control.IsDisposed;
            string text = Json.S(m, "text");
            if (kind == "status") status.Text = text;
            else if (kind == "transfer") { if (open) control.TransferStatus(text); else status.Text = text; }
            else if (kind == "session")
            {
                if (open && Json.S(m, "role") == "customer") control.SessionEnded();
                customer.Visible = Json.S(m, "role") == "customer";
                if (!customer.Visible && !open) { control = new ControlForm(this); control.Show(); }
                status.Text = (customer.Visible ? "Teknisyen bağlandı: " : "Bağlandı: ") + Json.S(m, "peer");
            }
            else if (kind == "reconnect")
            {
                if (open) control.SetReconnectState(Json.B(m, "on"));
                status.Text = Json.B(m, "on") ? "Bağlantı koptu, yeniden kuruluyor…" : "Oturum yeniden kuruldu.";
            }
            else if (kind == "ended") { if (open) control.SessionEnded(); customer.Visible = false; status.Text = "Oturum sona erdi."; }
            else if (kind == "chat") { if (open) control.AddChat(text, Json.B(m, "mine")); else log.AppendText((Json.B(m, "mine") ? "Siz: " : "Teknisyen: ") + text + Environment.NewLine); }
            else if (kind == "frame" && open) control.SetFrame(Convert.FromBase64String(Json.S(m, "jpeg")), Json.N(m, "seq"), (int)Json.N(m, "epoch"));
            else if (kind == "displays" && open) control.SetDisplays(((object[])m["names"]).Select(name => name.ToString()).ToList());
            else if (kind == "audio" && open) { control.SetAudioState(Json.S(m, "channel"), Json.B(m, "on")); if (Json.S(m, "error") != "") control.TransferStatus("Ses açılamadı: " + Json.S(m, "error")); }
            else if (kind == "usb-offer" && open) control.SetUsbOffer(Json.S(m, "name"));
            else if (kind == "usb-status" && open) control.UsbStatus(text);
            else if (kind == "recording") status.Text = Json.B(m, "on") ? "Bu oturum şu anda kaydediliyor." : "Ekran kaydı durdu.";
        }

        public void ShowError(string text) { MessageBox.Show(this, text, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }

        public void ChooseFile(IWin32Window owner)
        {
            using (var dialog = new OpenFileDialog { Title = "Gönderilecek dosyayı seçin" })
            {
                if (dialog.ShowDialog(owner) != DialogResult.OK) return;
                string path = dialog.FileName;
                Ui.Run(() => Engine.SendFile(path), ShowError);
            }
        }
    }
}
