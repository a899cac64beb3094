using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BelbeRa
{
    /// <summary>
    /// user32 calls: DPI awareness, locking, and the technician's input injected on this screen.
    /// </summary>
    public static class NativeInput
    {
        [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")] public static extern bool LockWorkStation();
        [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] static extern void mouse_event(uint flags, int dx, int dy, int data, UIntPtr extra);
        [DllImport("user32.dll")] static extern void keybd_event(byte key, byte scan, uint flags, UIntPtr extra);

        /// <summary>
        /// x and y are pixels of the w×h frame the technician saw; they are mapped onto
        /// CaptureBounds. Mouse button flags: left 2, right 8, middle 0x20, each doubled for up.
        /// </summary>
        public static void Apply(RemoteSession s, Dictionary<string, object> m)
        {
            if (Json.S(m, "type") == "key") { keybd_event((byte)Json.N(m, "key"), 0, Json.B(m, "down") ? 0u : 2u, UIntPtr.Zero); return; }
            var bounds = s.CaptureBounds;
            SetCursorPos(bounds.X + (int)(Json.N(m, "x") * bounds.Width / Math.Max(1, Json.N(m, "w", 1))), bounds.Y + (int)(Json.N(m, "y") * bounds.Height / Math.Max(1, Json.N(m, "h", 1))));
            string action = Json.S(m, "action"), button = Json.S(m, "button");
            uint flag = button == "right" ? 8u : button == "middle" ? 0x20u : 2u;
            if (action == "down") mouse_event(flag, 0, 0, 0, UIntPtr.Zero);
            else if (action == "up") mouse_event(flag * 2, 0, 0, 0, UIntPtr.Zero);
            else if (action == "wheel") mouse_event(0x800, 0, 0, (int)Json.N(m, "delta"), UIntPtr.Zero);
        }
    }
}
