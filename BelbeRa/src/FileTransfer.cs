/*
 * Transfers files in both directions over a RemoteSession. The sender offers a file, waits for a
 * ready reply, streams numbered chunks with at most eight unacknowledged, and finishes with a
 * SHA-256 digest that the receiver must match before it renames its .part file into place.
 * SendReliable stores each outbound packet in packets under a key such as "id/ready", "id/<seq>"
 * or "id/done", and waiting holds the matching completion source that Handle resolves when the
 * reply arrives. Pause drops the session and Bind attaches a new one, replaying receiver state and
 * unanswered packets so a transfer can resume after a reconnect. Handle processes incoming
 * messages one at a time, and only one SendFile runs at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BelbeRa
{
    public sealed class FileTransfer : IDisposable
    {
        /// <summary>
        /// Both the read size and the largest chunk the receiver accepts.
        /// </summary>
        const int Chunk = 128 << 10;
        /// <summary>
        /// 1 &lt;&lt; 30 is 1,073,741,824 bytes; it caps both the sender's file length and the size
        /// the receiver accepts in an offer.
        /// </summary>
        const long Limit = 1 << 30;
        /// <summary>
        /// Null while paused; SendReliable re-reads it on every attempt, so a session attached by
        /// Bind is picked up mid-transfer.
        /// </summary>
        volatile RemoteSession session;
        readonly Action<string> progress;
        volatile bool closed;

        /// <summary>
        /// Returns 0 on success and allocates the path with CoTaskMem, which the caller must free.
        /// </summary>
        [DllImport("shell32.dll")]
        static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);

        /// <summary>
        /// Resolves the known folder for the given GUID and falls back to UserProfile\Downloads
        /// when the call fails.
        /// </summary>
        public static string DownloadFolder()
        {
            IntPtr ptr;
            string root;
            if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out ptr) == 0)
            {
                // The finally block frees the native string even if the conversion throws.
                try { root = Marshal.PtrToStringUni(ptr); }
                finally { Marshal.FreeCoTaskMem(ptr); }
            }
            else root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            // Received files always go into the "BelbeRa" subfolder.
            return Path.Combine(root, "BelbeRa");
        }
        /// <summary>
        /// Cancelled by Dispose; this stops retry delays, reply timeouts, gate waits and file I/O.
        /// </summary>
        readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Maps a packet key to the completion source for its expected reply; each key can have
        /// only one waiter at a time.
        /// </summary>
        readonly ConcurrentDictionary<string, TaskCompletionSource<Dictionary<string, object>>> waiting = new ConcurrentDictionary<string, TaskCompletionSource<Dictionary<string, object>>>();
        /// <summary>
        /// Holds the last reliably sent message under each key until its reply arrives, so Replay
        /// can resend it on a new session.
        /// </summary>
        readonly ConcurrentDictionary<string, Dictionary<string, object>> packets = new ConcurrentDictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// Receiver state per transfer id; at most three entries are admitted.
        /// </summary>
        readonly ConcurrentDictionary<string, Incoming> incoming = new ConcurrentDictionary<string, Incoming>();
        /// <summary>
        /// Ids received completely, so a repeated offer or end is answered with file-done instead
        /// of starting a new transfer.
        /// </summary>
        readonly ConcurrentDictionary<string, bool> completed = new ConcurrentDictionary<string, bool>();
        readonly SemaphoreSlim sendGate = new SemaphoreSlim(1, 1);
        readonly SemaphoreSlim receiveGate = new SemaphoreSlim(1, 1);

        public FileTransfer(RemoteSession session, Action<string> progress) { this.session = session; this.progress = progress; }

        /// <summary>
        /// While the session is null, SendReliable keeps retrying every 150 ms and Reply drops its
        /// message.
        /// </summary>
        public void Pause() { session = null; }

        /// <summary>
        /// Ignored after Dispose.
        /// </summary>
        public void Bind(RemoteSession current)
        {
            if (closed) return;
            session = current;
            Replay(current);
        }

        /// <summary>
        /// Runs on a new session: it re-announces each incoming transfer with its last in-order
        /// sequence, then sends file-done for finished ids, and finally resends unanswered packets
        /// with ready first, chunks by sequence and done last. It swallows every exception, so a
        /// send failure or a session change ends the replay early.
        /// </summary>
        async void Replay(RemoteSession current)
        {
            try
            {
                foreach (var item in incoming.ToArray())
                    await SendOn(current, Json.Map("kind", "file-ready", "id", item.Key, "window", 8, "maxChunk", Chunk, "seq", item.Value.Sequence)).ConfigureAwait(false);
                foreach (string id in completed.Keys)
                    await SendOn(current, Json.Map("kind", "file-done", "id", id)).ConfigureAwait(false);
                foreach (var pending in packets.ToArray().OrderBy(x => Order(x.Key)))
                    if (packets.ContainsKey(pending.Key)) await SendOn(current, pending.Value).ConfigureAwait(false);
            }
            catch { }
        }

        /// <summary>
        /// For example, "x/ready" gives 0, "x/7" gives 7, "x/done" gives long.MaxValue, and
        /// "x/cancel" fails to parse and gives 1.
        /// </summary>
        static long Order(string key)
        {
            if (key.EndsWith("/ready")) return 0;
            if (key.EndsWith("/done")) return long.MaxValue;
            long seq;
            if (!long.TryParse(key.Substring(key.LastIndexOf('/') + 1), out seq)) return 1;
            return seq;
        }

        async Task SendOn(RemoteSession current, Dictionary<string, object> message)
        {
            // Aborts the replay once the session it was started for has been replaced or closed.
            if (closed || !object.ReferenceEquals(current, session) || current.Closed) throw new OperationCanceledException();
            await current.Send(message).ConfigureAwait(false);
        }

        /// <summary>
        /// Records the message for replay before the first attempt. It then sends on whatever
        /// session is current, swallowing transport errors and cancellations that occur while not
        /// closed, and retries every 150 ms. It returns after the first successful send without
        /// waiting for a reply, and throws IOException if no send succeeds within 60 seconds.
        /// </summary>
        async Task SendReliable(string key, Dictionary<string, object> message)
        {
            packets[key] = message;
            DateTime until = DateTime.UtcNow.AddSeconds(60);
            while (!closed)
            {
                lifetime.Token.ThrowIfCancellationRequested();
                RemoteSession current = session;
                if (current != null && !current.Closed && current.Wire.IsOpen)
                {
                    try { await current.Send(message).ConfigureAwait(false); return; }
                    catch (OperationCanceledException) { if (closed) throw; }
                    catch (IOException) { }
                    catch (WebSocketException) { }
                }
                if (DateTime.UtcNow > until) throw new IOException("Dosya aktarımı için bağlantı yeniden kurulamadı.");
                await Task.Delay(150, lifetime.Token).ConfigureAwait(false);
            }
            // Reached only when closed becomes true between attempts.
            throw new OperationCanceledException();
        }

        /// <summary>
        /// Makes a single best-effort attempt that is neither stored nor retried. A lost reply is
        /// recovered when the sender's Replay resends the packet that prompted it.
        /// </summary>
        async Task Reply(Dictionary<string, object> m)
        {
            RemoteSession current = session;
            if (current == null || current.Closed) return;
            try { await current.Send(m).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (IOException) { }
            catch (WebSocketException) { }
        }

        Task<Dictionary<string, object>> Expect(string key)
        {
            var source = new TaskCompletionSource<Dictionary<string, object>>();
            // Fails when a waiter for the same key already exists.
            if (!waiting.TryAdd(key, source)) throw new IOException("Dosya isteği çakıştı.");
            return source.Task;
        }

        /// <summary>
        /// Times out after 60 seconds. A reply carrying a non-empty "error" field, such as
        /// file-error, becomes an IOException.
        /// </summary>
        async Task<Dictionary<string, object>> Wait(Task<Dictionary<string, object>> task)
        {
            if (await Task.WhenAny(task, Task.Delay(60000, lifetime.Token)).ConfigureAwait(false) != task)
                throw new IOException("Dosya aktarımında yanıt alınamadı.");
            // A source cancelled by Dispose or by SendFile's cleanup throws here.
            var response = await task.ConfigureAwait(false);
            if (Json.S(response, "error", "") != "") throw new IOException(Json.S(response, "error", ""));
            return response;
        }

        /// <summary>
        /// Removes the stored packet even when nobody waits, so Replay stops resending it, and then
        /// resolves any waiter.
        /// </summary>
        void Complete(string key, Dictionary<string, object> m)
        {
            Dictionary<string, object> ignored;
            packets.TryRemove(key, out ignored);
            TaskCompletionSource<Dictionary<string, object>> source;
            if (waiting.TryRemove(key, out source)) source.TrySetResult(m);
        }

        /// <summary>
        /// Handles a ready message sent after a reconnect, whose seq counts as acknowledging every
        /// chunk up to it. For example, seq 5 with waiters on "id/4" and "id/6" completes only
        /// "id/4"; the "ready" and "done" keys fail to parse and are skipped.
        /// </summary>
        void AcknowledgeThrough(string id, long seq)
        {
            foreach (string key in waiting.Keys.Where(k => k.StartsWith(id + "/")).ToArray())
            {
                long acknowledged;
                if (long.TryParse(key.Substring(id.Length + 1), out acknowledged) && acknowledged <= seq)
                    Complete(key, Json.Map("seq", acknowledged));
            }
        }

        void RemoveIncoming(string id)
        {
            Incoming ignored;
            incoming.TryRemove(id, out ignored);
        }

        bool CompressionAllowed()
        {
            RemoteSession current = session;
            return current != null && current.DeflateData;
        }

        bool BinaryAllowed()
        {
            RemoteSession current = session;
            return current != null && current.BinaryData;
        }

        public async Task SendFile(string path)
        {
            await sendGate.WaitAsync(lifetime.Token).ConfigureAwait(false);
            // The "N" format yields 32 hex characters, which matches the receiver's length check.
            string id = Guid.NewGuid().ToString("N");
            try
            {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length > Limit) throw new IOException("Dosya bulunamadı veya 1 GB sınırını aşıyor.");
            string name = info.Name;
            // The waiter is registered before the offer goes out, because Complete discards a
            // reply for which no waiter exists yet.
            var ready = Expect(id + "/ready");
            await SendReliable(id + "/ready", Json.Map("kind", "file-offer", "id", id, "name", name, "size", info.Length)).ConfigureAwait(false);
            await Wait(ready).ConfigureAwait(false);
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, Chunk, true))
            using (var hash = SHA256.Create())
            {
                var buffer = new byte[Chunk];
                long sequence = 0;
                long sourceBytes = 0;
                var sent = new List<Task<Dictionary<string, object>>>();
                DateTime report = DateTime.MinValue;
                int read;
                // Each read returns at most Chunk bytes, so every chunk passes the receiver's size
                // check.
                while ((read = await file.ReadAsync(buffer, 0, buffer.Length, lifetime.Token).ConfigureAwait(false)) > 0)
                {
                    // Hashes the file bytes before any compression or base64 encoding, which
                    // matches what the receiver writes.
                    hash.TransformBlock(buffer, 0, read, null, 0);
                    sequence++;
                    sent.Add(Wait(Expect(id + "/" + sequence)));
                    // The copy is needed because buffer is reused by the next read while this
                    // message stays in packets for replay.
                    var data = new byte[read];
                    Buffer.BlockCopy(buffer, 0, data, 0, read);
                    // Sends raw bytes with a compress flag when the session allows binary data,
                    // and base64 text otherwise. A full chunk encodes to 174,764 characters, which
                    // is under the receiver's 256 KiB limit.
                    await SendReliable(id + "/" + sequence, BinaryAllowed()
                        ? Json.Map("kind", "file-chunk", "id", id, "seq", sequence, "rawData", data, "compress", CompressionAllowed())
                        : Json.Map("kind", "file-chunk", "id", id, "seq", sequence, "data", Crypto.B64(data))).ConfigureAwait(false);
                    sourceBytes += read;
                    // Enforces the eight-chunk window: it blocks until at least one ack arrives,
                    // then drains every finished task. Awaiting a finished task rethrows any error
                    // or timeout it hit.
                    if (sent.Count >= 8)
                    {
                        await Task.WhenAny(sent).ConfigureAwait(false);
                        foreach (var done in sent.Where(t => t.IsCompleted).ToArray())
                        {
                            await done.ConfigureAwait(false);
                            sent.Remove(done);
                        }
                    }
                    // Reports at most every 250 ms using integer percent, and guards against
                    // division by zero for an empty file.
                    if (DateTime.UtcNow - report > TimeSpan.FromMilliseconds(250)) { progress("Gönderiliyor: " + name + " · " + (info.Length == 0 ? 100 : sourceBytes * 100 / info.Length) + "%"); report = DateTime.UtcNow; }
                }
                // Every chunk must be acknowledged before file-end, so the receiver has written
                // all the data before it checks the digest.
                await Task.WhenAll(sent).ConfigureAwait(false);
                hash.TransformFinalBlock(new byte[0], 0, 0);
                var finished = Expect(id + "/done");
                await SendReliable(id + "/done", Json.Map("kind", "file-end", "id", id, "sha256", Crypto.Hex(hash.Hash))).ConfigureAwait(false);
                await Wait(finished).ConfigureAwait(false);
            }
            progress("Gönderildi: " + name + " · SHA-256 doğrulandı.");
            }
            catch (Exception)
            {
                // The cancel is retried like any packet, not awaited, so one sent while the
                // connection is down still reaches the receiver and the original exception is the
                // one rethrown.
                _ = SendReliable(id + "/cancel", Json.Map("kind", "file-cancel", "id", id));
                throw;
            }
            finally
            {
                // Cancels any waiters still pending for this id, such as chunks left in the window
                // after a failure, and drops its stored packets so Replay will not resend them.
                foreach (string key in waiting.Keys.Where(k => k.StartsWith(id + "/")).ToArray())
                {
                    TaskCompletionSource<Dictionary<string, object>> left;
                    if (waiting.TryRemove(key, out left)) left.TrySetCanceled();
                }
                foreach (string key in packets.Keys.Where(k => k.StartsWith(id + "/")).ToArray())
                {
                    Dictionary<string, object> ignored;
                    packets.TryRemove(key, out ignored);
                }
                sendGate.Release();
            }
        }

        /// <summary>
        /// Checks closed before queuing, then runs messages strictly one after another.
        /// </summary>
        public async Task Handle(Dictionary<string, object> m)
        {
            if (closed) return;
            await receiveGate.WaitAsync(lifetime.Token).ConfigureAwait(false);
            try { await HandleOrdered(m).ConfigureAwait(false); }
            finally { receiveGate.Release(); }
        }

        async Task HandleOrdered(Dictionary<string, object> m)
        {
            if (closed) return;
            string kind = Json.S(m, "kind", "");
            string id = Json.S(m, "id", "");
            // Ids that are not 32 characters long are ignored.
            if (id.Length != 32) return;
            if (kind == "file-ready") { Complete(id + "/ready", m); AcknowledgeThrough(id, Json.N(m, "seq", 0)); return; }
            if (kind == "file-ack") { Complete(id + "/" + Json.N(m, "seq", 0), m); return; }
            if (kind == "file-done") { Complete(id + "/done", m); return; }
            // Fails every waiter for this id; Wait turns the error text into an IOException.
            if (kind == "file-error")
            {
                foreach (string key in waiting.Keys.Where(k => k.StartsWith(id + "/")).ToArray()) Complete(key, m);
                return;
            }
            try
            {
                // A repeated offer or end receives file-done again so a sender that missed the
                // first reply can finish; other messages for a finished id are ignored.
                if (completed.ContainsKey(id))
                {
                    if (kind == "file-end" || kind == "file-offer") await Reply(Json.Map("kind", "file-done", "id", id)).ConfigureAwait(false);
                    return;
                }
                if (kind == "file-offer")
                {
                    Incoming existing;
                    // A re-offer after a reconnect resumes the transfer when the size matches,
                    // reporting the sequence reached so far.
                    if (incoming.TryGetValue(id, out existing))
                    {
                        if (existing.Size != Json.N(m, "size", 0)) throw new IOException("Dosya yeniden başlatma bilgisi uyuşmadı.");
                        await Reply(Json.Map("kind", "file-ready", "id", id, "window", 8, "maxChunk", Chunk, "seq", existing.Sequence)).ConfigureAwait(false);
                        return;
                    }
                    // Rejects a fourth concurrent transfer and any size outside the range 0 to
                    // Limit.
                    if (incoming.Count >= 3 || Json.N(m, "size", -1) < 0 || Json.N(m, "size", 0) > Limit) throw new IOException("Dosya kabul sınırı aşıldı.");
                    // Strips directory parts, replaces invalid characters with '_', trims trailing
                    // spaces and dots, caps the length at 120, and falls back to a default name.
                    string name = Path.GetFileName(Json.S(m, "name", ""));
                    foreach (char bad in Path.GetInvalidFileNameChars()) name = name.Replace(bad, '_');
                    name = name.Trim().TrimEnd('.');
                    if (name.Length > 120) name = name.Substring(0, 120);
                    if (name.Length == 0) name = "dosya.bin";
                    name = "_" + name;
                    string folder = DownloadFolder(); Directory.CreateDirectory(folder);
                    // The name has the form yyyyMMdd-HHmmss-<first eight id characters>_<name>,
                    // using local time.
                    string target = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + id.Substring(0, 8) + name);
                    var created = new Incoming { Name = name, Target = target, Part = target + ".part", Size = Json.N(m, "size", 0) };
                    // CreateNew throws if the .part file already exists; the catch below reports
                    // that as file-error.
                    created.Stream = new FileStream(created.Part, FileMode.CreateNew, FileAccess.Write, FileShare.None, Chunk, true);
                    incoming[id] = created;
                    await Reply(Json.Map("kind", "file-ready", "id", id, "window", 8, "maxChunk", Chunk, "seq", 0)).ConfigureAwait(false);
                    return;
                }
                Incoming file;
                if (!incoming.TryGetValue(id, out file)) return;
                if (kind == "file-chunk")
                {
                    long seq = Json.N(m, "seq", 0);
                    // Accepts seq values from 1 to Sequence+16; for example, Sequence 10 accepts
                    // up to 26.
                    if (seq <= 0 || seq > file.Sequence + 16) throw new InvalidDataException("Dosya parça sırası geçersiz.");
                    // A duplicate of data already written is acknowledged again and not rewritten.
                    if (seq <= file.Sequence) { await Reply(Json.Map("kind", "file-ack", "id", id, "seq", seq)).ConfigureAwait(false); return; }
                    string encoded = Json.S(m, "data", "");
                    // The text length is capped before decoding.
                    if (encoded.Length > 256 << 10) throw new InvalidDataException("Dosya parçası çok büyük.");
                    object raw;
                    // rawData takes precedence; a value that is not a byte array yields null and
                    // is rejected.
                    byte[] data = m.TryGetValue("rawData", out raw) ? raw as byte[] : Convert.FromBase64String(encoded);
                    if (data == null) throw new InvalidDataException("Dosya verisi geçersiz.");
                    if (data.Length > Chunk) throw new InvalidDataException("Dosya parçası sınırı aşıldı.");
                    // Buffers chunks that arrive out of order and then writes any contiguous run.
                    // For example, with Sequence 3 and chunk 5 pending, the arrival of chunk 4
                    // writes and acknowledges 4 and then 5, leaving Sequence at 5.
                    file.Pending[seq] = data;
                    while (file.Pending.TryGetValue(file.Sequence + 1, out data))
                    {
                        // Data beyond the size declared in the offer is rejected.
                        if (file.Bytes + data.Length > file.Size) throw new InvalidDataException("Dosya boyutu sınırı aşıldı.");
                        await file.Stream.WriteAsync(data, 0, data.Length, lifetime.Token).ConfigureAwait(false);
                        file.Hash.TransformBlock(data, 0, data.Length, null, 0);
                        file.Bytes += data.Length;
                        file.Sequence++;
                        // After the increment, Sequence is the key of the chunk just written.
                        file.Pending.Remove(file.Sequence);
                        await Reply(Json.Map("kind", "file-ack", "id", id, "seq", file.Sequence)).ConfigureAwait(false);
                    }
                    if (DateTime.UtcNow - file.Report > TimeSpan.FromMilliseconds(250)) { file.Report = DateTime.UtcNow; progress("Alınıyor: " + file.Name + " · " + (file.Size == 0 ? 100 : file.Bytes * 100 / file.Size) + "%"); }
                }
                else if (kind == "file-end")
                {
                    // The ordinal comparison relies on both sides producing the digest with
                    // Crypto.Hex.
                    file.Hash.TransformFinalBlock(new byte[0], 0, 0);
                    if (file.Bytes != file.Size || !string.Equals(Crypto.Hex(file.Hash.Hash), Json.S(m, "sha256", ""), StringComparison.Ordinal)) throw new InvalidDataException("Dosya bütünlüğü doğrulanamadı.");
                    // The stream is closed before the move, and Part is cleared so the later
                    // Dispose does not delete anything.
                    await file.Stream.FlushAsync(lifetime.Token).ConfigureAwait(false); file.Stream.Dispose(); file.Stream = null;
                    File.Move(file.Part, file.Target); file.Part = null; RemoveIncoming(id);
                    file.Dispose();
                    // When 128 ids are stored, all of them are forgotten, so repeats for older ids
                    // are no longer answered with file-done.
                    if (completed.Count >= 128) completed.Clear();
                    completed[id] = true;
                    await Reply(Json.Map("kind", "file-done", "id", id)).ConfigureAwait(false);
                    progress("Alındı: " + Path.GetFileName(file.Target) + " · SHA-256 doğrulandı.");
                }
                else if (kind == "file-cancel") { RemoveIncoming(id); file.Dispose(); progress("Dosya aktarımı iptal edildi."); }
            }
            catch (OperationCanceledException) { if (!closed) throw; }
            catch (Exception ex)
            {
                Incoming file;
                if (incoming.TryGetValue(id, out file)) { RemoveIncoming(id); file.Dispose(); }
                progress("Dosya aktarımı: " + ex.GetBaseException().Message);
                await Reply(Json.Map("kind", "file-error", "id", id, "error", ex.GetBaseException().Message)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sequence is the highest chunk written in order, Bytes is the number of bytes written,
        /// and Pending holds chunks ahead of Sequence.
        /// </summary>
        sealed class Incoming : IDisposable
        {
            public string Name, Part, Target;
            public long Size, Bytes, Sequence;
            public FileStream Stream;
            public SHA256 Hash = SHA256.Create();
            public readonly SortedDictionary<long, byte[]> Pending = new SortedDictionary<long, byte[]>();
            public DateTime Report;
            /// <summary>
            /// Deletes the .part file if it still exists and ignores any failure to delete it.
            /// </summary>
            public void Dispose()
            {
                if (Stream != null) { Stream.Dispose(); Stream = null; }
                Hash.Dispose();
                if (Part != null && File.Exists(Part)) { try { File.Delete(Part); } catch { } }
            }
        }

        /// <summary>
        /// Runs only once; cancelling lifetime first stops loops and delays before waiters are
        /// cancelled and partial files are deleted.
        /// </summary>
        public void Dispose()
        {
            if (closed) return;
            closed = true;
            lifetime.Cancel();
            session = null;
            foreach (var item in waiting) item.Value.TrySetCanceled();
            waiting.Clear();
            packets.Clear();
            foreach (var item in incoming.Values) item.Dispose();
            incoming.Clear();
            completed.Clear();
        }
    }
}
