/*
 * Runs the window for one remote-control session. It shows frames from the remote side on a
 * RemoteCanvas and passes canvas input, chat, quality, monitor, audio and action choices to
 * home.Engine. It also shows status, chat and USB phone messages that arrive through its public
 * methods. The constructor builds every menu, the collapsible chat panel, the USB banner and the
 * status strip once, and later calls only update those controls. SetFrame keeps the newest JPEG
 * and its size, which BeginRecording needs before it can open an AviRecording. Closing the window
 * stops any recording, and it stops the engine unless SessionEnded has already set ended.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelbeRa
{
    public sealed class ControlForm : Form
    {
        /// <summary>
        /// home is the owning form: its Engine receives every command and its ShowError receives
        /// most failures. canvas shows frames and produces the input messages.
        /// </summary>
        private readonly HomeForm home; private readonly RemoteCanvas canvas = new RemoteCanvas();
        /// <summary>
        /// The canvas sits in Panel1 and the chat in Panel2. Panel2 starts collapsed until
        /// ToggleChat opens it.
        /// </summary>
        private readonly SplitContainer split = new SplitContainer();
        private readonly RichTextBox chat = new RichTextBox();
        /// <summary>
        /// TransferStatus writes to this spring label. Input and recording-status calls also use it
        /// as their error callback, so their failures appear here instead of in an error dialog.
        /// </summary>
        private readonly ToolStripStatusLabel transfer = new ToolStripStatusLabel();
        /// <summary>
        /// This bottom banner stays hidden until SetUsbOffer or UsbStatus shows it.
        /// SetReconnectState rewrites its text only while it is visible.
        /// </summary>
        private readonly Label usb = new Label();
        private readonly ToolStripMenuItem monitors = new ToolStripMenuItem("Etkin monitör");
        private readonly ToolStripMenuItem preferUsb = new ToolStripMenuItem("USB aktarımına öncelik") { Checked = true, CheckOnClick = true };
        private readonly ToolStripMenuItem cursor = new ToolStripMenuItem("Uzak imleci göster (gecikmeli)") { Checked = false, CheckOnClick = true };
        private readonly ToolStripMenuItem computerAudio = new ToolStripMenuItem("Bilgisayar sesi") { CheckOnClick = true };
        private readonly ToolStripMenuItem voice = new ToolStripMenuItem("Sesli görüşme") { CheckOnClick = true };
        /// <summary>
        /// This button stays hidden until SetUsbOffer reports a phone, and UsbStatus hides it again
        /// once the phone connects.
        /// </summary>
        private readonly ToolStripButton bridgePhone = new ToolStripButton("Köprüle") { Visible = false, ForeColor = Color.DarkGreen };
        /// <summary>
        /// SessionEnded sets ended so the FormClosed handler does not call Engine.Stop. full tracks
        /// which way FullScreen last toggled.
        /// </summary>
        private bool ended, full;
        /// <summary>
        /// OpenPhone reuses this window until it is disposed, then creates a new one.
        /// </summary>
        private PhoneForm phone;
        private AviRecording recording;
        /// <summary>
        /// These hold the last frame that decoded and passed the size check. BeginRecording refuses
        /// to start while lastJpeg is null and uses all three to seed the AviRecording.
        /// </summary>
        private byte[] lastJpeg; private int imageWidth, imageHeight;
        /// <summary>
        /// FullScreen saves the window layout here on entry and puts it back on exit.
        /// </summary>
        private FormWindowState oldState; private FormBorderStyle oldBorder; private Rectangle oldBounds;

        public bool PreferUsb { get { return preferUsb.Checked; } }
        public bool CursorOverlayEnabled { get { return cursor.Checked; } }

        public ControlForm(HomeForm owner)
        {
            // The window opens maximized. KeyPreview lets the form's KeyDown handler see F1 and
            // Escape before the focused child control does.
            home = owner; Text = "Uzak ekran — Valvitor Uzaktan Destek"; Icon = Ui.AppIcon(); Font = new Font("Segoe UI", 9f); Size = new Size(1120, 760); MinimumSize = new Size(640, 440);
            StartPosition = FormStartPosition.CenterScreen; WindowState = FormWindowState.Maximized; KeyPreview = true;
            var tools = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(6), ImageScalingSize = new Size(20, 20) };
            var actions = new ToolStripDropDownButton("İşlemler");
            // Each pair is a menu label and the action name that Engine.PerformAction receives.
            foreach (var item in new[] { new[] { "Görev Yöneticisi’ni aç", "taskmanager" }, new[] { "Karşı bilgisayarı yeniden başlat", "restart" }, new[] { "Kontrol yönünü değiştir", "swap" }, new[] { "Karşı bilgisayarı kilitle", "lock" } })
            {
                // Each handler captures its own copy of the action string.
                string text = item[0], action = item[1];
                actions.DropDownItems.Add(text, null, (s, e) => Ui.Run(() => home.Engine.PerformAction(action), home.ShowError));
            }
            tools.Items.Add(actions);
            var view = new ToolStripDropDownButton("Seçenekler");
            view.DropDownItems.Add(monitors);
            view.DropDownItems.Add("Tam ekran", null, (s, e) => FullScreen());
            view.DropDownItems.Add("Ekrana sığdır", null, (s, e) => { canvas.Mode = "fit"; canvas.Invalidate(); });
            view.DropDownItems.Add("Esnet", null, (s, e) => { canvas.Mode = "stretch"; canvas.Invalidate(); });
            view.DropDownItems.Add("Özgün boyut", null, (s, e) => { canvas.Mode = "original"; canvas.Invalidate(); });
            // View-only mode changes only canvas.ViewOnly; the engine is not told.
            var viewOnly = new ToolStripMenuItem("Yalnızca izle") { CheckOnClick = true }; viewOnly.CheckedChanged += (s, e) => canvas.ViewOnly = viewOnly.Checked; view.DropDownItems.Add(viewOnly);
            tools.Items.Add(view);
            var quality = new ToolStripMenuItem("Kalite");
            // The second string of each pair is the profile name passed to Engine.Quality.
            foreach (var item in new[] { new[] { "Net görüntü", "clear" }, new[] { "Dengeli", "balanced" }, new[] { "Düşük bant genişliği", "slow" }, new[] { "Video akışı (daha düşük netlik)", "video" } })
            {
                string text = item[0], profile = item[1]; quality.DropDownItems.Add(text, null, (s, e) => Ui.Run(() => home.Engine.Quality(profile), home.ShowError));
            }
            quality.DropDownItems.Add("Özel ayarlar…", null, (s, e) => CustomQuality());
            view.DropDownItems.Add(quality);
            preferUsb.ToolTipText = "Büyük USB/ADB verisi akarken ekranın bant genişliği ve işlemci kullanımı geçici azaltılır; veri durunca ekran ayarı geri gelir.";
            // CheckOnClick flips Checked before Click fires, so the handler sends the new state.
            preferUsb.Click += (s, e) => Ui.Run(() => home.Engine.SetUsbPriority(preferUsb.Checked), home.ShowError);
            view.DropDownItems.Add(preferUsb);
            cursor.ToolTipText = "Açıldığında ekran görüntüsündeki ikinci imleç ağ gecikmesiyle görünür. Normal denetimde kapalı bırakın.";
            cursor.Click += (s, e) => Ui.Run(() => home.Engine.ShowCursor(cursor.Checked), home.ShowError);
            view.DropDownItems.Add(cursor);
            computerAudio.Click += (s, e) => Ui.Run(() => home.Engine.SetComputerAudio(computerAudio.Checked), home.ShowError);
            voice.Click += (s, e) => Ui.Run(() => home.Engine.SetVoice(voice.Checked), home.ShowError);
            view.DropDownItems.Add(computerAudio); view.DropDownItems.Add(voice);
            view.DropDownItems.Add("Valvitor İletişim web sitesi", null, (s, e) => { try { BrandLinks.OpenWebsite(); } catch (Exception exception) { home.ShowError(exception.Message); } });
            var saveMenu = new ToolStripDropDownButton("Ekran");
            saveMenu.DropDownItems.Add("Tam ekran görüntüsünü kaydet", null, (s, e) => SaveScreen(false));
            saveMenu.DropDownItems.Add("Alan seçerek kaydet", null, (s, e) => SaveScreen(true));
            var recordMenu = new ToolStripMenuItem("Video kaydı");
            recordMenu.DropDownItems.Add("Kaydı başlat", null, (s, e) => Ui.Run(BeginRecording, home.ShowError));
            recordMenu.DropDownItems.Add("Kaydı durdur", null, (s, e) => StopRecording());
            saveMenu.DropDownItems.Add(recordMenu);
            // CaptureFolder creates the folder if needed, so Explorer always gets an existing
            // path.
            saveMenu.DropDownItems.Add("Kayıt klasörünü aç", null, (s, e) => Process.Start("explorer.exe", CaptureFolder()));
            tools.Items.Add(saveMenu);
            tools.Items.Add("Sohbet (F1)", null, (s, e) => ToggleChat());
            tools.Items.Add("Dosya gönder", null, (s, e) => home.ChooseFile(this));
            tools.Items.Add("Telefon bağla", null, (s, e) => OpenPhone());
            // Overflow Never keeps this button on the strip even when the window is too narrow to
            // fit every item.
            tools.Items.Add("Hızlı ADB", null, (s, e) => OpenFastPhone()).Overflow = ToolStripItemOverflow.Never;
            bridgePhone.Click += (s, e) => OpenPhone(); tools.Items.Add(bridgePhone);
            // The button only closes the window; the FormClosed handler does the cleanup.
            var end = new ToolStripButton("Bağlantıyı kes") { ForeColor = Color.Firebrick, Alignment = ToolStripItemAlignment.Right }; end.Click += (s, e) => Close(); tools.Items.Add(end);
            // The size is set before SplitterDistance so that 740 fits inside the container. With
            // Panel2 fixed, resizing the window changes only the canvas area.
            split.Size = new Size(1000, 600); split.SplitterDistance = 740; split.Dock = DockStyle.Fill; split.FixedPanel = FixedPanel.Panel2; split.Panel2MinSize = 220; split.Panel2Collapsed = true;
            // Every canvas input message goes to Engine.SendInput, and failures are written to the
            // status label.
            split.Panel1.Controls.Add(canvas); canvas.Dock = DockStyle.Fill; canvas.Input = message => Ui.Run(() => home.Engine.SendInput(message), TransferStatus);
            chat.ReadOnly = true; chat.Dock = DockStyle.Fill;
            var input = new TextBox { Dock = DockStyle.Fill };
            var send = Ui.Button("Gönder"); send.Dock = DockStyle.Right; send.Width = 78;
            // The text is read and the box cleared before sending, so the handler sends exactly
            // what was typed.
            send.Click += (s, e) => { string text = input.Text; input.Clear(); Ui.Run(() => home.Engine.SendChat(text), home.ShowError); };
            // Enter triggers the send button, and SuppressKeyPress keeps the key from reaching the
            // TextBox.
            input.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; send.PerformClick(); } };
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 34 }; bottom.Controls.Add(input); bottom.Controls.Add(send);
            split.Panel2.Controls.Add(chat); split.Panel2.Controls.Add(bottom);
            var status = new StatusStrip(); transfer.Spring = true; transfer.TextAlign = ContentAlignment.MiddleLeft; transfer.Text = "Bağlantı açık. Ekrana tıklayarak denetleyebilirsiniz."; status.Items.Add(transfer);
            usb.Dock = DockStyle.Bottom; usb.Padding = new Padding(8); usb.Height = 54; usb.Visible = false; usb.BackColor = Color.FromArgb(224, 245, 237);
            // The Fill-docked split is added first, so the layout gives it only the space left
            // after tools, status and the usb banner dock to their edges.
            Controls.Add(split); Controls.Add(usb); Controls.Add(status); Controls.Add(tools);
            // Any open recording is finalized first. The engine is stopped only when the user
            // closed the window, not when SessionEnded did.
            FormClosed += (s, e) => { StopRecording(); if (!ended) home.Engine.Stop(true); };
            // F1 toggles the chat from anywhere in the form. Escape acts only while in full
            // screen, where it toggles back out.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.F1) { ToggleChat(); e.SuppressKeyPress = true; } else if (e.KeyCode == Keys.Escape && full) { FullScreen(); e.SuppressKeyPress = true; } };
        }

        public void OpenFastPhone() { OpenPhone(true); }
        private void OpenPhone(bool fast = false)
        {
            // A phone window that was closed and disposed is replaced by a new one owned by this
            // form; an open one is just brought forward.
            if (phone == null || phone.IsDisposed) { phone = new PhoneForm(home.Engine); phone.Show(this); }
            else phone.Activate();
            // The fast flag decides whether the phone window starts the fast ADB path or the
            // normal phone connection.
            if (fast) phone.ConnectFastPhone(); else phone.ConnectPhone();
        }
        public void SetUsbOffer(string name)
        {
            bridgePhone.Visible = true;
            bridgePhone.Enabled = true;
            usb.Visible = true;
            usb.Text = "Müşteri telefonu hazır: " + name + ". Bağlamak için Köprüle düğmesine basın.";
        }
        /// <summary>
        /// The frame is decoded from its bytes, and anything larger than 4096 on either side is
        /// rejected. For example, a 5000×2000 frame throws here and ends as a status message,
        /// leaving the canvas, epoch and stored frame unchanged. Any decode error takes the same
        /// path.
        /// </summary>
        public void SetFrame(byte[] bytes, long seq, int epoch)
        {
            try
            {
                using (MemoryStream stream = new MemoryStream(bytes))
                using (Image source = Image.FromStream(stream))
                {
                    // The size check runs before any state changes, so a rejected frame leaves the
                    // previous frame intact.
                    if (source.Width > 4096 || source.Height > 4096) throw new InvalidDataException("Ekran çözünürlüğü sınırı aşıldı.");
                    canvas.DisplayEpoch = epoch;
                    imageWidth = source.Width; imageHeight = source.Height; lastJpeg = bytes;
                    // An active recording gets the original JPEG bytes with their size.
                    if (recording != null) recording.Update(bytes, source.Width, source.Height);
                    // new Bitmap copies the pixels, so the canvas image outlives the stream and
                    // source disposed at the end of this block.
                    canvas.SetImage(new Bitmap(source));
                }
            }
            catch (Exception exception) { TransferStatus("Görüntü açılamadı: " + exception.Message); }
        }
        public void AddChat(string text, bool mine) { chat.AppendText((mine ? "Siz: " : "Karşı taraf: ") + text + Environment.NewLine); }
        /// <summary>
        /// Opening the chat places the splitter 300 px from the right edge but no closer than 200
        /// px to the left. A 1400 px split gets 1100, and a 450 px split gets max(200, 150) = 200.
        /// </summary>
        public void ToggleChat() { split.Panel2Collapsed = !split.Panel2Collapsed; if (!split.Panel2Collapsed) split.SplitterDistance = Math.Max(200, split.Width - 300); }
        public void TransferStatus(string text) { transfer.Text = text; }
        public void UsbStatus(string text)
        {
            usb.Visible = true;
            usb.Text = text;
            // A status text that starts with the "phone connected" prefix hides the bridge button;
            // any other text leaves it as it is.
            if (text.StartsWith("Telefon bağlandı")) bridgePhone.Visible = false;
        }
        /// <summary>
        /// The previous value is kept so that the end of a reconnect can be detected as a change
        /// from true to false.
        /// </summary>
        public void SetReconnectState(bool reconnecting)
        {
            bool previous = canvas.Reconnecting;
            canvas.Reconnecting = reconnecting;
            if (reconnecting && usb.Visible) usb.Text = "USB bağlantısı kesildi. Oturum yenilendiğinde USB bağla ile yeniden kurun.";
            // Only when reconnecting finishes are both audio menus cleared. If a recording is
            // still open, its status is sent to the engine again.
            if (previous && !reconnecting)
            {
                voice.Checked = false; computerAudio.Checked = false;
                if (recording != null) Ui.Run(() => home.Engine.RecordingStatus(true), TransferStatus);
            }
            canvas.Invalidate();
        }
        /// <summary>
        /// ended is set before Close so the FormClosed handler skips Engine.Stop.
        /// </summary>
        public void SessionEnded() { ended = true; Close(); }
        public void SetAudioState(string channel, bool enabled)
        {
            // Channel names other than "computer" and "voice" are ignored.
            if (channel == "computer") computerAudio.Checked = enabled;
            else if (channel == "voice") voice.Checked = enabled;
        }
        /// <summary>
        /// The monitor menu is rebuilt from scratch on each call. An empty list leaves only the
        /// show-all entry, which selects monitor -1.
        /// </summary>
        public void SetDisplays(List<string> names)
        {
            monitors.DropDownItems.Clear();
            for (int index = 0; index < names.Count; index++)
            {
                // The for-loop variable is shared by all iterations, so each handler captures its
                // own copy of the index.
                int current = index;
                monitors.DropDownItems.Add(names[index], null, (s, e) => Ui.Run(() => home.Engine.SelectMonitor(current), home.ShowError));
            }
            monitors.DropDownItems.Add("Bütün monitörleri göster", null, (s, e) => Ui.Run(() => home.Engine.SelectMonitor(-1), home.ShowError));
        }
        private void FullScreen()
        {
            if (!full)
            {
                // When the window is maximized or minimized, Bounds does not hold the normal size,
                // so RestoreBounds is saved instead. The state is set to Normal before Bounds so
                // the window can cover the whole screen it is currently on.
                oldBorder = FormBorderStyle; oldBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds; oldState = WindowState; FormBorderStyle = FormBorderStyle.None; WindowState = FormWindowState.Normal; Bounds = Screen.FromControl(this).Bounds; full = true;
            }
            else
            {
                // The normal bounds are restored before the old state, so a window that was
                // maximized gets its normal size back and is then maximized again.
                FormBorderStyle = oldBorder; Bounds = oldBounds; WindowState = oldState; full = false;
            }
        }
        private void CustomQuality()
        {
            using (Form dialog = new Form { Text = "Özel görüntü ayarları", ClientSize = new Size(390, 205), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = Font, Icon = Icon })
            {
                // The width runs from 640 to 4096 in steps of 160, matching the 4096 limit that
                // SetFrame enforces. The JPEG quality runs from 40 to 95 and the frame rate from 1
                // to 20.
                NumericUpDown width = new NumericUpDown { Minimum = 640, Maximum = 4096, Value = 2560, Increment = 160, Location = new Point(240, 20), Width = 130 };
                NumericUpDown quality = new NumericUpDown { Minimum = 40, Maximum = 95, Value = 85, Location = new Point(240, 65), Width = 130 };
                NumericUpDown fps = new NumericUpDown { Minimum = 1, Maximum = 20, Value = 10, Location = new Point(240, 110), Width = 130 };
                dialog.Controls.AddRange(new Control[] { new Label { Text = "Görüntü genişliği (piksel)", Location = new Point(16, 23), Width = 220 }, new Label { Text = "JPEG kalitesi (%)", Location = new Point(16, 68), Width = 220 }, new Label { Text = "En yüksek kare/saniye", Location = new Point(16, 113), Width = 220 }, width, quality, fps }); Button apply = Ui.Button("Uygula"); apply.SetBounds(240, 155, 130, 34); apply.DialogResult = DialogResult.OK; dialog.Controls.Add(apply); dialog.AcceptButton = apply;
                // The values are sent only when Apply closes the dialog with OK; closing it any
                // other way sends nothing.
                if (dialog.ShowDialog(this) == DialogResult.OK) Ui.Run(() => home.Engine.CustomQuality((int)width.Value, (int)quality.Value, (int)fps.Value), home.ShowError);
            }
        }
        /// <summary>
        /// The checks come first, then the file is chosen, and only then is the remote side asked
        /// for permission. A refusal or a cancelled dialog leaves recording null.
        /// </summary>
        private async Task BeginRecording()
        {
            if (recording != null) throw new InvalidOperationException("Kayıt zaten açık.");
            if (lastJpeg == null) throw new InvalidOperationException("Önce uzak ekranın gelmesini bekleyin.");
            string path;
            using (SaveFileDialog dialog = new SaveFileDialog { Title = "Ekran videosunu kaydet", Filter = "AVI videosu|*.avi", InitialDirectory = CaptureFolder(), FileName = "Oturum-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".avi" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                path = dialog.FileName;
            }
            if (!await home.Engine.RequestRecording()) { TransferStatus("Karşı taraf video kaydına izin vermedi."); return; }
            // The session may have ended while waiting for permission, in which case no file is
            // created.
            if (home.Engine.Session == null) return;
            // The recording is seeded with the last stored frame and its size; SetFrame then adds
            // each new frame.
            recording = new AviRecording(path, imageWidth, imageHeight, lastJpeg);
            // The error callback is posted to the form's thread, where it stops the recording and
            // shows the message.
            recording.Error = text => Ui.Post(this, () => { StopRecording(); TransferStatus("Video kaydı: " + text); });
            await home.Engine.RecordingStatus(true);
            TransferStatus("Video kaydı açık · " + Path.GetFileName(path));
        }
        private void StopRecording()
        {
            if (recording == null) return;
            // The field is cleared before Dispose, so a second call from the error callback or
            // FormClosed returns early and SetFrame stops writing frames.
            AviRecording active = recording; recording = null;
            try { active.Dispose(); TransferStatus("Video kaydı kaydedildi."); }
            catch (Exception exception) { TransferStatus("Kayıt tamamlanamadı: " + exception.Message); }
            // The engine is told the recording stopped even when Dispose failed.
            Ui.Run(() => home.Engine.RecordingStatus(false), TransferStatus);
        }
        private string CaptureFolder()
        {
            // Screenshots and videos go to a BelbeRa folder under My Pictures, which is created if
            // missing.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "BelbeRa");
            Directory.CreateDirectory(folder);
            return folder;
        }
        private void SaveScreen(bool portion)
        {
            if (canvas.Image == null) return;
            try
            {
                // The image is copied so the canvas can receive new frames while the dialogs are
                // open.
                using (Bitmap copy = new Bitmap(canvas.Image))
                using (SaveFileDialog dialog = new SaveFileDialog { Title = "Ekran görüntüsünü kaydet", Filter = "PNG resmi|*.png", InitialDirectory = CaptureFolder(), FileName = "Ekran-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png" })
                {
                    // The file name is chosen before the region, and cancelling either dialog
                    // saves nothing.
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    if (portion)
                        using (RegionForm selector = new RegionForm(copy))
                        {
                            if (selector.ShowDialog(this) != DialogResult.OK) return;
                            // The selected rectangle is cropped into a 24-bit RGB bitmap and
                            // written as PNG.
                            using (Bitmap cropped = copy.Clone(selector.Selection, PixelFormat.Format24bppRgb)) cropped.Save(dialog.FileName, ImageFormat.Png);
                        }
                    else copy.Save(dialog.FileName, ImageFormat.Png);
                    TransferStatus("Ekran görüntüsü kaydedildi.");
                }
            }
            catch (Exception exception) { home.ShowError("Ekran görüntüsü kaydedilemedi: " + exception.Message); }
        }
    }
}
