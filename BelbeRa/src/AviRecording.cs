using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace BelbeRa
{
    /// <summary>
    /// An MJPEG AVI: the newest frame is written ten times a second; Dispose writes the index and
    /// fills in the sizes and frame counts left open in the header.
    /// </summary>
    public sealed class AviRecording : IDisposable
    {
        /// <summary>
        /// Movi is the file offset of the "movi" code. The header written in the constructor is
        /// exactly 220 bytes before it, so a field added there must move this value and the patch
        /// offsets in Finish.
        /// </summary>
        const int Fps = 10, Movi = 220;
        readonly FileStream file;
        readonly BinaryWriter writer;
        readonly Timer timer;
        readonly List<int[]> index = new List<int[]>();
        byte[] latest;
        bool closed;
        public Action<string> Error;

        public AviRecording(string path, int width, int height, byte[] firstJpeg)
        {
            latest = firstJpeg;
            file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite);
            writer = new BinaryWriter(file);
            // RIFF, then the hdrl list: avih, and one stream (strh, strf as BITMAPINFOHEADER), then movi.
            Four("RIFF"); Ints(0); Four("AVI "); Four("LIST"); Ints(192); Four("hdrl");
            Four("avih"); Ints(56, 1000000 / Fps, 0, 0, 0x10, 0, 0, 1, 0, width, height, 0, 0, 0, 0);
            Four("LIST"); Ints(116); Four("strl");
            Four("strh"); Ints(56); Four("vids"); Four("MJPG"); Ints(0, 0, 0, 1, Fps, 0, 0, 0, -1, 0, 0, width | height << 16);
            Four("strf"); Ints(40, 40, width, height, 1 | 24 << 16); Four("MJPG"); Ints(width * height * 3, 0, 0, 0, 0);
            // The movi list size is written as 0 here and patched in Finish, once the length of
            // the frame data is known.
            Four("LIST"); Ints(0); Four("movi");
            timer = new Timer(Tick, null, 0, 1000 / Fps);
        }

        void Four(string code) { writer.Write(Encoding.ASCII.GetBytes(code)); }
        void Ints(params int[] values) { foreach (int value in values) writer.Write(value); }

        public void Update(byte[] jpeg, int width, int height) { latest = jpeg; }

        void Tick(object state)
        {
            lock (index)
            {
                if (closed) return;
                try
                {
                    var frame = latest;
                    index.Add(new[] { (int)file.Position - Movi, frame.Length });
                    Four("00dc"); Ints(frame.Length); writer.Write(frame);
                    // RIFF chunks are padded to an even length but the size field keeps the
                    // unpadded length, so a 1001 byte frame takes 1001 bytes plus one pad byte.
                    if (frame.Length % 2 == 1) writer.Write((byte)0);
                }
                catch (Exception ex) { closed = true; if (Error != null) Error(ex.Message); }
            }
        }

        public void Dispose()
        {
            // The timer is stopped outside the lock. A tick that still runs afterwards finds
            // closed set and writes nothing.
            timer.Dispose();
            lock (index)
            {
                if (!closed) { closed = true; Finish(); }
                file.Dispose();
            }
        }

        void Finish()
        {
            // end is taken before idx1 is written, so the movi size excludes the index.
            int end = (int)file.Position;
            Four("idx1"); Ints(index.Count * 16);
            foreach (var entry in index) { Four("00dc"); Ints(0x10, entry[0], entry[1]); }
            // Offset 4 is the RIFF size (file length minus 8), 48 and 140 are the frame counts in
            // avih and strh, and 216 is the movi list size.
            foreach (var patch in new[] { new[] { 4, (int)file.Position - 8 }, new[] { 48, index.Count }, new[] { 140, index.Count }, new[] { 216, end - Movi } }) { file.Position = patch[0]; Ints(patch[1]); }
            writer.Flush();
        }
    }
}
