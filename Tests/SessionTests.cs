using System;
using System.IO;
using System.Security.Cryptography;
using BelbeRa;
using Xunit;

[CollectionDefinition("relay")] public class RelayCollection : ICollectionFixture<Relay> { }

[Collection("relay")]
public class SessionTests
{
    readonly Relay relay;
    public SessionTests(Relay relay) { this.relay = relay; }

    [Fact]
    public void PasswordConnectAndChatBothWays()
    {
        using (Peer technician = new Peer(), customer = new Peer())
        {
            Peer.Pair(technician, customer);
            Assert.Equal("technician", Json.S(technician.Wait("session"), "role"));
            technician.Engine.SendChat("merhaba").Wait();
            Assert.Equal("merhaba", Json.S(customer.Wait("chat"), "text"));
            customer.Engine.SendChat("buyrun").Wait();
            Assert.Equal("buyrun", Json.S(technician.Wait("chat", m => !Json.B(m, "mine")), "text"));
        }
    }

    [Fact]
    public void WrongPasswordAndDeclinedQuestionAreRefused()
    {
        using (Peer technician = new Peer(), customer = new Peer())
        {
            var wrong = Assert.Throws<AggregateException>(() => technician.Engine.Connect(customer.Engine.Config.Id, "yanlis").Wait());
            Assert.Equal("Şifre yanlış.", wrong.GetBaseException().Message);
            customer.Answer = false;
            var declined = Assert.Throws<AggregateException>(() => technician.Engine.Connect(customer.Engine.Config.Id, customer.Engine.Password).Wait());
            Assert.IsType<IOException>(declined.GetBaseException());
            Assert.Null(customer.Engine.Session);
        }
    }

    [Fact]
    public void PermanentLinkConnectsWithoutQuestion()
    {
        using (Peer technician = new Peer(), customer = new Peer())
        {
            customer.Answer = false;
            string link = AccessPolicy.Automatic(customer.Engine.Config, true);
            technician.Engine.ConnectLink(link).Wait();
            Assert.True(Json.B(customer.Wait("session"), "permanent"));
            AccessPolicy.Revoke(customer.Engine.Config);
            technician.Engine.Stop(true).Wait();
            Assert.Throws<AggregateException>(() => technician.Engine.ConnectLink(link).Wait());
        }
    }

    [Fact]
    public void ByeEndsTheOtherSide()
    {
        using (Peer technician = new Peer(), customer = new Peer())
        {
            Peer.Pair(technician, customer);
            technician.Engine.Stop(true).Wait();
            customer.Wait("ended");
            Assert.Null(customer.Engine.Session);
        }
    }

    [Fact]
    public void SessionComesBackAfterRelayRestart()
    {
        using (Peer technician = new Peer(), customer = new Peer())
        {
            Peer.Pair(technician, customer);
            relay.Stop(); relay.Start();
            technician.Wait("reconnect", m => Json.B(m, "on"));
            technician.Wait("reconnect", m => !Json.B(m, "on"));
            customer.Wait("reconnect", m => !Json.B(m, "on"));
            technician.Engine.SendChat("geri geldim").Wait();
            Assert.Equal("geri geldim", Json.S(customer.Wait("chat"), "text"));
        }
    }

    [Fact]
    public void ChangedPacketFailsToOpen()
    {
        using (SessionCipher one = new SessionCipher("k", "a", "b"), other = new SessionCipher("x", "a", "b"))
        {
            var packet = Convert.FromBase64String(one.Seal(Json.Map("kind", "chat", "text", "selam")));
            Assert.Equal("selam", Json.S(one.Open(Json.Map("packet", Convert.ToBase64String(packet))), "text"));
            Assert.Throws<CryptographicException>(() => other.Open(Json.Map("packet", Convert.ToBase64String(packet))));
            packet[20] ^= 1;
            Assert.Throws<CryptographicException>(() => one.Open(Json.Map("packet", Convert.ToBase64String(packet))));
        }
    }
}

[Collection("relay")]
public class AudioTests
{
    [Fact]
    public void ComputerSoundRequestComesBackAsItsChannelState()
    {
        using (Peer technician = new Peer(), customer = new Peer())
        {
            Peer.Pair(technician, customer);
            technician.Engine.SetComputerAudio(true).Wait();
            var state = technician.Wait("audio");
            Assert.Equal("computer", Json.S(state, "channel"));
            Assert.False(Json.B(state, "on"));
            Assert.NotEqual("", Json.S(state, "error"));
        }
    }
}
