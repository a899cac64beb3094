/*
 * TransferWindow limits how many frames on a stream can be awaiting acknowledgement. Sent reserves
 * increasing sequence numbers and stamps each with a send time. Acknowledge drops every pending
 * number up to a cumulative id and completes the shared pulse task. WaitSlot and Drain loop on
 * that pulse until there is room or nothing is pending, and they fail if the oldest frame waits 60
 * seconds unacknowledged. UsagePulse is a timer that posts a small JSON presence record while
 * Enabled, with at most one post in flight.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace BelbeRa
{
    /// <summary>
    /// End-to-end backpressure window for the shared ADB stream. Senders advance only after the peer
    /// returns a cumulative acknowledgement. This keeps either side from outrunning relay buffers or
    /// file-copy code while USB/network stalls.
    /// </summary>
    public sealed class TransferWindow : IDisposable
    {
        private readonly int capacity;
        private long sent;
        private long acknowledged;
        private bool closed;
        private readonly object sync = new object();
        /// <summary>
        /// Keys are sequence numbers and values are UTC send times; sorting makes First() the
        /// oldest unacknowledged frame and lets a cumulative ack remove a prefix.
        /// </summary>
        private readonly SortedDictionary<long, DateTime> pending = new SortedDictionary<long, DateTime>();
        /// <summary>
        /// Replaced on every acknowledgement, so a waiter that captured the old task under the lock
        /// is woken by the next state change.
        /// </summary>
        private TaskCompletionSource<bool> pulse = Signal();

        public TransferWindow(int size)
        {
            // Window size must be 1 to 16 frames.
            if (size < 1 || size > 16) throw new ArgumentOutOfRangeException("size");
            capacity = size;
        }

        private static TaskCompletionSource<bool> Signal()
        {
            // Continuations run asynchronously so completing the task outside the lock doesn't run
            // waiter code on the acknowledging thread.
            return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public Task WaitSlot(CancellationToken token) { return Wait(false, token); }

        public Task Drain(CancellationToken token) { return Wait(true, token); }

        private async Task Wait(bool drain, CancellationToken token)
        {
            while (true)
            {
                Task changed;
                int remaining;
                lock (sync)
                {
                    if (closed) throw new OperationCanceledException();
                    token.ThrowIfCancellationRequested();
                    // With capacity 4 and 4 pending, WaitSlot blocks until an ack clears at least
                    // one frame; Drain blocks until the count reaches zero. Past this check
                    // pending is never empty, so First() below cannot throw.
                    if (drain ? pending.Count == 0 : pending.Count < capacity) return;
                    var age = (DateTime.UtcNow - pending.First().Value).TotalMilliseconds;
                    changed = pulse.Task;
                    // The budget is measured from the oldest frame's send time: sent 45,000 ms ago
                    // leaves 15,000 ms.
                    remaining = (int)Math.Max(0, 60000 - age);
                }
                if (remaining <= 0) throw new IOException("USB/ADB tünelinde parça onayı zaman aşımına uğradı.");
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    var delay = Task.Delay(remaining, timeout.Token);
                    var finished = await Task.WhenAny(changed, delay).ConfigureAwait(false);
                    // Stops the delay timer when the pulse wins the race.
                    timeout.Cancel();
                    token.ThrowIfCancellationRequested();
                    // A completed pulse, including the one canceled by Dispose, loops back to
                    // re-check state, which then throws OperationCanceledException if closed.
                    if (finished != changed) throw new IOException("USB/ADB tüneli yanıt vermedi.");
                }
            }
        }

        /// <summary>
        /// Reserves the next sequence number only when the send window still has capacity. It never
        /// waits or yields, so callers may invoke it under their channel lock.
        /// </summary>
        public long Sent()
        {
            lock (sync)
            {
                if (closed) throw new OperationCanceledException();
                if (pending.Count >= capacity) throw new InvalidOperationException("USB/ADB gönderim penceresi dolu.");
                var n = ++sent;
                pending.Add(n, DateTime.UtcNow);
                return n;
            }
        }

        public void Acknowledge(long id)
        {
            TaskCompletionSource<bool> previous;
            lock (sync)
            {
                // Duplicate or older cumulative acks are ignored, as are acks after Dispose.
                if (closed || id <= acknowledged) return;
                if (id > sent || id <= 0) throw new InvalidDataException("USB/ADB parça onayı geçersiz.");
                acknowledged = id;
                // Keys are copied with ToArray because removing entries while enumerating the
                // dictionary would throw.
                foreach (var key in pending.Keys.TakeWhile(n => n <= id).ToArray()) pending.Remove(key);
                previous = pulse;
                pulse = Signal();
            }
            // Signalled after releasing the lock, using the pulse captured before replacement.
            previous.TrySetResult(true);
        }

        /// <summary>
        /// Releases every waiter suspended on this stream without sending another frame.
        /// </summary>
        public void Dispose()
        {
            TaskCompletionSource<bool> previous;
            lock (sync)
            {
                if (closed) return;
                closed = true;
                pending.Clear();
                previous = pulse;
            }
            // The pulse isn't replaced; later waiters stop at the closed check instead.
            previous.TrySetCanceled();
        }
    }

    /// <summary>
    /// Periodically posts a presence event that carries only a random instance id and whether a
    /// session is currently active.
    /// </summary>
    public sealed class UsagePulse : IDisposable
    {
        private readonly Func<bool> inSession;
        private readonly Timer timer;
        private int running;
        private volatile bool disposed;
        public volatile bool Enabled;
        private readonly string id = Guid.NewGuid().ToString("N");

        public UsagePulse(Func<bool> inSession, bool enabled)
        {
            this.inSession = inSession;
            Enabled = enabled;
            // First tick after 15 seconds, then every 45 seconds.
            timer = new Timer(Tick, null, 15000, 45000);
        }

        public static string Payload(string id, bool active)
        {
            return Json.Encode(Json.Map("event", "presence", "kind", "app", "id", id, "inSession", active));
        }

        /// <summary>
        /// A timer callback cannot return a task, so the catch-all below keeps failures from
        /// escaping this async void method.
        /// </summary>
        private async void Tick(object state)
        {
            // The running flag skips a tick while the previous post is still in progress.
            if (disposed || !Enabled || Interlocked.Exchange(ref running, 1) != 0) return;
            try
            {
                var body = Payload(id, inSession());
                await Task.Run(async () =>
                {
                    var request = (HttpWebRequest)WebRequest.Create("https://www.metrics-host.example/api/support-metrics");
                    request.Method = "POST";
                    request.ContentType = "application/json";
                    request.UserAgent = "BelbeRa/1.0.12";
                    request.Timeout = 5000;
                    request.ReadWriteTimeout = 5000;
                    var bytes = Encoding.UTF8.GetBytes(body);
                    request.ContentLength = bytes.Length;
                    // HttpWebRequest.Timeout does not cover the async calls, so this 5-second
                    // token aborts the request instead.
                    using (var timeout = new CancellationTokenSource(5000))
                    using (timeout.Token.Register(request.Abort))
                    {
                        using (var output = await request.GetRequestStreamAsync().ConfigureAwait(false))
                        {
                            await output.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                        }
                        using (await request.GetResponseAsync().ConfigureAwait(false))
                        {
                        }
                    }
                }).ConfigureAwait(false);
            }
            catch
            {
            }
            finally
            {
                // Cleared even after a failed post so later ticks can run.
                Interlocked.Exchange(ref running, 0);
            }
        }

        public void Dispose()
        {
            // Set before disposing the timer so a callback already queued returns early.
            disposed = true;
            timer.Dispose();
        }
    }
}
