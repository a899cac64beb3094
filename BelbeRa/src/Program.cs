/*
 * Starts the application. A "--usb-lease" call with exactly two more arguments goes straight to
 * UsbTools.RunLease and returns its exit code. Otherwise a profile name selects a per-profile
 * single-instance mutex, and the main form runs on an engine built from that profile's
 * configuration.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace BelbeRa
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                if (args.Length == 3 && args[0] == "--usb-lease") return UsbTools.RunLease(args[1], args[2]);
                // Takes the text after "--profile=" from the first matching argument, or empty
                // when none; "--profile=lab-2" gives "lab-2".
                var profile = args.FirstOrDefault(a => a.StartsWith("--profile=")) == null ? "" : args.First(a => a.StartsWith("--profile=")).Substring(10);
                // The name goes into the mutex name, so only letters, digits and hyphens are
                // allowed, up to 64 characters; empty passes.
                if (!Regex.IsMatch(profile, "^[a-zA-Z0-9-]{0,64}$")) return 1;
                bool own;
                // The mutex is held until this block ends, so a second launch with the same
                // profile finds own false, while different profiles can run side by side.
                using (new Mutex(true, "Local\\BelbeRa1-" + profile, out own))
                {
                    if (!own) { MessageBox.Show("Valvitor Uzaktan Destek zaten açık.", "Valvitor Uzaktan Destek"); return 0; }
                    NativeInput.SetProcessDPIAware();
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // The nested usings dispose the form first, then the engine.
                    using (var engine = new SupportEngine(new DeviceConfig(profile)))
                    using (var form = new HomeForm(engine)) Application.Run(form);
                }
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Program başlatılamadı: " + ex.GetBaseException().Message, "Valvitor Uzaktan Destek", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
