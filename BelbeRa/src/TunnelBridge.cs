using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace BelbeRa
{
    /// <summary>
    /// TCP streams over the session: the technician listens on a local port, each connection
    /// opens a tunnel to the customer's usbipd (3240) or adb server (5037), once the customer has
    /// allowed that target. Each direction is paced by a TransferWindow with cumulative acks.
    /// </summary>
    public sealed class TunnelBridge : IDisposable
    {
        /// <summary>
        /// Only these two names map to a port. An allowed but unknown name fails the lookup and is
        /// answered with tunnel-close.
        /// </summary>
        static readonly Dictionary<string, int> ports = new Dictionary<string, int> { { "usbip", 3240 }, { "adb", 5037 } };
        readonly RemoteSession session;
        readonly ConcurrentDictionary<string, Channel> channels = new ConcurrentDictionary<string, Channel>();
        readonly ConcurrentDictionary<string, bool> allowed = new ConcurrentDictionary<string, bool>();
        readonly List<TcpListener> listeners = new List<TcpListener>();

        /// <summary>
        /// Eight chunks of at most 60 KiB cap the unacknowledged data at 480 KiB per direction.
        /// </summary>
        sealed class Channel { public TcpClient Client; public NetworkStream Stream; public readonly TransferWindow Window = new TransferWindow(8); }

        public TunnelBridge(RemoteSession session) { this.session = session; }

        public void Allow(string target) { allowed[target] = true; }

        public int Listen(string target)
        {
            // Port 0 lets the OS pick a free port, and the listener binds to loopback only.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            lock (listeners) listeners.Add(listener);
            Accept(listener, target);
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        async void Accept(TcpListener listener, string target)
        {
            while (true)
            {
                TcpClient client;
                // Stopping the listener makes the accept throw, which is how this loop ends.
                try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); } catch (Exception) { return; }
                string id = Guid.NewGuid().ToString("N");
                // The channel is registered before tunnel-open is sent, so data or acks for the id
                // find it.
                var channel = Add(id, client);
                // After a failed send this listener accepts no further connections.
                try { await session.Send(Json.Map("kind", "tunnel-open", "id", id, "target", target)).ConfigureAwait(false); } catch (Exception) { Close(id, false); return; }
                Pump(id, channel);
            }
        }

        Channel Add(string id, TcpClient client) { var channel = new Channel { Client = client, Stream = client.GetStream() }; channels[id] = channel; return channel; }

        async void Pump(string id, Channel channel)
        {
            // 60 << 10 is 61440 bytes, which Base64 turns into 81920 characters per frame.
            var buffer = new byte[60 << 10];
            try
            {
                int read;
                while ((read = await channel.Stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    // The bytes just read stay in the buffer until a slot frees. No further read
                    // happens meanwhile.
                    await channel.Window.WaitSlot(session.Cancel.Token).ConfigureAwait(false);
                    session.MarkUsbBulk(read);
                    await session.Send(Json.Map("kind", "tunnel-data", "id", id, "seq", channel.Window.Sent(), "data", Convert.ToBase64String(buffer, 0, read))).ConfigureAwait(false);
                }
            }
            catch (Exception) { }
            // This runs on end of stream, read failure, cancellation or window timeout, and the
            // peer is told.
            Close(id, true);
        }

        void Close(string id, bool tell)
        {
            Channel channel;
            // TryRemove lets only the first caller close the channel and notify the peer.
            if (!channels.TryRemove(id, out channel)) return;
            channel.Client.Close(); channel.Window.Dispose();
            // The send is not awaited. ContinueWith reads Exception so a failed send does not go
            // unobserved.
            if (tell && !session.Closed) session.Send(Json.Map("kind", "tunnel-close", "id", id)).ContinueWith(task => task.Exception);
        }

        public async Task Handle(Dictionary<string, object> m)
        {
            string kind = Json.S(m, "kind"), id = Json.S(m, "id"), target = Json.S(m, "target");
            Channel channel;
            // The channel is null for unknown or already closed ids, and their data and acks are
            // dropped.
            channels.TryGetValue(id, out channel);
            // Only the customer side opens outbound connections. Elsewhere a tunnel-open is
            // ignored.
            if (kind == "tunnel-open" && session.Role == "customer")
            {
                var client = new TcpClient();
                try
                {
                    if (!allowed.ContainsKey(target)) throw new UnauthorizedAccessException("Bu tünel için izin yok.");
                    await client.ConnectAsync(IPAddress.Loopback, ports[target]).ConfigureAwait(false);
                }
                catch (Exception) { client.Close(); await session.Send(Json.Map("kind", "tunnel-close", "id", id)).ConfigureAwait(false); return; }
                // The same id carries the customer's return traffic.
                Pump(id, Add(id, client));
            }
            else if (kind == "tunnel-data" && channel != null)
            {
                var data = Convert.FromBase64String(Json.S(m, "data"));
                session.MarkUsbBulk(data.Length);
                try { await channel.Stream.WriteAsync(data, 0, data.Length).ConfigureAwait(false); }
                catch (Exception) { Close(id, true); return; }
                // The seq is echoed only after the bytes reach the local socket, so the sender's
                // window tracks delivered data.
                await session.Send(Json.Map("kind", "tunnel-ack", "id", id, "seq", Json.N(m, "seq"))).ConfigureAwait(false);
            }
            else if (kind == "tunnel-ack" && channel != null) channel.Window.Acknowledge(Json.N(m, "seq"));
            else if (kind == "tunnel-close") Close(id, false);
        }

        public void Dispose()
        {
            lock (listeners) foreach (var listener in listeners) listener.Stop();
            // Keys is a snapshot, so Close can remove entries while this loop runs.
            foreach (var id in channels.Keys) Close(id, false);
        }
    }
}
