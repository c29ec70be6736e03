using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using SignLink.Pictures;
using SignLink.Presets;
using UnityEngine;

namespace SignLink.UI
{
    /// <summary>A shrunk-down render of one picture, for the previews.
    /// The files are small RGBA blobs of a known size, top row first, so reading one back needs no
    /// decoding; the render is decoded once and shrunk on a worker, and what is left in memory is the
    /// shrunk one.
    /// </summary>
    internal static class Thumbs
    {
        public const int Side = 96;
        public const int Version = 1;

        /// <summary>The most pixels a picture may have to be decoded for a thumbnail.</summary>
        public const long MaxDecodePixels = 4_000_000;

        /// <summary>The most pixels a picture's embedded quick view may have to be used instead of the
        /// picture itself.</summary>
        public const long MaxPreviewPixels = 1_000_000;

        public sealed class Source
        {
            public byte[] Rgba;
            public int W, H;
        }

        private sealed class Entry
        {
            public Texture2D Tex;
            public float Used;
            public bool Failed;
        }

        private static readonly Dictionary<string, Entry> cache = new Dictionary<string, Entry>();
        private static readonly Job<Source> job = new Job<Source>();
        private const int Keep = 200;
        private const int Drop = 50;

        /// <summary>Whether a job has been started this frame: a view that asks for many thumbnails at
        /// once gets them one per frame.</summary>
        private static bool startedThisFrame;
        private static int frame = -1;
        private static volatile bool pruning;

        /// <summary>
        /// Files are named by the hash of the key, so a key's characters never appear in a path.
        /// </summary>
        public static string Folder => Path.Combine(Paths.CachePath, Path.Combine("SignLink", "thumbs"));

        public static bool Has(string key)
        {
            // Has is false for an entry that failed and for one whose texture has been destroyed,
            // because the Unity object test fails for both.
            return cache.TryGetValue(key, out Entry e) && e.Tex;
        }

        public static Texture2D Peek(string key)
        {
            return key != null && cache.TryGetValue(key, out Entry e) ? e.Tex : null;
        }

        /// <summary>The thumbnail, or null while it is being made. <paramref name="begin"/> must stage
        /// everything it needs from Unity first.</summary>
        public static Texture2D Get(string key, Func<Func<Source>> begin, float now)
        {
            if (key == null)
            {
                return null;
            }
            if (cache.TryGetValue(key, out Entry e))
            {
                e.Used = now;
                return e.Tex;
            }

            Start(key, begin, now);
            return null;
        }

        /// <summary>Put in a render that has just been made. False while another one is being made, when
        /// this has to be tried again later.</summary>
        public static bool Put(string key, byte[] rgba, int w, int h, float now)
        {
            // Returning true here means there is nothing left to do, not that this render was
            // used; one already shown is kept.
            if (key == null || Has(key))
            {
                return true;
            }
            if (job.Busy)
            {
                return false;
            }
            // A failed entry for this key is dropped so the new render can replace it. Has is
            // false for one, because it holds no texture.
            cache.Remove(key);
            return Start(key, ShrinkWork(rgba, w, h), now);
        }

        private static Func<Func<Source>> ShrinkWork(byte[] rgba, int w, int h)
        {
            return () => () => Shrink(rgba, w, h);
        }

        private static bool Start(string key, Func<Func<Source>> begin, float now)
        {
            if (Time.frameCount != frame)
            {
                frame = Time.frameCount;
                startedThisFrame = false;
            }
            // False tells Put to try again; Get just returns null and asks again on a later frame.
            if (job.Busy || startedThisFrame)
            {
                return false;
            }

            // One job at a time, and at most one started per frame.
            string file = Path.Combine(Folder, Hash(key) + ".rgba");
            startedThisFrame = true;
            bool cached = false;
            // Anything the job was still holding is let go before the new work starts.
            job.Forget();
            job.Want(key, now, 0f, () =>
            {
                // The file check runs inside the first stage, which is the one that may use Unity,
                // and sets the flag the completion reads when it picks where to write.
                cached = File.Exists(file);
                Func<Source> work = begin();
                return () =>
                {
                    if (cached)
                    {
                        try
                        {
                            return ReadRaw(file);
                        }
                        catch (Exception)
                        {
                            // A bad file: rebuilt from the render, which is the truth.
                            cached = false;
                            try
                            {
                                File.Delete(file);
                            }
                            catch (Exception)
                            {
                                // Left behind: replaced when the render is written again.
                            }
                        }
                    }
                    return work();
                };
            }, src => Deliver(key, src, Time.unscaledTime, cached ? null : file),
            delegate (Exception ex)
            {
                // A failure is cached as an entry with no texture, so Get returns null for it from
                // then on and never starts it again until Clear.
                cache[key] = new Entry { Failed = true, Used = Time.unscaledTime };
                Plugin.Log.LogDebug("thumbnail " + key + ": " + ex.Message);
            });
            return true;
        }

        private static Source ReadRaw(string file)
        {
            byte[] all = File.ReadAllBytes(file);
            if (all.Length < 8)
            {
                throw new InvalidDataException("a short thumbnail file");
            }
            int w = BitConverter.ToInt32(all, 0);
            int h = BitConverter.ToInt32(all, 4);
            // The length must match the header exactly; with w = 96 and h = 64 that is 8 + 96*64*4
            // = 24584 bytes. A size over Side is turned down, so a file never yields more than a
            // thumbnail.
            if (w <= 0 || h <= 0 || w > Side || h > Side || all.Length != 8 + w * h * 4)
            {
                throw new InvalidDataException("a bad thumbnail file");
            }
            var px = new byte[w * h * 4];
            Buffer.BlockCopy(all, 8, px, 0, px.Length);
            return new Source { Rgba = px, W = w, H = h };
        }

        private static void Deliver(string key, Source src, float now, string writeTo)
        {
            if (src == null || src.Rgba == null || src.W <= 0 || src.H <= 0 || src.W > Side || src.H > Side
                || src.Rgba.Length < src.W * src.H * 4)
            {
                cache[key] = new Entry { Failed = true, Used = now };
                return;
            }

            // A texture starts at its bottom row, so the rows are flipped; the file below keeps the
            // top row first.
            int rowBytes = src.W * 4;
            var upright = new byte[rowBytes * src.H];
            for (int y = 0; y < src.H; y++)
            {
                // Source rows are top first and texture rows bottom first, so source row y lands
                // at row H-1-y; with H = 3, row 0 goes to row 2 and row 2 to row 0.
                Buffer.BlockCopy(src.Rgba, y * rowBytes, upright, (src.H - 1 - y) * rowBytes, rowBytes);
            }
            var tex = new Texture2D(src.W, src.H, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            tex.LoadRawTextureData(upright);
            tex.Apply(false, true);
            Remember(key, tex, now);

            if (writeTo == null)
            {
                return;
            }
            // The unflipped rows are written, so a file holds the same top-row-first layout that
            // ReadRaw hands back and Deliver flips again.
            byte[] rgba = src.Rgba;
            int w = src.W, h = src.H;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    Directory.CreateDirectory(Folder);
                    // The file is an 8-byte header holding the width and then the height, as
                    // BitConverter ints, followed by the pixels. ReadRaw reads it in the same
                    // order.
                    var all = new byte[8 + w * h * 4];
                    Buffer.BlockCopy(BitConverter.GetBytes(w), 0, all, 0, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes(h), 0, all, 4, 4);
                    Buffer.BlockCopy(rgba, 0, all, 8, w * h * 4);
                    File.WriteAllBytes(writeTo, all);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogDebug("thumbnail cache: " + ex.Message);
                }
            });
        }

        private static void Remember(string key, Texture2D tex, float now)
        {
            if (cache.TryGetValue(key, out Entry old) && old.Tex)
            {
                // The old texture is destroyed before it is replaced, because Unity objects are
                // not freed by the garbage collector.
                UnityEngine.Object.Destroy(old.Tex);
            }
            cache[key] = new Entry { Tex = tex, Used = now };
            if (cache.Count <= Keep)
            {
                return;
            }
            // The oldest entries are dropped first, at most Drop of them on each pass. Anything
            // used within the last second is kept, so the cache may stay above Keep for a while.
            var by = new List<KeyValuePair<string, Entry>>(cache);
            by.Sort((a, b) => a.Value.Used.CompareTo(b.Value.Used));
            for (int i = 0; i < Drop && i < by.Count; i++)
            {
                // The list is sorted by Used, so once one entry is recent, every one after it is
                // too.
                if (by[i].Value.Used >= now - 1f)
                {
                    break;
                }
                if (by[i].Value.Tex)
                {
                    UnityEngine.Object.Destroy(by[i].Value.Tex);
                }
                cache.Remove(by[i].Key);
            }
        }

        /// <summary>Let go of them, for when the world goes: these would pile up over a long session.</summary>
        public static void Clear()
        {
            foreach (Entry e in cache.Values)
            {
                if (e.Tex)
                {
                    UnityEngine.Object.Destroy(e.Tex);
                }
            }
            cache.Clear();
            job.Abandon();
            // Only one prune runs at a time; a Clear that comes while one is running does not
            // start another.
            if (pruning)
            {
                return;
            }
            pruning = true;
            string folder = Folder;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    int n = ThumbCache.Prune(folder, ThumbCache.Cap);
                    if (n > 0)
                    {
                        Plugin.Log.LogInfo(string.Format("thumbnail cache: {0} old file(s) removed (over {1} MB)", n, 100L));
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogDebug("thumbnail cache: " + ex.Message);
                }
                finally
                {
                    pruning = false;
                }
            });
        }

        private static string Hash(string key)
        {
            using (SHA1 sha = SHA1.Create())
            {
                var sb = new StringBuilder();
                // The version goes into the hash, so raising Version makes every old file
                // unreachable; those files are then left for the size prune to remove.
                foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(key + "|v" + Version)))
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>Shrink a render (top row first) to at most <see cref="Side"/> pixels a side, keeping
        /// its shape.</summary>
        private static Source Shrink(byte[] rgba, int w, int h)
        {
            int tw, th;
            byte[] small = Resampler.Box(rgba, w, h, Side, out tw, out th);
            return new Source { Rgba = small, W = tw, H = th };
        }

        /// <summary>A render from a picture file, for the preview: an animation's first frame, otherwise
        /// the file's embedded quick view when it has one of the picture's shape, otherwise the picture
        /// itself when it is not too large.</summary>
        public static Func<Source> FromFile(string path)
        {
            return () =>
            {
                byte[] bytes = File.ReadAllBytes(path);

                if (GifDecoder.IsGif(bytes))
                {
                    GifImage g = GifDecoder.Decode(bytes, 200L * 1024 * 1024, 1, null, null, null);
                    return Shrink(
                        PictureImporter.GifFrameRgba(g.Frames[0]),
                        g.Width,
                        g.Height);
                }
                if (!ImageHeader.Size(bytes, out int pw, out int ph, out int orientation))
                {
                    throw new System.ArgumentException("its header cannot be read");
                }
                // An orientation of 5 or more turns the picture on its side.
                bool sideways = orientation >= 5;
                int uprightW = sideways ? ph : pw, uprightH = sideways ? pw : ph;
                if (ImageHeader.Thumbnail(bytes, out byte[] small)
                    && ImageHeader.Size(small, out int qw, out int qh, out _) && (long)qw * qh <= MaxPreviewPixels)
                {
                    try
                    {
                        PictureImporter.RawTexture r = MainThread.Run(() => PictureImporter.ReadRaw(small), 15000);
                        byte[] rgba = RawPixels.ToRgba(r.Bytes, r.Format, r.W, r.H, 0, out int gw, out int gh);
                        // The quick view is turned the way the picture is.
                        rgba = ImageHeader.Orient(rgba, gw, gh, orientation, out gw, out gh);
                        // A quick view whose shape differs from the picture is cut to the
                        // picture's shape. It is null when the cut edges are not dark, and the
                        // picture itself is used then.
                        rgba = CropToAspect(rgba, gw, gh, uprightW, uprightH, out gw, out gh);
                        if (rgba != null)
                        {
                            return Shrink(rgba, gw, gh);
                        }
                    }
                    catch (System.Exception)
                    {
                        // Made from the picture below.
                    }
                }

                // A picture over MaxDecodePixels is not decoded here, so the job fails. The
                // message gives the size in millions of pixels, for example 12,000,000 / 1,000,000
                // = 12.
                if ((long)pw * ph > MaxDecodePixels)
                {
                    throw new System.ArgumentException(
                        string.Format("{0} MP: made when it is picked",
                            (long)pw * ph / 1_000_000));
                }
                PictureImporter.RawTexture raw = MainThread.Run(() => PictureImporter.ReadRaw(bytes), 15000);
                byte[] big = RawPixels.ToRgba(raw.Bytes, raw.Format, raw.W, raw.H, 0, out int bw, out int bh);
                return Shrink(ImageHeader.Orient(big, bw, bh, orientation, out bw, out bh), bw, bh);
            };
        }

        /// <summary>The middle of a picture with the shape <paramref name="pw"/> by <paramref name="ph"/>,
        /// when the picture is more than 5% away from it. <c>null</c> when the margin that is cut off is
        /// not dark (more than 24 a channel on average).</summary>
        private static byte[] CropToAspect(byte[] rgba, int w, int h, int pw, int ph, out int cw, out int ch)
        {
            cw = w;
            ch = h;
            double full = (double)w / h;
            double want = (double)pw / ph;
            // Shapes within 5% count as the same. For example, 160/120 against 4/3 gives a ratio
            // of exactly 1, so the picture is returned as it is.
            if (System.Math.Abs(full / want - 1) <= 0.05)
            {
                return rgba;
            }
            if (full < want)
            {
                // The picture is narrower than wanted, so the height is cut. For example, w = 100
                // and want = 2 give ch = 50.
                ch = System.Math.Max(1, (int)System.Math.Round(w / want));
            }
            else
            {
                cw = System.Math.Max(1, (int)System.Math.Round(h * want));
            }
            // The cut-off margin is split evenly, and any odd pixel goes to the bottom or right
            // edge.
            int top = (h - ch) / 2;
            int left = (w - cw) / 2;
            long sum = 0, n = 0;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (x >= left && x < left + cw && y >= top && y < top + ch)
                    {
                        continue;
                    }
                    int at = (y * w + x) * 4;
                    sum += rgba[at] + rgba[at + 1] + rgba[at + 2];
                    n++;
                }
            }
            // The check uses the average of R, G and B over every pixel outside the kept middle;
            // an average of 24 or less counts as dark.
            if (n == 0 || (double)sum / (3 * n) > 24)
            {
                return null;
            }
            var piece = new byte[cw * ch * 4];
            for (int y = 0; y < ch; y++)
            {
                Buffer.BlockCopy(rgba, ((top + y) * w + left) * 4, piece, y * cw * 4, cw * 4);
            }
            return piece;
        }

        /// <summary>A render from a preset: its picture when it has one, otherwise its texts drawn the
        /// way the preview's card draws them (an animation's first frame only).</summary>
        public static Func<Source> FromPiece(Preset p)
        {
            return () =>
            {
                if (p.ReadPicture != null)
                {
                    byte[] bytes = p.ReadPicture();
                    if (!ImageHeader.Size(bytes, out int pw, out int ph, out int vi) || (long)pw * ph > MaxDecodePixels)
                    {
                        throw new System.ArgumentException("no render to read");
                    }
                    PictureImporter.RawTexture raw = MainThread.Run(() => PictureImporter.ReadRaw(bytes), 15000);
                    byte[] rgba = RawPixels.ToRgba(raw.Bytes, raw.Format, raw.W, raw.H, 0, out int w, out int h);
                    return Shrink(rgba, w, h);
                }

                Preset.Content content = p.Load();
                var pages = new List<IList<string>>
                {
                    p.Kind == Preset.Kinds.Anim ? (IList<string>)new[] { content.Texts[0] } : content.Texts
                };
                if (!TextReadback.ReadFrames(pages, out int cw, out int ch, out List<int[]> grids, true))
                {
                    throw new ArgumentException("no quick view");
                }
                return Shrink(GridRgba(grids[0], cw, ch), cw, ch);
            };
        }

        /// <summary>One frame's grid (straight ARGB, top row first) as rgba bytes: only the lit pixels
        /// are drawn, the rest stays clear.</summary>
        private static byte[] GridRgba(int[] px, int w, int h)
        {
            var rgba = new byte[w * h * 4];
            // Each cell is split into bytes as ARGB: bits 16 to 23 are red, 8 to 15 green and 0 to
            // 7 blue. Alpha comes from PixelText rather than from the top byte.
            for (int i = 0; i < px.Length; i++)
            {
                int c = px[i];
                if (!PixelText.Drawn(c))
                {
                    continue;
                }
                int o = i * 4;
                rgba[o] = (byte)(c >> 16);
                rgba[o + 1] = (byte)(c >> 8);
                rgba[o + 2] = (byte)c;
                rgba[o + 3] = (byte)PixelText.Alpha(c);
            }
            return rgba;
        }
    }
}
