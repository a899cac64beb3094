using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BelbeRa
{
    /// <summary>
    /// One WebSocket connection to the relay, registered under this computer's ID.
    /// </summary>
    public sealed class Wire : IDisposable
    {
        public static string Relay = Environment.GetEnvironmentVariable("BELBERA_RELAY") ?? "wss://relay.valvitor.example/ws";
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        // The socket takes one receive at a time, so every message is read through this one buffer.
        readonly byte[] buffer = new byte[65536];
        public bool IsOpen { get { return socket.State == WebSocketState.Open; } }

        public static async Task<Wire> Open(string id)
        {
            var wire = new Wire();
            try
            {
                await wire.socket.ConnectAsync(new Uri(Relay), CancellationToken.None).ConfigureAwait(false);
                await wire.Send(Json.Map("type", "register", "id", id)).ConfigureAwait(false);
                return wire;
            }
            catch { wire.Dispose(); throw; }
        }

        public async Task Send(Dictionary<string, object> message)
        {
            var bytes = Encoding.UTF8.GetBytes(Json.Encode(message));
            await gate.WaitAsync().ConfigureAwait(false);
            try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
            // Mono reports an aborted socket as disposed; senders expect a WebSocketException.
            catch (ObjectDisposedException ex) { throw new WebSocketException("Sunucu bağlantısı kapalı.", ex); }
            finally { gate.Release(); }
        }

        /// <summary>
        /// The next message, or null once the relay closes the connection.
        /// </summary>
        public async Task<Dictionary<string, object>> Receive()
        {
            using (var text = new MemoryStream())
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close) return null;
                    text.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage) return Json.Decode(Encoding.UTF8.GetString(text.ToArray()));
                }
            }
        }

        /// <summary>
        /// Abort releases the connection; later sends then fail as a WebSocketException, which
        /// the senders of an old session (FileTransfer) wait through until a new one is bound.
        /// </summary>
        public void Dispose() { socket.Abort(); }
    }

    /// <summary>
    /// AES-CBC with HMAC-SHA256 over IV and cipher text; both keys come from the secret and the two
    /// nonces, so only a peer with the same secret can open what the other seals.
    /// </summary>
    public sealed class SessionCipher : IDisposable
    {
        readonly Aes aes = Aes.Create();
        readonly HMACSHA256 mac;
        bool disposed;

        public SessionCipher(string secret, string technicianNonce, string customerNonce)
        {
            using (var derive = new Rfc2898DeriveBytes(secret, Encoding.UTF8.GetBytes("belbera:" + technicianNonce + ":" + customerNonce), 10000))
            {
                aes.Key = derive.GetBytes(32);
                mac = new HMACSHA256(derive.GetBytes(32));
            }
        }

        /// <summary>
        /// A session that Dispose has closed meanwhile fails as cancelled, as RemoteSession.Send does.
        /// </summary>
        public string Seal(Dictionary<string, object> message)
        {
            var iv = Crypto.Random(16);
            byte[] plain = Encoding.UTF8.GetBytes(Json.Encode(message)), sealedText;
            lock (aes)
            {
                if (disposed) throw new OperationCanceledException();
                using (var encryptor = aes.CreateEncryptor(aes.Key, iv)) sealedText = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                var packet = new byte[16 + sealedText.Length + 32];
                Buffer.BlockCopy(iv, 0, packet, 0, 16); Buffer.BlockCopy(sealedText, 0, packet, 16, sealedText.Length);
                Buffer.BlockCopy(mac.ComputeHash(packet, 0, packet.Length - 32), 0, packet, packet.Length - 32, 32);
                return Crypto.B64(packet);
            }
        }

        /// <summary>
        /// Throws CryptographicException when the tag does not match (wrong key or a changed byte).
        /// </summary>
        public Dictionary<string, object> Open(Dictionary<string, object> message)
        {
            var packet = Convert.FromBase64String(Json.S(message, "packet"));
            if (packet.Length < 64) throw new CryptographicException("Paket çok kısa.");
            byte[] plain;
            lock (aes)
            {
                if (disposed) throw new OperationCanceledException();
                var tag = mac.ComputeHash(packet, 0, packet.Length - 32);
                int difference = 0;
                for (int index = 0; index < 32; index++) difference |= tag[index] ^ packet[packet.Length - 32 + index];
                if (difference != 0) throw new CryptographicException("Paket doğrulanamadı.");
                var iv = new byte[16]; Buffer.BlockCopy(packet, 0, iv, 0, 16);
                using (var decryptor = aes.CreateDecryptor(aes.Key, iv)) plain = decryptor.TransformFinalBlock(packet, 16, packet.Length - 48);
            }
            return Json.Decode(Encoding.UTF8.GetString(plain));
        }

        public void Dispose() { lock (aes) { disposed = true; aes.Dispose(); mac.Dispose(); } }
    }
}
