using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using BelbeRa;
using Xunit;

[Collection("relay")]
public class ScreenTests
{
    static Size FrameSize(Peer technician, Func<Size, bool> match)
    {
        while (true)
            using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String(Json.S(technician.Wait("frame"), "jpeg")))))
                if (match(image.Size)) return image.Size;
    }

    [Fact]
    public void FramesFollowTheCustomerScreenAndQuality()
    {
        using (Peer technician = new Peer(), customer = new Peer())
        {
            Peer.Pair(technician, customer);
            Assert.Equal(Screen.PrimaryScreen.Bounds.Size, FrameSize(technician, size => true));
            technician.Engine.CustomQuality(640, 40, 5).Wait();
            FrameSize(technician, size => size == new Size(640, Screen.PrimaryScreen.Bounds.Height * 640 / Screen.PrimaryScreen.Bounds.Width));
        }
    }

    [Fact]
    public void InputMovesThePointerUnlessItsEpochIsOld()
    {
        using (Peer technician = new Peer(), customer = new Peer())
        {
            Peer.Pair(technician, customer);
            var bounds = Screen.PrimaryScreen.Bounds;
            technician.Engine.SendInput(Json.Map("type", "mouse", "action", "move", "x", 80, "y", 60, "w", 320, "h", 200, "epoch", 0)).Wait();
            technician.Engine.SendInput(Json.Map("type", "mouse", "action", "move", "x", 160, "y", 100, "w", 320, "h", 200, "epoch", 1)).Wait();
            var expected = new Point(bounds.Width / 2, bounds.Height / 2);
            for (int i = 0; i < 50 && Cursor.Position != expected; i++) Thread.Sleep(100);
            Assert.Equal(expected, Cursor.Position);
            technician.Engine.SendInput(Json.Map("type", "mouse", "action", "move", "x", 80, "y", 60, "w", 320, "h", 200, "epoch", 0)).Wait();
            technician.Engine.SendChat("sonra").Wait();
            customer.Wait("chat");
            Assert.Equal(expected, Cursor.Position);
        }
    }

    [Fact]
    public void SwapTurnsTheRolesRound()
    {
        using (Peer technician = new Peer(), customer = new Peer())
        {
            Peer.Pair(technician, customer);
            technician.Engine.PerformAction("swap").Wait();
            Assert.Equal("technician", Json.S(customer.Wait("session"), "role"));
            Assert.Equal("customer", technician.Engine.Session.Role);
            customer.Wait("frame");
        }
    }
}
