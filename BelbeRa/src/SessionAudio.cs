using System;
using System.Collections.Generic;
using NAudio.Wave;

namespace BelbeRa
{
    /// <summary>
    /// The session's sound: "computer" is what this computer plays (WASAPI loopback), "voice" the
    /// microphone. Captured blocks travel as audio-data messages and play through a buffered
    /// wave output per channel on the other side.
    /// </summary>
    public sealed class SessionAudio : IDisposable
    {
        readonly RemoteSession session;
        readonly Dictionary<string, IWaveIn> captures = new Dictionary<string, IWaveIn>();
        readonly Dictionary<string, BufferedWaveProvider> buffers = new Dictionary<string, BufferedWaveProvider>();
        readonly Dictionary<string, WaveOutEvent> outputs = new Dictionary<string, WaveOutEvent>();

        public SessionAudio(RemoteSession session) { this.session = session; }

        public void Capture(string channel, bool on)
        {
            lock (captures)
            {
                IWaveIn old;
                if (captures.TryGetValue(channel, out old)) { captures.Remove(channel); old.StopRecording(); old.Dispose(); }
                if (!on) { StopPlaying(channel); return; }
                var input = channel == "computer" ? (IWaveIn)new WasapiLoopbackCapture() : new WaveInEvent { WaveFormat = new WaveFormat(16000, 16, 1) };
                var format = input.WaveFormat;
                input.DataAvailable += (s, e) =>
                {
                    var data = new byte[e.BytesRecorded];
                    Buffer.BlockCopy(e.Buffer, 0, data, 0, e.BytesRecorded);
                    session.Send(Json.Map("kind", "audio-data", "channel", channel, "rate", format.SampleRate, "bits", format.BitsPerSample, "channels", format.Channels, "float", format.Encoding == WaveFormatEncoding.IeeeFloat, "data", Crypto.B64(data))).ContinueWith(task => task.Exception);
                };
                input.StartRecording();
                captures[channel] = input;
            }
        }

        public void Play(Dictionary<string, object> m)
        {
            string channel = Json.S(m, "channel");
            lock (buffers)
            {
                BufferedWaveProvider buffer;
                if (!buffers.TryGetValue(channel, out buffer))
                {
                    int rate = (int)Json.N(m, "rate", 16000), channels = (int)Json.N(m, "channels", 1);
                    buffer = new BufferedWaveProvider(Json.B(m, "float") ? WaveFormat.CreateIeeeFloatWaveFormat(rate, channels) : new WaveFormat(rate, (int)Json.N(m, "bits", 16), channels)) { DiscardOnBufferOverflow = true };
                    var output = new WaveOutEvent();
                    output.Init(buffer); output.Play();
                    buffers[channel] = buffer; outputs[channel] = output;
                }
                var data = Convert.FromBase64String(Json.S(m, "data"));
                buffer.AddSamples(data, 0, data.Length);
            }
        }

        void StopPlaying(string channel)
        {
            lock (buffers)
            {
                WaveOutEvent output;
                if (outputs.TryGetValue(channel, out output)) { output.Dispose(); outputs.Remove(channel); buffers.Remove(channel); }
            }
        }

        public void Dispose()
        {
            lock (captures) foreach (var channel in new List<string>(captures.Keys)) Capture(channel, false);
            lock (buffers) foreach (var channel in new List<string>(outputs.Keys)) StopPlaying(channel);
        }
    }
}
