/*
 * Packs a list of text frames and a frame rate into one byte array, and unpacks it again within
 * fixed limits. Pack writes a 16-byte header: the marker, fps, the frame count and the compressed
 * length. After the header come the frames, joined with FrameSep, UTF-8 encoded and compressed by
 * Deflate. TryUnpack checks the header and hands the compressed span to Read, which decompresses
 * in 64 KB chunks and splits on FrameSep while enforcing MaxReadChars, MaxFrameChars and the frame
 * count. Fits lets a caller check the total against MaxChars before packing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace SignLink.Animation
{
    static class AnimBlob
    {
        private const int Magic = 0x314C4153;   // "SAL1"
        public const char FrameSep = '\u001e';  // record separator
        public const int MaxBytes = 400 * 1024;
        public const int MaxFrames = 5000;
        public const int MaxFrameChars = 512 * 1024;
        public const int MaxChars = 16 * 1024 * 1024;
        public const int MaxReadChars = 16 * 1024 * 1024; // read-side, in total

        /// <summary>The total character count of all frames, and whether it stays within MaxChars.</summary>
        public static bool Fits(IList<string> frames, out long chars)
        {
            chars = 0;
            foreach (string f in frames) chars += f == null ? 0 : f.Length;
            return chars <= MaxChars;
        }

        public static byte[] Pack(IList<string> frames, float fps)
        {
            var blob = new MemoryStream();
            using (var w = new BinaryWriter(blob))
            {
                w.Write(Magic);
                w.Write(fps);
                // The count is stored separately so Read can check that splitting on FrameSep
                // gives back exactly this many frames; a frame that itself contains FrameSep makes
                // them differ, and unpacking fails.
                w.Write(frames.Count);
                byte[] raw = Encoding.UTF8.GetBytes(string.Join(FrameSep.ToString(), frames));
                byte[] zipped = Deflate(raw);
                w.Write(zipped.Length);
                w.Write(zipped);
            }
            return blob.ToArray();
        }

        public static bool TryUnpack(byte[] blob, out string[] frames, out float fps)
        {
            frames = null;
            fps = 0f;
            // 16 bytes is the header: four 4-byte fields, so a shorter array cannot hold one.
            if (blob == null || blob.Length < 16) return false;
            try
            {
                using (var r = new BinaryReader(new MemoryStream(blob)))
                {
                    if (r.ReadInt32() != Magic) return false;
                    fps = r.ReadSingle();
                    int count = r.ReadInt32();
                    int zlen = r.ReadInt32();
                    // The negated fps comparisons also reject NaN, since every comparison with NaN
                    // is false; zlen must fit in the bytes after the header.
                    if (count < 1 || count > MaxFrames || zlen < 1 || zlen > blob.Length - 16 || !(fps > 0) || !(fps <= 60)) return false;
                    frames = Read(new MemoryStream(blob, 16, zlen, false), count);
                    return frames != null;
                }
            }
            catch (Exception) { frames = null; return false; }
        }

        private static string[] Read(Stream packed, int n)
        {
            using (var inflate = new GZipStream(packed, CompressionMode.Decompress))
            {
                Decoder d = Encoding.UTF8.GetDecoder();
                byte[] bytes = new byte[64 * 1024];
                char[] chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
                var frames = new List<string>(Math.Min(n, 256));
                var cur = new StringBuilder();
                long total = 0;
                int got;
                bool done;
                do
                {
                    got = inflate.Read(bytes, 0, bytes.Length);
                    done = got <= 0;
                    // On the final pass, zero bytes with flush set release any character the
                    // decoder held back from a multi-byte sequence split across two chunks.
                    int c = d.GetChars(bytes, 0, done ? 0 : got, chars, 0, done);
                    total += c;
                    if (total > MaxReadChars) return null;
                    int start = 0;
                    for (int i = 0; i < c; i++)
                    {
                        if (chars[i] != FrameSep) continue;
                        cur.Append(chars, start, i - start);
                        // Reaching a separator when n-1 frames are already stored means there are
                        // more than n frames; for example, n = 3 allows exactly two separators.
                        if (cur.Length > MaxFrameChars || frames.Count >= n - 1) return null;
                        frames.Add(cur.ToString());
                        cur.Clear();
                        start = i + 1;
                    }
                    cur.Append(chars, start, c - start);
                    if (cur.Length > MaxFrameChars) return null;
                } while (!done);
                // The text after the last separator is the final frame, so three frames joined by
                // two separators with n = 3 yield all three.
                frames.Add(cur.ToString());
                return frames.Count == n ? frames.ToArray() : null;
            }
        }

        private static byte[] Deflate(byte[] bytes)
        {
            using (var ms = new MemoryStream())
            {
                using (var z = new GZipStream(ms, CompressionMode.Compress, true)) z.Write(bytes, 0, bytes.Length);
                return ms.ToArray();
            }
        }
    }
}
