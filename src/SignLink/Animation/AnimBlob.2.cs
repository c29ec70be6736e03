/*
 * Serializes a list of text frames and a frame rate into a byte blob. The blob is a 16-byte header
 * (magic, fps, frame count, compressed length) followed by the gzip-compressed UTF-8 text of the
 * frames joined by FrameSep. TryUnpack checks the header and passes the compressed slice to Read.
 * Read decompresses it in chunks, splits out the frames and enforces the size caps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace SignLink.Animation
{
    // Packs a run of text frames into one compressed blob and reads it back.
    internal static class AnimBlob
    {
        private const int Magic = 0x31414C53;
        public const char FrameSep = '\x1E';
        // The caps bound what an unpack is ever allowed to produce.
        public const int MaxBytes = 400 * 1024;
        public const int MaxFrames = 5000;
        public const int MaxFrameChars = 512 * 1024;
        public const int MaxChars = 16 * 1024 * 1024;
        public const int MaxReadChars = 16 * 1024 * 1024;

        /// <summary>
        /// Counts null frames as zero, the same way string.Join treats them. The sum is a long, so
        /// many large frames cannot overflow it.
        /// </summary>
        public static bool Fits(IList<string> frames, out long chars)
        {
            chars = 0;
            foreach (string f in frames) chars += f == null ? 0 : f.Length;
            return chars <= MaxChars;
        }

        public static byte[] Pack(IList<string> frames, float fps)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Magic);
                w.Write(fps);
                w.Write(frames.Count);
                // The header's frame count is later checked against the number of separators:
                // frames "a", "b", "c" become "a\x1Eb\x1Ec", which has two separators and three
                // pieces.
                byte[] deflated = Deflate(Encoding.UTF8.GetBytes(string.Join(FrameSep.ToString(), frames)));
                w.Write(deflated.Length);
                w.Write(deflated);
            }
            // Reading the array after the using block ensures the writer has flushed everything,
            // and MemoryStream.ToArray still works on a closed stream.
            return ms.ToArray();
        }

        // False unless the blob is a well-formed pack with sane counts.
        public static bool TryUnpack(byte[] blob, out string[] frames, out float fps)
        {
            frames = null;
            fps = 0;
            // 16 is the header size: four 4-byte fields.
            if (blob == null || blob.Length < 16) return false;
            try
            {
                using (var r = new BinaryReader(new MemoryStream(blob)))
                {
                    if (r.ReadInt32() != Magic) return false;
                    fps = r.ReadSingle();
                    int count = r.ReadInt32(), inLen = r.ReadInt32();
                    // The payload length must fit in the bytes after the header. The negated fps
                    // comparisons also reject NaN, so fps must lie in (0, 60].
                    if (count < 1 || count > MaxFrames || inLen < 1 || inLen > blob.Length - 16 ||
                        !(fps > 0) || !(fps <= 60)) return false;
                    frames = Read(new MemoryStream(blob, 16, inLen, false), count);
                    return frames != null;
                }
            }
            catch (Exception) { frames = null; return false; }
        }

        // Inflates one buffer at a time and splits the text on FrameSep. Null when the
        // frame count doesn't match or a size cap is exceeded.
        private static string[] Read(Stream packed, int n)
        {
            using (var gz = new GZipStream(packed, CompressionMode.Decompress))
            {
                var dec = Encoding.UTF8.GetDecoder();
                var buf = new byte[64 * 1024];
                var chars = new char[Encoding.UTF8.GetMaxCharCount(buf.Length)];
                // Capacity is capped because n comes from the blob header.
                var list = new List<string>(Math.Min(n, 256));
                var sb = new StringBuilder();
                long total = 0;
                int m; bool fin;
                do
                {
                    m = gz.Read(buf, 0, buf.Length);
                    fin = m <= 0;
                    // One decoder across all reads keeps a UTF-8 sequence that is split over two
                    // buffers intact. The last call passes no bytes with flush set, so it emits
                    // whatever the decoder still holds.
                    int cn = dec.GetChars(buf, 0, fin ? 0 : m, chars, 0, fin);
                    total += cn;
                    if (total > MaxReadChars) return null;
                    int from = 0;
                    for (int i = 0; i < cn; i++)
                        if (chars[i] == FrameSep)
                        {
                            sb.Append(chars, from, i - from);
                            // With n - 1 frames already stored, this separator would start frame n
                            // + 1, so the blob is rejected early.
                            if (sb.Length > MaxFrameChars || list.Count >= n - 1) return null;
                            list.Add(sb.ToString());
                            sb.Clear();
                            from = i + 1;
                        }
                    sb.Append(chars, from, cn - from);
                    if (sb.Length > MaxFrameChars) return null;
                } while (!fin);
                list.Add(sb.ToString());
                return list.Count == n ? list.ToArray() : null;
            }
        }

        private static byte[] Deflate(byte[] bytes)
        {
            using (var ms = new MemoryStream())
            {
                // The gzip stream must be disposed to write its final block and footer before
                // ToArray is called, and leaveOpen keeps ms readable afterwards.
                using (var gz = new GZipStream(ms, CompressionMode.Compress, true)) gz.Write(bytes, 0, bytes.Length);
                return ms.ToArray();
            }
        }
    }
}
