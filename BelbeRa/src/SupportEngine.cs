using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelbeRa
{
    /// <summary>
    /// Frames wait for the technician's ack (RemoteSession.FrameAck) instead of a counted window.
    /// </summary>
    public sealed class FrameWindow { }

    /// <summary>
    /// Keeps this computer on the relay and runs one session at a time, as the technician who
    /// controls or the customer who is controlled. Everything the UI must show goes out through
    /// Changed (kind + message); questions to the customer go through Ask.
    /// </summary>
    public sealed class SupportEngine : IDisposable
    {
        public static readonly string Tools = Environment.GetEnvironmentVariable("BELBERA_TOOLS") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools");
        public readonly DeviceConfig Config;
        public readonly string Password = Crypto.Hex(Crypto.Random(3));
        public readonly UsagePulse Usage;
        public volatile RemoteSession Session;
        public event Action<string, Dictionary<string, object>> Changed;
        public Func<string, bool> Ask = text => false;
        volatile Wire wire;
        volatile bool disposed;
        // The session's partner and key material, kept for a reconnect or a swap until Stop.
        volatile string peer, role, secret, auth, technicianNonce, customerNonce;
        RemoteSession candidate, last;
        Dictionary<string, object> offer;
        TaskCompletionSource<Dictionary<string, object>> answer;
        FileTransfer files;
        UsbOfferConsent phoneOffer;
        int resuming;

        public SupportEngine(DeviceConfig config)
        {
            Config = config;
            Usage = new UsagePulse(() => Session != null, Json.B(config.Values, "usageStats"));
            Task.Run(Run);
        }

        public bool Online { get { var current = wire; return current != null && current.IsOpen; } }

        void Notify(string kind, params object[] pairs) { var handler = Changed; if (handler != null) handler(kind, Json.Map(pairs)); }

        async Task Run()
        {
            while (!disposed)
            {
                try
                {
                    var current = wire = await Wire.Open(Config.Id).ConfigureAwait(false);
                    Notify("status", "text", "Sunucuya bağlı. Bağlantı bekleniyor.");
                    if (peer != null && role == "technician") Resume();
                    Dictionary<string, object> m;
                    while ((m = await current.Receive().ConfigureAwait(false)) != null)
                    {
                        try { await Handle(current, m).ConfigureAwait(false); }
                        catch (Exception ex) { Notify("status", "text", "İleti işlenemedi: " + ex.GetBaseException().Message); }
                    }
                }
                catch (Exception ex) { if (!disposed) Notify("status", "text", "Sunucuya bağlanılamıyor: " + ex.GetBaseException().Message); }
                var reply = answer; if (reply != null) reply.TrySetResult(Json.Map("type", "error", "error", "Sunucu bağlantısı koptu."));
                Suspend();
                if (wire != null) wire.Dispose();
                await Task.Delay(1000).ConfigureAwait(false);
            }
        }

        async Task Handle(Wire current, Dictionary<string, object> m)
        {
            string type = Json.S(m, "type");
            if (type == "connect") await Offered(current, m).ConfigureAwait(false);
            else if (type == "accept" || type == "denied" || type == "error") { var reply = answer; if (reply != null) reply.TrySetResult(m); }
            else if (type == "peer-left") { Suspend(); if (role == "technician") Resume(); }
            else if (type == "data" && offer != null) await Hello(current, m).ConfigureAwait(false);
            else if (type == "data")
            {
                var s = Session ?? candidate;
                if (s == null) return;
                var message = s.Open(m);
                if (s == candidate) { candidate = null; Establish(s); answer.TrySetResult(message); }
                await Receive(s, message).ConfigureAwait(false);
            }
        }

        // ---- handshake: the technician connects, the customer accepts only when the secret opens "hello"

        public Task Connect(string id, string password) { return Handshake(id.Trim(), password.Trim(), "password", false); }

        public Task ConnectLink(string link)
        {
            var match = Regex.Match(link.Trim(), "^" + Regex.Escape(AccessPolicy.Scheme) + @"(\d+)/([0-9a-f]+)$");
            if (!match.Success) throw new FormatException("Panodaki bağlantı bilgisi geçersiz.");
            return Handshake(match.Groups[1].Value, match.Groups[2].Value, "permanent", false);
        }

        async Task Handshake(string to, string key, string mode, bool again)
        {
            var current = wire;
            if (current == null || !current.IsOpen) throw new IOException("Sunucuya bağlı değil.");
            if (Session != null && !again) throw new InvalidOperationException("Zaten bir oturum açık.");
            string nonce = Crypto.Hex(Crypto.Random(16));
            var reply = answer = new TaskCompletionSource<Dictionary<string, object>>();
            await current.Send(Json.Map("type", "connect", "to", to, "nonce", nonce, "auth", mode, "resume", again)).ConfigureAwait(false);
            string other = Json.S(await Answer(reply).ConfigureAwait(false), "nonce");
            var s = new RemoteSession("technician", current, new SessionCipher(key, nonce, other));
            peer = to; secret = key; auth = mode; technicianNonce = nonce; customerNonce = other;
            try
            {
                // Handle establishes the session on the customer's first sealed message.
                reply = answer = new TaskCompletionSource<Dictionary<string, object>>();
                candidate = s;
                await s.Send(Json.Map("kind", "hello")).ConfigureAwait(false);
                await Answer(reply).ConfigureAwait(false);
            }
            catch
            {
                candidate = null;
                if (Session != s) { s.Dispose(); if (!again) peer = null; }
                throw;
            }
        }

        static async Task<Dictionary<string, object>> Answer(TaskCompletionSource<Dictionary<string, object>> reply)
        {
            if (await Task.WhenAny(reply.Task, Task.Delay(120000)).ConfigureAwait(false) != reply.Task) throw new TimeoutException("Karşı taraf yanıt vermedi.");
            var m = reply.Task.Result;
            if (Json.S(m, "type") == "denied" || Json.S(m, "type") == "error") throw new IOException(Json.S(m, "error", "Bağlantı reddedildi."));
            return m;
        }

        async Task Offered(Wire current, Dictionary<string, object> m)
        {
            string from = Json.S(m, "from"), mode = Json.S(m, "auth");
            bool again = Json.B(m, "resume") && from == peer;
            if (Session != null && from != peer) { await current.Send(Json.Map("type", "denied", "error", "Bu bilgisayarda başka bir oturum açık.")).ConfigureAwait(false); return; }
            // A resumed session keeps its secret; otherwise the password of this run, or the
            // permanent key while permanent access is on.
            string key = again ? secret : mode == "password" ? Password : mode == "permanent" && Json.B(Config.Values, "combinedAccess") ? Json.S(Config.Values, "accessKey") : "";
            if (string.IsNullOrEmpty(key)) { await current.Send(Json.Map("type", "denied", "error", "Kalıcı erişim bu bilgisayarda kapalı.")).ConfigureAwait(false); return; }
            string nonce = Crypto.Hex(Crypto.Random(16));
            offer = Json.Map("from", from, "auth", mode, "secret", key, "nonce", Json.S(m, "nonce"), "own", nonce, "again", again);
            await current.Send(Json.Map("type", "accept", "nonce", nonce)).ConfigureAwait(false);
        }

        async Task Hello(Wire current, Dictionary<string, object> m)
        {
            var offered = offer; offer = null;
            var cipher = new SessionCipher(Json.S(offered, "secret"), Json.S(offered, "nonce"), Json.S(offered, "own"));
            try { if (Json.S(cipher.Open(m), "kind") != "hello") throw new InvalidDataException(); }
            catch
            {
                cipher.Dispose();
                Notify("status", "text", "Yanlış şifreyle bağlanma denemesi reddedildi.");
                await current.Send(Json.Map("type", "denied", "error", "Şifre yanlış.")).ConfigureAwait(false);
                return;
            }
            string from = Json.S(offered, "from"), mode = Json.S(offered, "auth");
            if (mode != "permanent" && !Json.B(offered, "again") && !await Task.Run(() => Ask(from + " numaralı teknisyen bu bilgisayara bağlanmak istiyor. İzin veriyor musunuz?")).ConfigureAwait(false))
            {
                cipher.Dispose();
                await current.Send(Json.Map("type", "denied", "error", "Karşı taraf bağlantıyı reddetti.")).ConfigureAwait(false);
                return;
            }
            peer = from; secret = Json.S(offered, "secret"); auth = mode; technicianNonce = Json.S(offered, "nonce"); customerNonce = Json.S(offered, "own");
            Establish(new RemoteSession("customer", current, cipher));
        }

        /// <summary>
        /// Makes s the running session: a reconnect or a swap keeps the customer's view settings
        /// and binds the paused FileTransfer to it.
        /// </summary>
        void Establish(RemoteSession s)
        {
            var prior = Session ?? last;
            bool resumed = last != null;
            if (Session != null) { Session.Files = null; Session.Dispose(); }
            last = null;
            s.PermanentAuthenticated = auth == "permanent"; s.SessionApproved = !s.PermanentAuthenticated; s.ToolsFolder = Tools;
            if (prior != null && prior.Role == s.Role) { s.Width = prior.Width; s.Quality = prior.Quality; s.TargetFps = prior.TargetFps; s.Monitor = prior.Monitor; s.CaptureBounds = prior.CaptureBounds; s.ShowCursor = prior.ShowCursor; s.UsbPriorityEnabled = prior.UsbPriorityEnabled; s.DisplayEpoch = prior.DisplayEpoch; }
            if (files == null) files = new FileTransfer(s, text => Notify("transfer", "text", text)); else files.Bind(s);
            s.Files = files;
            role = s.Role; Session = s;
            Notify("session", "role", role, "peer", peer, "permanent", s.PermanentAuthenticated);
            if (resumed) Notify("reconnect", "on", false);
            if (role != "customer") return;
            s.CaptureTask = Capture(s);
        }

        /// <summary>
        /// The wire or the peer dropped: the session waits for the same peer, its files paused.
        /// </summary>
        void Suspend()
        {
            var s = Session;
            if (s == null) return;
            Session = null; last = s;
            if (files != null) files.Pause();
            s.Files = null; s.Dispose();
            Notify("reconnect", "on", true);
        }

        async void Resume()
        {
            if (System.Threading.Interlocked.Exchange(ref resuming, 1) == 1) return;
            try
            {
                while (!disposed && peer != null && Session == null && wire != null && wire.IsOpen)
                {
                    try { await Handshake(peer, secret, auth, true).ConfigureAwait(false); return; }
                    catch { await Task.Delay(2000).ConfigureAwait(false); }
                }
            }
            finally { resuming = 0; }
        }

        public async Task Stop(bool tell)
        {
            var s = Session;
            if (tell && s != null) { try { await s.Send(Json.Map("kind", "bye")).ConfigureAwait(false); } catch (Exception) { } }
            End();
        }

        void End()
        {
            var s = Session;
            Session = null; peer = null; last = null;
            if (s != null) { s.Files = null; s.Dispose(); }
            if (files != null) { files.Dispose(); files = null; }
            Notify("ended");
        }

        // ---- session messages

        RemoteSession Current()
        {
            var s = Session;
            if (s == null) throw new InvalidOperationException("Açık oturum yok.");
            return s;
        }

        Task Send(params object[] pairs) { return Current().Send(Json.Map(pairs)); }

        async Task Receive(RemoteSession s, Dictionary<string, object> m)
        {
            string kind = Json.S(m, "kind");
            if (kind.StartsWith("file-")) { if (s.Files != null) await s.Files.Handle(m).ConfigureAwait(false); return; }
            if (kind.StartsWith("tunnel-")) { await Bridge(s).Handle(m).ConfigureAwait(false); return; }
            if (kind == "bye") { End(); return; }
            if (kind == "chat") { Notify("chat", "text", Json.S(m, "text"), "mine", false); return; }
            if (kind == "audio-data") { Audio(s).Play(m); return; }
            if (s.Role == "technician")
            {
                if (kind == "frame") { Notify("frame", "jpeg", Json.S(m, "jpeg"), "seq", Json.N(m, "seq"), "epoch", Json.N(m, "epoch")); await s.Send(Json.Map("kind", "frame-ack", "seq", Json.N(m, "seq"))).ConfigureAwait(false); }
                else if (kind == "displays") Notify("displays", "names", m["names"]);
                else if (kind == "audio-state")
                {
                    string channel = Json.S(m, "channel"), error = Json.S(m, "error");
                    bool on = Json.B(m, "on");
                    // Voice goes both ways: once the customer's microphone runs, this side opens its own.
                    if (channel == "voice" && on && (error = Listen(s, channel, true)) != "") { on = false; await s.Send(Json.Map("kind", "audio", "channel", channel, "on", false)).ConfigureAwait(false); }
                    Notify("audio", "channel", channel, "on", on, "error", error);
                }
                else if (kind == "usb-offer") { s.OfferedPhoneId = Json.S(m, "consent"); Notify("usb-offer", "name", Json.S(m, "name")); }
                else if (kind == "usb-ready") Phone(s, () => Attach(s, Json.S(m, "bus"), Json.S(m, "name")));
                else if (kind == "adb-ready") Phone(s, () => FastAdb(s));
                else if (kind == "usb-status") { Notify("usb-status", "text", Json.S(m, "text")); if (s.UsbReady != null) s.UsbReady.TrySetException(new IOException(Json.S(m, "text"))); }
                else if (kind == "record-answer") { if (s.RecordPermission != null) s.RecordPermission.TrySetResult(Json.B(m, "allowed")); }
                return;
            }
            if (kind == "frame-ack") { s.LastAck = DateTime.UtcNow; if (s.FrameAck != null) s.FrameAck.TrySetResult(Json.N(m, "seq")); }
            else if (kind == "input") { if (Json.N(m, "epoch") == s.DisplayEpoch) NativeInput.Apply(s, m); }
            else if (kind == "quality") { s.Width = (int)Json.N(m, "width", s.Width); s.Quality = (int)Json.N(m, "quality", s.Quality); s.TargetFps = (int)Json.N(m, "fps", s.TargetFps); }
            else if (kind == "cursor") s.ShowCursor = Json.B(m, "on");
            else if (kind == "usb-priority") s.UsbPriorityEnabled = Json.B(m, "on");
            else if (kind == "monitor")
            {
                int index = (int)Json.N(m, "index", -1);
                if (index >= Screen.AllScreens.Length) return;
                s.Monitor = index; s.CaptureBounds = index < 0 ? SystemInformation.VirtualScreen : Screen.AllScreens[index].Bounds; s.DisplayEpoch++;
            }
            else if (kind == "action")
            {
                string action = Json.S(m, "action");
                if (action == "taskmanager") Process.Start("taskmgr.exe");
                else if (action == "restart") Process.Start("shutdown.exe", "/r /t 0");
                else if (action == "lock") NativeInput.LockWorkStation();
                else if (action == "swap") Swap(s);
            }
            else if (kind == "record-request") Consent(s, "Teknisyen ekranınızı video olarak kaydetmek istiyor. İzin veriyor musunuz?", allowed => s.Send(Json.Map("kind", "record-answer", "allowed", allowed)));
            else if (kind == "audio")
            {
                string channel = Json.S(m, "channel");
                if (!Json.B(m, "on")) Listen(s, channel, false);
                else Consent(s, channel == "voice" ? "Teknisyen sizinle sesli görüşmek istiyor. İzin veriyor musunuz?" : "Teknisyen bilgisayarınızın sesini dinlemek istiyor. İzin veriyor musunuz?", allowed =>
                {
                    string error = allowed ? Listen(s, channel, true) : "Karşı taraf izin vermedi.";
                    return s.Send(Json.Map("kind", "audio-state", "channel", channel, "on", error == "", "error", error));
                });
            }
            else if (kind == "usb-request") Phone(s, () => Offer(s));
            else if (kind == "usb-attach") Phone(s, () => Lend(s, Json.S(m, "consent")));
            else if (kind == "adb-request") Phone(s, async () =>
            {
                if (!s.PermanentAuthenticated && !await Task.Run(() => Ask("Teknisyen telefonunuza hızlı ADB ile erişmek istiyor. İzin veriyor musunuz?")).ConfigureAwait(false)) throw new UnauthorizedAccessException("Müşteri hızlı ADB'ye izin vermedi.");
                await Task.Run(() => UsbTools.Tool(s.ToolsFolder, "adb", "start-server")).ConfigureAwait(false);
                Bridge(s).Allow("adb");
                await s.Send(Json.Map("kind", "adb-ready")).ConfigureAwait(false);
            });
            else if (kind == "record-status") Notify("recording", "on", Json.B(m, "on"));
        }

        /// <summary>
        /// Asks the customer off the receive loop, unless the session has permanent access.
        /// </summary>
        async void Consent(RemoteSession s, string question, Func<bool, Task> then)
        {
            try { await then(s.PermanentAuthenticated || await Task.Run(() => Ask(question)).ConfigureAwait(false)).ConfigureAwait(false); }
            catch (Exception ex) { Notify("status", "text", ex.GetBaseException().Message); }
        }

        // ---- phone: the customer offers a device, the technician attaches it through the tunnel

        static SessionAudio Audio(RemoteSession s) { return s.Audio ?? (s.Audio = new SessionAudio(s)); }
        static TunnelBridge Bridge(RemoteSession s) { return s.Bridge ?? (s.Bridge = new TunnelBridge(s)); }

        /// <summary>
        /// Runs phone work off the receive loop; a failure goes to the technician's phone status.
        /// </summary>
        async void Phone(RemoteSession s, Func<Task> work)
        {
            try { await work().ConfigureAwait(false); }
            catch (Exception ex)
            {
                string text = ex.GetBaseException().Message;
                if (s.Role == "technician") { Notify("usb-status", "text", "Telefon bağlanamadı: " + text); if (s.UsbReady != null) s.UsbReady.TrySetException(ex); }
                else try { await s.Send(Json.Map("kind", "usb-status", "text", "Telefon bağlanamadı: " + text)).ConfigureAwait(false); } catch (Exception) { }
            }
        }

        /// <summary>
        /// The customer picks a phone (none is asked with permanent access and a single phone) and
        /// publishes a consent bound to this session.
        /// </summary>
        async Task Offer(RemoteSession s)
        {
            var devices = await Task.Run(() => UsbTools.Devices(s.ToolsFolder)).ConfigureAwait(false);
            UsbDevice chosen = s.PermanentAuthenticated && devices.Count == 1 ? devices[0] : null;
            foreach (var device in devices)
                if (chosen == null && await Task.Run(() => Ask(device + " bu oturumda teknisyenle paylaşılsın mı?")).ConfigureAwait(false)) chosen = device;
            if (chosen == null) throw new InvalidOperationException("Müşteri telefon paylaşmadı.");
            var consent = new UsbOfferConsent(chosen.BusId, chosen.Name, DateTime.UtcNow, chosen.InstanceId);
            consent.Publish(technicianNonce + customerNonce, DateTime.UtcNow);
            phoneOffer = consent;
            await s.Send(Json.Map("kind", "usb-offer", "consent", consent.Id, "name", chosen.Name)).ConfigureAwait(false);
        }

        public Task OfferPhone() { return Offer(Current()); }

        async Task Lend(RemoteSession s, string consent)
        {
            var published = phoneOffer;
            if (published == null || !published.Allows(consent, technicianNonce + customerNonce, DateTime.UtcNow)) throw new UnauthorizedAccessException("Telefon izni bu oturum için geçerli değil veya süresi doldu.");
            if (s.UsbLease == null) s.UsbLease = await Task.Run(() => UsbTools.Lease(published.Bus, s.ToolsFolder)).ConfigureAwait(false);
            s.UsbBusId = published.Bus;
            Bridge(s).Allow("usbip");
            await s.Send(Json.Map("kind", "usb-ready", "bus", published.Bus, "name", published.Name)).ConfigureAwait(false);
        }

        async Task Attach(RemoteSession s, string bus, string name)
        {
            int port = Bridge(s).Listen("usbip");
            await Task.Run(() => UsbTools.Tool(s.ToolsFolder, "usbip", "--tcp-port " + port + " attach -r 127.0.0.1 -b " + bus)).ConfigureAwait(false);
            s.UsbBusId = bus;
            Notify("usb-status", "text", "Telefon bağlandı: " + name + " (" + bus + ")");
            if (s.UsbReady != null) s.UsbReady.TrySetResult(true);
        }

        async Task FastAdb(RemoteSession s)
        {
            int port = Bridge(s).Listen("adb");
            string output = await Task.Run(() => UsbTools.Tool(s.ToolsFolder, "adb", "-P " + port + " devices -l")).ConfigureAwait(false);
            Notify("usb-status", "text", "Hızlı ADB hazır: bu bilgisayarda adb -P " + port + " ile kullanın.", "devices", output.Split('\n').Skip(1).Select(line => line.Trim()).Where(line => line != "").ToArray());
        }

        public async Task ConnectPhone()
        {
            var s = Current();
            if (s.OfferedPhoneId == null) { await s.Send(Json.Map("kind", "usb-request")).ConfigureAwait(false); Notify("usb-status", "text", "Müşteriden telefon paylaşması isteniyor…"); return; }
            var ready = s.UsbReady = new TaskCompletionSource<bool>();
            await s.Send(Json.Map("kind", "usb-attach", "consent", s.OfferedPhoneId)).ConfigureAwait(false);
            await ready.Task.ConfigureAwait(false);
        }

        public async Task ConnectFastPhone()
        {
            await Send("kind", "adb-request").ConfigureAwait(false);
            Notify("usb-status", "text", "Müşteriden hızlı ADB izni isteniyor…");
        }

        /// <summary>
        /// Turns the control direction round on the same connection: both sides derive the same
        /// keys again and take the other role.
        /// </summary>
        void Swap(RemoteSession s)
        {
            Establish(new RemoteSession(s.Role == "customer" ? "technician" : "customer", s.Wire, new SessionCipher(secret, technicianNonce, customerNonce)));
        }

        async Task Capture(RemoteSession s)
        {
            try
            {
                await s.Send(Json.Map("kind", "displays", "names", Screen.AllScreens.Select((screen, index) => (index + 1) + ": " + screen.Bounds.Width + "×" + screen.Bounds.Height).ToArray())).ConfigureAwait(false);
                while (!s.Closed)
                {
                    var started = DateTime.UtcNow;
                    var ack = s.FrameAck = new TaskCompletionSource<long>();
                    await s.Send(Json.Map("kind", "frame", "seq", ++s.FrameSequence, "epoch", s.DisplayEpoch, "jpeg", Crypto.B64(Grab(s)))).ConfigureAwait(false);
                    // The next frame waits for the technician's ack, or 3 s when one is lost.
                    await Task.WhenAny(ack.Task, Task.Delay(3000, s.Cancel.Token)).ConfigureAwait(false);
                    int wait = 1000 / Math.Max(1, s.TargetFps) - (int)(DateTime.UtcNow - started).TotalMilliseconds;
                    if (s.UsbPriorityEnabled && s.UsbBulkActive) wait = Math.Max(wait, 1000);
                    if (wait > 0) await Task.Delay(wait, s.Cancel.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex) { if (!s.Closed) Notify("status", "text", "Ekran gönderilemiyor: " + ex.GetBaseException().Message); }
        }

        /// <summary>
        /// CaptureBounds scaled down to Width (never up), the cursor drawn in when asked, as JPEG.
        /// </summary>
        static readonly ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == ImageFormat.Jpeg.Guid);

        static byte[] Grab(RemoteSession s)
        {
            var bounds = s.CaptureBounds;
            using (var screen = new Bitmap(bounds.Width, bounds.Height))
            {
                using (var graphics = Graphics.FromImage(screen))
                {
                    graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                    if (s.ShowCursor) Cursors.Default.Draw(graphics, new Rectangle(Cursor.Position.X - bounds.X, Cursor.Position.Y - bounds.Y, 32, 32));
                }
                int width = Math.Min(s.Width, bounds.Width);
                using (var scaled = new Bitmap(screen, width, bounds.Height * width / bounds.Width))
                using (var output = new MemoryStream())
                using (var parameters = new EncoderParameters(1))
                {
                    parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, s.Quality);
                    scaled.Save(output, jpeg, parameters);
                    return output.ToArray();
                }
            }
        }

        // ---- what ControlForm and HomeForm call

        static readonly Dictionary<string, int[]> presets = new Dictionary<string, int[]> { { "clear", new[] { 2560, 85, 10 } }, { "balanced", new[] { 1920, 70, 10 } }, { "slow", new[] { 1280, 50, 5 } }, { "video", new[] { 1280, 60, 20 } } };
        public Task Quality(string profile) { var values = presets[profile]; return CustomQuality(values[0], values[1], values[2]); }
        public Task CustomQuality(int width, int quality, int fps) { return Send("kind", "quality", "width", width, "quality", quality, "fps", fps); }
        public Task SelectMonitor(int index) { return Send("kind", "monitor", "index", index); }
        public Task ShowCursor(bool on) { return Send("kind", "cursor", "on", on); }
        public Task SetUsbPriority(bool on) { return Send("kind", "usb-priority", "on", on); }
        public Task SendInput(Dictionary<string, object> input) { input["kind"] = "input"; return Current().Send(input); }
        public Task RecordingStatus(bool on) { return Send("kind", "record-status", "on", on); }
        public Task SetComputerAudio(bool on) { var s = Current(); s.ComputerAudioRequested = on; return s.Send(Json.Map("kind", "audio", "channel", "computer", "on", on)); }

        public Task SetVoice(bool on)
        {
            var s = Current();
            s.VoiceRequested = on;
            if (!on && s.Audio != null) s.Audio.Capture("voice", false);
            return s.Send(Json.Map("kind", "audio", "channel", "voice", "on", on));
        }

        /// <summary>
        /// Starts or stops a channel on this side; a device that can't be opened comes back as the
        /// error text.
        /// </summary>
        static string Listen(RemoteSession s, string channel, bool on)
        {
            try { Audio(s).Capture(channel, on); }
            catch (Exception ex) { return ex.GetBaseException().Message; }
            if (channel == "voice") s.VoiceEnabled = on;
            return "";
        }
        public Task SendFile(string path) { var f = files; if (f == null || Session == null) throw new InvalidOperationException("Açık oturum yok."); return f.SendFile(path); }

        public async Task SendChat(string text)
        {
            await Send("kind", "chat", "text", text).ConfigureAwait(false);
            Notify("chat", "text", text, "mine", true);
        }

        public async Task PerformAction(string action)
        {
            var s = Current();
            await s.Send(Json.Map("kind", "action", "action", action)).ConfigureAwait(false);
            if (action == "swap") Swap(s);
        }

        public async Task<bool> RequestRecording()
        {
            var s = Current();
            // A second request while the first waits would leave the first unanswered.
            if (s.RecordPermission != null && !s.RecordPermission.Task.IsCompleted) throw new InvalidOperationException("Kayıt izni zaten bekleniyor.");
            var permission = s.RecordPermission = new TaskCompletionSource<bool>();
            await s.Send(Json.Map("kind", "record-request")).ConfigureAwait(false);
            return await permission.Task.ConfigureAwait(false);
        }

        public void Dispose()
        {
            disposed = true;
            Usage.Dispose();
            var s = Session; Session = null;
            if (s != null) s.Dispose();
            if (files != null) files.Dispose();
            if (wire != null) wire.Dispose();
        }
    }
}
