using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelbeRa
{
    public sealed class RegionForm : Form { public Rectangle Selection; public RegionForm(Bitmap image) { } }
    public sealed class AviRecording : IDisposable { public Action<string> Error; public AviRecording(string path, int width, int height, byte[] first) { } public void Update(byte[] jpeg, int width, int height) { } public void Dispose() { } }
    public sealed class PhoneForm : Form { public PhoneForm(SupportEngine engine) { } public void ConnectPhone() { } public void ConnectFastPhone() { } }
    public sealed class TunnelBridge : IDisposable { public void Dispose() { } }
    public sealed class SessionAudio : IDisposable { public void Dispose() { } }
    public static class UsbTools { public static int RunLease(string bus, string lease) { return 1; } public static void ValidateBus(string bus) { } }
}
