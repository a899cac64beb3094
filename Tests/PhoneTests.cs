using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelbeRa;
using Xunit;

[Collection("relay")]
public class PhoneTests
{
    static bool Shared(string bus) { return UsbTools.Devices(SupportEngine.Tools).Single(d => d.BusId == bus).Shared; }

    [Fact]
    public void OfferedPhoneAttachesThroughTheTunnelAndForeignConsentIsRefused()
    {
        using (var server = Process.Start(new ProcessStartInfo("python3", Path.Combine(Relay.Stubs(), "tools", "usbipd") + " server") { UseShellExecute = false }))
        using (Peer technician = new Peer(), customer = new Peer())
        {
            Thread.Sleep(500);
            Peer.Pair(technician, customer);
            technician.Engine.ConnectPhone().Wait();
            Assert.StartsWith("Android telefon", Json.S(technician.Wait("usb-offer"), "name"));
            string consent = technician.Engine.Session.OfferedPhoneId;
            technician.Engine.Session.OfferedPhoneId = Guid.NewGuid().ToString("N");
            Assert.Contains("geçerli değil", Assert.Throws<AggregateException>(() => technician.Engine.ConnectPhone().Wait()).GetBaseException().Message);
            technician.Engine.Session.OfferedPhoneId = consent;
            technician.Engine.ConnectPhone().Wait();
            Assert.StartsWith("Telefon bağlandı", Json.S(technician.Wait("usb-status", m => Json.S(m, "text").StartsWith("Telefon bağlandı")), "text"));
            Assert.True(Shared("1-4"));
            technician.Engine.Stop(true).Wait();
            customer.Wait("ended");
            for (int i = 0; i < 40 && Shared("1-4"); i++) Thread.Sleep(250);
            Assert.False(Shared("1-4"));
            server.Kill();
        }
    }

    [Fact]
    public void FastAdbListsWhatTheCustomerAdbServerSees()
    {
        using (Peer technician = new Peer(), customer = new Peer())
        {
            Peer.Pair(technician, customer);
            technician.Engine.ConnectFastPhone().Wait();
            var ready = technician.Wait("usb-status", m => Json.S(m, "text").StartsWith("Hızlı ADB hazır"));
            Assert.IsType<string[]>(ready["devices"]);
            UsbTools.Tool(SupportEngine.Tools, "adb", "kill-server");
        }
    }

    [Fact]
    public void ConsentHoldsForItsOwnSessionUntilExpiry()
    {
        var now = DateTime.UtcNow;
        var consent = new UsbOfferConsent("1-4", "Telefon", now);
        Assert.Throws<ArgumentException>(() => new UsbOfferConsent("1-4; rm", "Telefon", now));
        Assert.False(consent.Allows(consent.Id, "a", now));
        Assert.True(consent.Publish("a", now));
        Assert.False(consent.Publish("b", now));
        Assert.True(consent.Allows(consent.Id, "a", now));
        Assert.False(consent.Allows(consent.Id, "b", now));
        Assert.False(consent.Allows("other", "a", now));
        Assert.False(consent.Allows(consent.Id, "a", now.AddMinutes(10)));
    }

    [Fact]
    public void TransferWindowFillsAcknowledgesCumulativelyAndRefusesBadAcks()
    {
        using (var window = new TransferWindow(2))
        {
            window.Sent(); window.Sent();
            Assert.Throws<InvalidOperationException>(() => window.Sent());
            var slot = window.WaitSlot(CancellationToken.None);
            Assert.False(slot.IsCompleted);
            window.Acknowledge(2);
            Assert.True(slot.Wait(5000));
            Assert.True(window.Drain(CancellationToken.None).Wait(5000));
            Assert.Throws<InvalidDataException>(() => window.Acknowledge(3));
            window.Acknowledge(1);
        }
    }

    [Fact]
    public void LeaseHelperBindsWhileTheFileStandsAndRefusesABadBus()
    {
        Assert.Equal(2, UsbTools.RunLease("bad", "x"));
        string lease = Path.GetTempFileName();
        var helper = Task.Run(() => UsbTools.RunLease("2-1", lease));
        for (int i = 0; i < 40 && !Shared("2-1"); i++) Thread.Sleep(250);
        Assert.True(Shared("2-1"));
        File.Delete(lease);
        Assert.Equal(0, helper.Result);
        Assert.False(Shared("2-1"));
    }
}
