using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BelbeRa;
using Xunit;

[Collection("relay")]
public class FileTests
{
    readonly Relay relay;
    public FileTests(Relay relay) { this.relay = relay; }

    static string Made(string name, int size)
    {
        string path = Path.Combine(Path.GetTempPath(), name);
        var data = new byte[size]; new Random(size).NextBytes(data); File.WriteAllBytes(path, data);
        return path;
    }

    static string Hash(string path) { using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(path))); }

    static string Received(string name) { return Directory.GetFiles(FileTransfer.DownloadFolder(), "*_" + name).Single(); }

    [Fact]
    public void FilesGoBothWaysWhole()
    {
        using (Peer technician = new Peer(), customer = new Peer())
        {
            Peer.Pair(technician, customer);
            string there = Made("giden-" + Guid.NewGuid().ToString("N") + ".bin", 300000), back = Made("gelen-" + Guid.NewGuid().ToString("N") + ".bin", 1000);
            technician.Engine.SendFile(there).Wait();
            Assert.Equal(Hash(there), Hash(Received(Path.GetFileName(there))));
            customer.Engine.SendFile(back).Wait();
            Assert.Equal(Hash(back), Hash(Received(Path.GetFileName(back))));
        }
    }

    [Fact]
    public void TransferSurvivesRelayRestart()
    {
        using (Peer technician = new Peer(), customer = new Peer())
        {
            Peer.Pair(technician, customer);
            string path = Made("uzun-" + Guid.NewGuid().ToString("N") + ".bin", 24 << 20);
            var sending = technician.Engine.SendFile(path);
            customer.Wait("transfer", m => Json.S(m, "text").StartsWith("Alınıyor"));
            relay.Stop(); relay.Start();
            sending.Wait();
            Assert.Equal(Hash(path), Hash(Received(Path.GetFileName(path))));
        }
    }

    [Fact]
    public void SendFailedWhileTheRelayIsDownIsCancelledAtTheReceiver()
    {
        using (Peer technician = new Peer(), customer = new Peer())
        {
            Peer.Pair(technician, customer);
            string path = Made("kopan-" + Guid.NewGuid().ToString("N") + ".bin", 24 << 20);
            var sending = technician.Engine.SendFile(path);
            customer.Wait("transfer", m => Json.S(m, "text").StartsWith("Alınıyor"));
            relay.Stop();
            Assert.Throws<AggregateException>(() => sending.Wait());
            relay.Start();
            customer.Wait("transfer", m => Json.S(m, "text") == "Dosya aktarımı iptal edildi.");
            Assert.Empty(Directory.GetFiles(FileTransfer.DownloadFolder(), "*_" + Path.GetFileName(path) + "*"));
        }
    }

    [Fact]
    public void RecordingRefusedByTheCustomerIsFalse()
    {
        using (Peer technician = new Peer(), customer = new Peer())
        {
            Peer.Pair(technician, customer);
            customer.Answer = false;
            Assert.False(technician.Engine.RequestRecording().Result);
            // The customer answers only once the second request was refused, so the first is still pending then.
            var answer = new ManualResetEventSlim();
            customer.Engine.Ask = question => answer.Wait(30000);
            var first = technician.Engine.RequestRecording();
            Assert.Throws<AggregateException>(() => technician.Engine.RequestRecording().Wait());
            answer.Set();
            Assert.True(first.Result);
        }
    }

    [Fact]
    public void AviHasRiffStructureFramesAndSize()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".avi");
        var jpeg = new byte[] { 0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9 };
        using (var recording = new AviRecording(path, 320, 200, jpeg)) { Thread.Sleep(450); recording.Update(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }, 320, 200); Thread.Sleep(300); }
        var data = File.ReadAllBytes(path);
        Func<int, string> four = at => Encoding.ASCII.GetString(data, at, 4);
        Func<int, int> number = at => BitConverter.ToInt32(data, at);
        Assert.Equal(new[] { "RIFF", "AVI ", "hdrl", "avih", "strh", "vids", "MJPG", "movi" }, new[] { four(0), four(8), four(20), four(24), four(100), four(108), four(112), four(220) });
        Assert.Equal(data.Length - 8, number(4));
        int frames = number(48);
        Assert.InRange(frames, 5, 12);
        Assert.Equal(frames, number(140));
        Assert.Equal(new[] { 320, 200 }, new[] { number(64), number(68) });
        int index = 220 + number(216);
        Assert.Equal("idx1", four(index));
        Assert.Equal(frames * 16, number(index + 4));
        Assert.Equal(4, number(index + 8 + (frames - 1) * 16 + 12));
    }
}
