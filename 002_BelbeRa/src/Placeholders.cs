using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelbeRa
{
    public sealed class PhoneForm : Form { public PhoneForm(SupportEngine engine) { } public void ConnectPhone() { } public void ConnectFastPhone() { } }
    public sealed class TunnelBridge : IDisposable { public void Dispose() { } }
    public static class UsbTools { public static int RunLease(string bus, string lease) { return 1; } public static void ValidateBus(string bus) { } }
}
