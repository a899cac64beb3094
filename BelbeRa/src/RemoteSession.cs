using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelbeRa
{
    public sealed class RemoteSession : IDisposable
    {
        public readonly string Role;
        public readonly Wire Wire;
        readonly SessionCipher cipher;
        readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        public readonly CancellationTokenSource Cancel = new CancellationTokenSource();
        public int Width = 2560, Quality = 85, DisplayEpoch = 1;
        public int TargetFps = 10;
        public Rectangle CaptureBounds = Screen.PrimaryScreen.Bounds;
        public readonly FrameWindow Frames = new FrameWindow();
        public DateTime LastAck = DateTime.UtcNow;
        public FileTransfer Files;
        public TunnelBridge Bridge;
        public SessionAudio Audio;
        public TaskCompletionSource<bool> RecordPermission;
        public bool VoiceRequested, VoiceEnabled, ComputerAudioRequested;
        public string UsbBusId;
        public string ToolsFolder;
        public string OfferedPhoneId;
        public TaskCompletionSource<bool> UsbReady;
        public IDisposable UsbLease;
        public int Monitor;
        public bool ShowCursor;
        public bool UsbPriorityEnabled = true;
        public long FrameSequence;
        public Task CaptureTask;
        public TaskCompletionSource<long> FrameAck;
        public bool Closed;
        public volatile bool BinaryData = false, DeflateData = false;
        long usbBulkUntil;
        /// <summary>
        /// usbBulkUntil starts at zero, so this stays false until MarkUsbBulk first records a large
        /// transfer.
        /// </summary>
        public bool UsbBulkActive { get { return DateTime.UtcNow.Ticks < Interlocked.Read(ref usbBulkUntil); } }
        /// <summary>
        /// Only transfers of 16384 bytes or more count as bulk. Each one moves the end of the bulk
        /// window to 800 ms from now, so a 20000-byte write keeps UsbBulkActive true for 0.8 s and
        /// a 4000-byte write changes nothing.
        /// </summary>
        public void MarkUsbBulk(int bytes) { if (bytes >= 16384) Interlocked.Exchange(ref usbBulkUntil, DateTime.UtcNow.AddMilliseconds(800).Ticks); }
        public bool PermanentAuthenticated;
        public bool SessionApproved;

        public RemoteSession(string role, Wire wire, SessionCipher cipher)
        {
            Role = role; Wire = wire; this.cipher = cipher;
        }

        public async Task Send(Dictionary<string, object> message)
        {
            // The gate lets only one message be sealed and written at a time. A sender still
            // waiting here gets an OperationCanceledException once Cancel fires.
            await gate.WaitAsync(Cancel.Token).ConfigureAwait(false);
            try
            {
                // Closed is checked after taking the gate, so nothing is sealed with a cipher that
                // Dispose has released.
                if (Closed) throw new OperationCanceledException();
                await Wire.Send(Json.Map("type", "data", "packet", cipher.Seal(message))).ConfigureAwait(false);
            }
            finally { gate.Release(); }
        }

        public Dictionary<string, object> Open(Dictionary<string, object> packet)
        {
            return cipher.Open(packet);
        }

        public void Dispose()
        {
            // A second Dispose call returns here without doing anything.
            if (Closed) return;
            Closed = true;
            // Cancelling first wakes senders waiting on the gate before the parts they use are
            // released.
            Cancel.Cancel();
            if (FrameAck != null) FrameAck.TrySetCanceled();
            if (Files != null) Files.Dispose();
            if (Bridge != null) Bridge.Dispose();
            if (UsbLease != null) UsbLease.Dispose();
            if (Audio != null) Audio.Dispose();
            // Pending waits end as cancelled instead of waiting forever.
            if (RecordPermission != null) RecordPermission.TrySetCanceled();
            if (UsbReady != null) UsbReady.TrySetCanceled();
            cipher.Dispose();
        }
    }
}
