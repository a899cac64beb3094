using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace BelbeRa
{
    /// <summary>
    /// usbipd, usbip and adb from the tools folder, and the lease that keeps a phone bound while a
    /// helper copy of this program runs.
    /// </summary>
    public static class UsbTools
    {
        public static void ValidateBus(string bus) { if (bus == null || !Regex.IsMatch(bus, @"^\d{1,3}-\d{1,3}(\.\d{1,3})*$")) throw new ArgumentException("Geçersiz USB veri yolu: " + bus); }

        /// <summary>
        /// Runs a tool and returns its output; a non-zero exit code throws with that output.
        /// </summary>
        public static string Tool(string folder, string name, string arguments)
        {
            var info = new ProcessStartInfo(Path.Combine(folder, name), arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            using (var process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                if (process.ExitCode != 0) throw new IOException(name + " (" + process.ExitCode + "): " + output.Trim());
                return output;
            }
        }

        public static List<UsbDevice> Devices(string folder)
        {
            return ((object[])Json.Decode(Tool(folder, "usbipd", "state"))["Devices"]).Cast<Dictionary<string, object>>().Select(d => new UsbDevice { BusId = Json.S(d, "BusId"), Name = Json.S(d, "Description"), InstanceId = Json.S(d, "InstanceId"), SharedGuid = Json.S(d, "PersistedGuid"), Shared = Json.S(d, "PersistedGuid") != "" }).ToList();
        }

        /// <summary>
        /// The --usb-lease helper: binds the device, holds it while the lease file stands, then
        /// unbinds. The exit code is 2 for a bad bus id, else usbipd's own.
        /// </summary>
        public static int RunLease(string bus, string leaseFile)
        {
            try
            {
                ValidateBus(bus);
                Tool(SupportEngine.Tools, "usbipd", "bind --busid " + bus);
                while (File.Exists(leaseFile)) Thread.Sleep(500);
                Tool(SupportEngine.Tools, "usbipd", "unbind --busid " + bus);
                return 0;
            }
            catch (ArgumentException ex) { Console.Error.WriteLine(ex.Message); return 2; }
            catch (IOException ex) { Console.Error.WriteLine(ex.Message); return 1; }
        }

        /// <summary>
        /// Starts the lease helper (elevated on Windows) and returns once the device is bound;
        /// disposing the lease removes its file, so the helper unbinds and ends.
        /// </summary>
        public static IDisposable Lease(string bus, string folder)
        {
            ValidateBus(bus);
            var lease = new LeaseFile();
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            var helper = Process.Start(new ProcessStartInfo(typeof(UsbTools).Assembly.Location, "--usb-lease " + bus + " \"" + lease.File + "\"") { UseShellExecute = windows, Verb = windows ? "runas" : "" });
            for (int i = 0; i < 60 && !helper.HasExited; i++)
            {
                if (Devices(folder).Any(d => d.BusId == bus && d.Shared)) return lease;
                Thread.Sleep(250);
            }
            lease.Dispose();
            throw new IOException("Telefon paylaşıma açılamadı.");
        }

        sealed class LeaseFile : IDisposable
        {
            public readonly string File = Path.GetTempFileName();
            public void Dispose() { System.IO.File.Delete(File); }
        }
    }
}
