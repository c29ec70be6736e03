using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using UnityEngine;
using CynoVex.Kit;
using SignLink.Animation;
using SignLink.Signs;

namespace SignLink.Pictures
{
    /// <summary>
    /// The whole pipeline, main-thread-safe: PNG/JPG/GIF in, letters or color sheets out.
    /// PNG/JPG decode with Unity's decoder (nothing extra to ship); GIF has its own decoder
    /// (<see cref="GifDecoder"/>) because Unity won't hand back multi-frame GIFs.
    /// </summary>
    internal static class PictureImporter
    {
        /// <summary>A file bigger than this is refused before its bytes are read.</summary>
        public const long MaxFileBytes = 512L * 1024 * 1024;

        /// <summary>A source picture more megapixels than this is refused before any pixel
        /// is allocated.</summary>
        public const long MaxSourcePixels = 50_000_000L;

        public const int ScreenSide = 1024;

        /// <summary>
        /// Past this many pixels Unity isn't asked to decode a texture, and the stored bytes
        /// are halved before the grid is drawn from them.
        /// </summary>
        public const long MaxRenderPixels = 4_000_000L;

        public sealed class RawTexture
        {
            public byte[] Bytes;
            public int W, H;
            public RawPixels.Format Format;
        }

        // Unity moved LoadImage out of Texture2D into UnityEngine.ImageConversionModule
        // as ImageConversion.LoadImage(Texture2D, byte[], bool). Resolve it once and call it
        // through reflection.
        private static MethodInfo loadImage = null;

        /// <summary>The folder every picture is read from and saved into
        /// (<see cref="PictureFolder"/>).</summary>
        public static string Folder
        {
            get
            {
                return PictureFolder.Images;
            }
        }

        /// <summary>Opens the folder in the system's file manager (creates it if it isn't there yet).</summary>
        public static void OpenFolder(string dir = "")
        {
            try
            {
                Directory.CreateDirectory(Folder);
                string open = FolderPath(dir);
                // A subfolder that does not exist opens the root instead.
                if (!Directory.Exists(open))
                {
                    open = Folder;
                }
                Application.OpenURL(new Uri(open).AbsoluteUri);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("open folder: " + e.Message);
            }
        }

        /// <summary>A file's bytes, refused (with the size said) past the size a picture may be,
        /// before <see cref="File.ReadAllBytes"/> loads it whole.</summary>
        public static byte[] ReadFile(string path)
        {
            // The size is checked before reading so an oversized file is never loaded whole. MB is
            // rounded down: 600,000,000 bytes reads as 572.
            long length = new FileInfo(path).Length;
            if (length > MaxFileBytes)
            {
                throw new InvalidOperationException(Lang.F(
                    "the file is {0} MB, more than the {1} MB a picture may be",
                    length >> 20, MaxFileBytes >> 20));
            }
            return File.ReadAllBytes(path);
        }

        /// <summary>A file in the folder, as the picture's stored name: slashes, relative.</summary>
        public static string Relative(string file)
        {
            return PictureNames.Relative(Folder, file);
        }

        /// <summary>The folder part of a picture name ("" for one in the root).</summary>
        public static string DirOf(string name)
        {
            return PictureNames.DirOf(name);
        }

        /// <summary>The path a picture sits at, or null if the name doesn't keep under the
        /// root. This is where the file goes, so a name can't reach past the folder.</summary>
        public static string PathFor(string name)
        {
            // A null or empty name is refused before any path is built.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            return PictureNames.Under(Folder, name);
        }

        /// <summary>An existing folder's path, or the root when the name doesn't keep under it.</summary>
        public static string FolderPath(string dir)
        {
            // A name that reaches outside the root falls back to the root itself.
            return PictureNames.Under(Folder, dir) ?? Folder;
        }

        public static readonly string[] Readable = new string[] { ".png", ".jpg", ".jpeg", ".jfif", ".gif" };
        /// <summary>
        /// These are listed only when withUnreadable is set; IsReadable always refuses them.
        /// </summary>
        public static readonly string[] Unreadable = new string[] { ".heic", ".heif", ".webp", ".bmp", ".tif", ".tiff", ".avif" };

        /// <summary>Whether the name has an extension that can be decoded.</summary>
        public static bool IsReadable(string file)
        {
            // The check is by extension only; the content is checked later from its header.
            return Array.IndexOf(Readable, Path.GetExtension(file).ToLowerInvariant()) >= 0;
        }

        /// <summary>A file's identity: its name, size and time, so a replaced file is noticed
        /// (null if it can't be read).</summary>
        public static string Stamp(string file)
        {
            try
            {
                FileInfo fi = new FileInfo(file);
                // Only the file name is used, not its folder.
                return fi.Name + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Whether the file is a GIF (by its magic).</summary>
        public static bool IsGifFile(string file)
        {
            // Read may return fewer bytes than asked, so it loops until six are in or the file
            // ends.
            byte[] head = new byte[6];
            using (FileStream fs = File.OpenRead(file))
            {
                int got = 0, n;
                while (got < head.Length && (n = fs.Read(head, got, head.Length - got)) > 0)
                {
                    got += n;
                }
            }
            return GifDecoder.IsGif(head);
        }

        /// <summary>Supported pictures in a folder of the ones to show (sorted; empty if there's
        /// no folder): the root when <paramref name="dir"/> is "", else that subfolder.</summary>
        public static List<string> Files(string dir = "", bool withUnreadable = false)
        {
            List<string> files = new List<string>();
            try
            {
                Directory.CreateDirectory(Folder);
                StockPictures.Place(Folder);
                string scan = FolderPath(dir);
                if (Directory.Exists(scan))
                {
                    foreach (string f in Directory.GetFiles(scan))
                    {
                        string ext = Path.GetExtension(f).ToLowerInvariant();
                        if (Array.IndexOf(Readable, ext) >= 0
                            || (withUnreadable && Array.IndexOf(Unreadable, ext) >= 0))
                        {
                            files.Add(f);
                        }
                    }
                }
                // Ordinal, case-insensitive sorting gives the same order whatever the culture.
                files.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("images: " + e.Message);
            }
            return files;
        }

        /// <summary>The folders visible in a folder of the root (hidden and dotted ones
        /// left out), sorted.</summary>
        public static List<string> Folders(string dir = "")
        {
            List<string> dirs = new List<string>();
            try
            {
                string scan = FolderPath(dir);
                if (Directory.Exists(scan))
                {
                    foreach (string d in Directory.GetDirectories(scan))
                    {
                        // Folders whose names start with a dot, and folders marked hidden, are
                        // left out.
                        if (!Path.GetFileName(d).StartsWith(".", StringComparison.Ordinal)
                            && ((File.GetAttributes(d) & FileAttributes.Hidden) == 0))
                        {
                            dirs.Add(d);
                        }
                    }
                }
                dirs.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("images: " + e.Message);
            }
            return dirs;
        }

        /// <summary>Decodes an image (PNG/JPG) through Unity into the texture, resolving the
        /// decode method across Unity versions (see the static field note above). Main thread.</summary>
        private static bool LoadImage(Texture2D tex, byte[] data)
        {
            // The method is resolved once and cached. This runs on the main thread only.
            if (loadImage == null)
            {
                Type conversion = Type.GetType(
                    "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                    ?? throw new InvalidOperationException(Lang.T("Unity's image decoder is missing"));
                loadImage = conversion.GetMethod("LoadImage",
                    new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) })
                    ?? throw new InvalidOperationException("ImageConversion.LoadImage not found");
            }
            // Passing false for markNonReadable keeps the pixels on the CPU, which
            // GetRawTextureData and GetPixels32 need.
            return (bool)loadImage.Invoke(null, new object[] { tex, data, false });
        }

        /// <summary>Decodes a PNG/JPG into a readable RGBA32 texture, or null when its header
        /// can't be read, it is past <see cref="MaxRenderPixels"/> or it doesn't decode. The
        /// caller destroys it.</summary>
        public static Texture2D LoadTexture(byte[] file)
        {
            // The header is sized before any texture exists, so an oversized picture costs no
            // decode.
            if (!ImageHeader.Size(file, out int decodedW, out int decodedH, out _)
                || (long)decodedW * decodedH > MaxRenderPixels)
            {
                return null;
            }
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // The texture is kept out of scenes and the hierarchy, so only an explicit destroy
            // frees it.
            tex.hideFlags = HideFlags.HideAndDontSave;
            bool decoded = false;
            try
            {
                decoded = LoadImage(tex, file);
                return decoded ? tex : null;
            }
            finally
            {
                // Only a failed decode destroys the texture here; a decoded one belongs to the
                // caller.
                if (!decoded)
                {
                    UnityEngine.Object.DestroyImmediate(tex);
                }
            }
        }

        /// <summary>The EXIF orientation (1..8) a file's decode needs. Throws for a file whose
        /// header can't be read, or a picture whose decode would be too big to allocate.</summary>
        public static int Orientation(byte[] file)
        {
            int w, h, orientation;
            if (!ImageHeader.Size(file, out w, out h, out orientation))
            {
                throw new ArgumentException(Lang.T("not a PNG, JPG or GIF picture (its header cannot be read)"));
            }
            // The product is taken in long because width times height can overflow int. Example:
            // 50000 x 50000 is 2.5 billion.
            if ((long)w * h > MaxSourcePixels)
            {
                // Megapixels are rounded down. Example: 8000 x 7000 reads as 56 against the cap of
                // 50.
                throw new ArgumentException(Lang.F("{0} x {1} is {2} megapixels: SignLink takes pictures up to {3} (scale it down first; a sign picture has at most a million)",
                    w, h, ((long)w * h) / 1000000, MaxSourcePixels / 1000000));
            }
            return orientation;
        }

        /// <summary>Decodes any supported picture into RGBA32 bytes.</summary>
        public static byte[] Decode(byte[] file, out int w, out int h)
        {
            // This runs first, so an unreadable header or an oversized picture throws before Unity
            // decodes anything.
            int orientation = Orientation(file);
            RawTexture p = ReadRaw(file);
            byte[] rgba = RawPixels.ToRgba(p.Bytes, p.Format, p.W, p.H, 0, out w, out h);
            // The EXIF orientation is applied last; it may change w and h.
            return ImageHeader.Orient(rgba, w, h, orientation, out w, out h);
        }

        /// <summary>The picture's own pixel bytes, in whatever format Unity decoded them into
        /// (main thread). RGBA32, RGB24, ARGB32 and BGRA32 are kept as they are; anything
        /// else is converted to RGBA32 here.</summary>
        public static RawTexture ReadRaw(byte[] file)
        {
            // There is no size check here; Decode calls Orientation before this.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                if (!LoadImage(tex, file))
                {
                    throw new ArgumentException(Lang.T("not a PNG, JPG or GIF picture"));
                }

                RawTexture p = new RawTexture();
                p.W = tex.width;
                p.H = tex.height;
                switch (tex.format)
                {
                    case TextureFormat.RGBA32:
                        p.Format = RawPixels.Format.Rgba32;
                        break;
                    case TextureFormat.RGB24:
                        p.Format = RawPixels.Format.Rgb24;
                        break;
                    case TextureFormat.ARGB32:
                        p.Format = RawPixels.Format.Argb32;
                        break;
                    case TextureFormat.BGRA32:
                        p.Format = RawPixels.Format.Bgra32;
                        break;
                    default:
                        // For any format not handled above, the pixels are rebuilt as RGBA32, one
                        // byte per channel.
                        Color32[] rawPixels = tex.GetPixels32();
                        p.Format = RawPixels.Format.Rgba32;
                        p.Bytes = new byte[rawPixels.Length * 4];
                        int i = 0;
                        int j = 0;
                        while (i < rawPixels.Length)
                        {
                            p.Bytes[j] = rawPixels[i].r;
                            p.Bytes[j + 1] = rawPixels[i].g;
                            p.Bytes[j + 2] = rawPixels[i].b;
                            p.Bytes[j + 3] = rawPixels[i].a;
                            i++;
                            j += 4;
                        }
                        return p;
                }
                // The kept formats pass on Unity's bytes as they are; the Format field tells
                // readers their channel order.
                p.Bytes = tex.GetRawTextureData();
                return p;
            }
            finally
            {
                // The texture is destroyed on every path, including a throw. The bytes are already
                // a managed array by then.
                UnityEngine.Object.DestroyImmediate(tex);
            }
        }

        /// <summary>A decoded GIF frame's RGB as the RGBA the encoder takes (opaque).</summary>
        public static byte[] GifFrameRgba(byte[] rgb)
        {
            // The input must be three bytes per pixel. Example: a 2 x 2 frame has 12 bytes and
            // becomes 16.
            byte[] rgba = new byte[rgb.Length / 3 * 4];
            for (int i = 0, j = 0; i < rgb.Length; i += 3, j += 4)
            {
                rgba[j] = rgb[i];
                rgba[j + 1] = rgb[i + 1];
                rgba[j + 2] = rgb[i + 2];
                rgba[j + 3] = 255;
            }
            return rgba;
        }

        /// <summary>Reads a GIF and encodes its first frame as the lettered picture. When the
        /// options ask for the animation and there is room for it, the frames are kept at the
        /// screen's size on <see cref="EncodedPicture.Screen"/>; otherwise the reason it stays
        /// a still is put on <see cref="EncodedPicture.Note"/>.</summary>
        public static EncodedPicture EncodeGif(byte[] file, PictureOptions o, Func<bool> cancelled = null,
            Sign target = null)
        {
            // Quality is read once, so the note, the frame shape and the per-frame cost all agree
            // even if the setting changes during decoding.
            bool full = FullQuality;
            string note = o.Animate
                ? ScreenNote(file, (w, h) => o.PlanFor(w, h).W, target, full)
                : null;
            // Frames are kept only when the animation was asked for and nothing stands in its way.
            bool moving = o.Animate && note == null;
            byte[] still = null;
            int k = 0, sw = 0, sh = 0;
            // A GIF that stays still decodes just its first frame.
            GifImage gif = GifDecoder.Decode(file, Animation.ScreenPlayer.FrameCap, moving ? int.MaxValue : 1, cancelled,
                delegate (byte[] canvas, int w, int h)
                {
                    // The first frame sets both the still picture and the shrink shape; every
                    // later frame reuses that k and size.
                    if (still == null)
                    {
                        still = GifFrameRgba(canvas);
                        ScreenShape(w, h, o.PlanFor(w, h).W, full, out k, out sw, out sh);
                    }
                    if (!moving)
                    {
                        // Returning null keeps no screen frame while the GIF is a still.
                        return null;
                    }
                    return ShrinkFlip(canvas, w, h, k, sw, sh);
                },
                delegate (int w, int h)
                {
                    // This is one frame's cost at the screen size, for the decoder to check as it
                    // reads.
                    return ScreenFrameBytes(w, h, o.PlanFor(w, h).W, full);
                });
            EncodedPicture pic = Encode(still, gif.Width, gif.Height, o);
            // A single frame is not an animation, so no screen is attached.
            if (moving && gif.Frames.Count > 1)
            {
                pic.Screen = Screen(gif, sw, sh);
            }
            if (note != null)
            {
                pic.Note = note;
            }
            return pic;
        }

        /// <summary>Why a GIF's animation won't play over its picture, as a note to append, or
        /// null when it can (or the file isn't animated). With a target, room on the screens
        /// is made for it first (main thread).</summary>
        public static string ScreenNote(byte[] file, Func<int, int, int> planWidth, Sign target = null,
            bool? full = null)
        {
            int w, h;
            int count;
            // An unreadable or single-frame GIF gets no note.
            if (!GifDecoder.Inspect(file, out w, out h, out count) || count < 2)
            {
                return null;
            }
            int planW = planWidth(w, h);
            // The frame cap decides how many frames are kept, and the memory needed is worked out
            // from that count.
            int keep = ScreenKept(w, h, count, planW, full);
            long need = ScreenBytes(w, h, keep, planW, full);
            long budget = Animation.ScreenPlayer.Budget;
            // Past the budget the frames never fit, whatever is freed. That is why this note does
            // not say "for now".
            if (need > budget)
            {
                Plugin.Log.LogWarning("the GIF stays a still: its " + keep + " frames would be "
                    + (need >> 20) + " MB (the screens hold at most " + (budget >> 20) + " MB)");
                return "; " + Lang.F("too big to play over the picture (its frames would be {0} MB, the screens hold at most {1} MB)", need >> 20, budget >> 20);
            }
            if (target == null)
            {
                return null;
            }
            // The screens already on the target's stack count as room given back, so MakeRoom is
            // only asked for the rest. On success this returns need, so the check below passes.
            long roomHere = MainThread.Run(() =>
            {
                Animation.ScreenPlayer player = Plugin.Screens;
                long back = 0;
                // This is the sign's own truth test, not a null check. Only a sign that passes it
                // has its stack's screens counted.
                if (target)
                {
                    foreach (Sign s in SignFinder.Stack(target))
                    {
                        back += player.Frees(s);
                    }
                }
                if (!player.MakeRoom(need - back, target, Time.unscaledTime))
                {
                    // On failure it reports the room there is now plus what the stack would give
                    // back.
                    return player.Room + back;
                }
                return need;
            }, 15000);
            // There is room when what was made or freed covers the whole need.
            if (roomHere >= need)
            {
                return null;
            }
            Plugin.Log.LogInfo("the GIF stays a still for now: its " + keep + " frames would be "
                + (need >> 20) + " MB, the screens have room for " + (Math.Max(0, roomHere) >> 20) + " MB");
            return "; " + Lang.F("it stays still for now: its frames would be {0} MB, the screens have room for {1} MB", need >> 20, Math.Max(0, roomHere) >> 20);
        }

        /// <summary>A GIF's frames at the screen's own size (the first frame's size every one
        /// keeps, its delays the GIF's). Null for a GIF with fewer than two frames.
        /// <paramref name="cancelled"/> ends the decoding early (null: it isn't).</summary>
        public static ScreenFrames GifScreen(byte[] file, Func<int, int, int> planWidth,
            Func<bool> cancelled = null, bool? full = null)
        {
            bool quality = full ?? FullQuality;
            int k = 0, sw = 0, sh = 0;
            GifImage gif = GifDecoder.Decode(file, Animation.ScreenPlayer.FrameCap, int.MaxValue, cancelled,
                delegate (byte[] canvas, int w, int h)
                {
                    // sw is 0 only before the first frame, because ScreenShape always gives at
                    // least 1.
                    if (sw == 0)
                    {
                        ScreenShape(w, h, planWidth(w, h), quality, out k, out sw, out sh);
                    }
                    return ShrinkFlip(canvas, w, h, k, sw, sh);
                },
                delegate (int w, int h)
                {
                    return ScreenFrameBytes(w, h, planWidth(w, h), quality);
                });
            if (gif.Frames.Count < 2)
            {
                return null;
            }
            return Screen(gif, sw, sh);
        }

        /// <summary>The shrink factor and the frames' size: at most <see cref="ScreenSide"/> on
        /// the long side, and, unless drawn at full quality, no wider than twice the plan.</summary>
        private static void ScreenShape(int w, int h, int planW, bool full, out int k, out int W, out int H)
        {
            // k is the smallest whole factor that brings the long side to ScreenSide or less.
            // Example: 3000 x 2000 gives k = 3 and frames of 1000 x 666. Unless drawn at full
            // quality, a 100-wide plan raises k to ceil(3000 / 200) = 15, giving 200 x 133.
            k = Math.Max(1, (int)Math.Ceiling(Math.Max(w, h) / (double)ScreenSide));
            if (planW > 0 && !full)
            {
                k = Math.Max(k, (int)Math.Ceiling(w / (2.0 * planW)));
            }
            // Max(1, ...) keeps a side at least one pixel when it is shorter than k. Example: 5000
            // x 2 gives k = 5 and a height of 1, not 0.
            W = Math.Max(1, w / k);
            H = Math.Max(1, h / k);
        }

        /// <summary>Whether the screen's frames are drawn at the source's size rather than
        /// the picture's own. True unless the option is set false
        /// (<see cref="PluginConfig.GifFullQuality"/>).</summary>
        public static bool FullQuality
        {
            // A missing config entry counts as full quality.
            get { return PluginConfig.GifFullQuality == null
                        || PluginConfig.GifFullQuality.Value; }
        }

        /// <summary>The frames' width at the given quality (the current one when not given).</summary>
        public static int ScreenWidth(int w, int h, int planW, bool? full = null)
        {
            int screenW;
            ScreenShape(w, h, planW, full ?? FullQuality, out _, out screenW, out _);
            return screenW;
        }

        /// <summary>
        /// Frames are RGB at three bytes a pixel. Example: ten 1000 x 666 frames take 19,980,000
        /// bytes.
        /// </summary>
        public static long ScreenBytes(int w, int h, int frames, int planW, bool? full = null)
        {
            int screenW;
            int screenH;
            ScreenShape(w, h, planW, full ?? FullQuality, out _, out screenW, out screenH);
            return (long)frames * screenW * screenH * 3;
        }

        /// <summary>One frame's pixel bytes (the ram a frame costs, which the decoder checks as
        /// it reads; the whole animation's is <see cref="ScreenBytes"/>).</summary>
        public static long ScreenFrameBytes(int w, int h, int planW, bool? full = null)
        {
            return ScreenBytes(w, h, 1, planW, full);
        }

        public static int ScreenKept(int w, int h, int count, int planW, bool? full = null)
        {
            return GifDecoder.Kept(count, ScreenFrameBytes(w, h, planW, full), Animation.ScreenPlayer.FrameCap);
        }

        /// <summary>
        /// The width is part of the key, so frames made at another size or quality never match. A
        /// null stamp gives a null key.
        /// </summary>
        public static string ScreenKey(string stamp, int screenW)
        {
            return stamp == null ? null : stamp + "@" + screenW;
        }

        /// <summary>
        /// Bytes is the sum of the frames' actual lengths, not a figure worked out from the size.
        /// </summary>
        private static ScreenFrames Screen(GifImage g, int W, int H)
        {
            byte[][] frames = g.Frames.ToArray();
            long bytes = 0;
            foreach (byte[] f in frames)
            {
                bytes += f.Length;
            }
            return new ScreenFrames { W = W, H = H, Frames = frames,
                DelaysMs = g.DelaysMs.ToArray(), Bytes = bytes,
                SourceW = g.Width, SourceH = g.Height };
        }

        /// <summary>One decoded GIF frame shrunk by averaging k x k blocks to its screen size
        /// and flipped bottom row first.</summary>
        private static byte[] ShrinkFlip(byte[] rgb, int w, int h, int k, int W, int H)
        {
            byte[] outFrame = new byte[W * H * 3];
            int n = k * k;
            for (int y = 0; y < H; y++)
            {
                // Output row 0 is the source's last row, so each frame is stored bottom row first.
                int outRow = (H - 1 - y) * W * 3;
                for (int x = 0; x < W; x++)
                {
                    for (int c = 0; c < 3; c++)
                    {
                        int sum = 0;
                        for (int dy = 0; dy < k; dy++)
                        {
                            for (int dx = 0; dx < k; dx++)
                            {
                                // The clamps repeat the last row or column. They only come into
                                // play when a side was raised to 1 by ScreenShape; otherwise W * k
                                // and H * k never pass the source.
                                sum += rgb[(Math.Min(h - 1, y * k + dy) * w + Math.Min(w - 1, x * k + dx)) * 3 + c];
                            }
                        }
                        // This is a rounded average of the k * k samples. Example: with k = 2, a
                        // sum of 10 over 4 samples gives (10 + 2) / 4 = 3.
                        outFrame[outRow + x * 3 + c] = (byte)((sum + n / 2) / n);
                    }
                }
            }
            return outFrame;
        }

        /// <summary>Encodes RGBA bytes whose size is the source's own.</summary>
        public static EncodedPicture Encode(byte[] rgba, int w, int h, PictureOptions o)
        {
            return Encode(rgba, w, h, w, h, o);
        }

        /// <summary>Encodes stored pixels as the picture of a whole source: the grid drawn for
        /// the sign at the settings and size asked. <paramref name="srcW"/>/<paramref name="srcH"/>
        /// is the source's size, which the plan is made for (it may be bigger than the
        /// stored bytes).</summary>
        public static EncodedPicture Encode(byte[] rgba, int w, int h, int srcW, int srcH,
            PictureOptions o)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The plan is made from the source's size, not from the size of the stored bytes.
            PicturePlan plan = o.PlanFor(srcW, srcH);
            int[] grid = Grid(rgba, w, h, plan, !o.Transparent);
            // Grid time is taken before the letters are encoded; Ms below is the total.
            double gridMs = watch.Elapsed.TotalMilliseconds;
            EncodedPicture pic = EncodeGrid(grid, plan, o);
            pic.GridMs = gridMs;
            pic.SourceW = srcW;
            pic.SourceH = srcH;
            pic.Ms = watch.Elapsed.TotalMilliseconds;
            return pic;
        }

        /// <summary>The grid the sign's characters stand on: the stored bytes halved while they
        /// are past <see cref="MaxRenderPixels"/> and still at least four times the plan's
        /// pixels, then drawn into the plan's pixels (<see cref="Resampler"/>).</summary>
        public static int[] Grid(byte[] rgba, int w, int h, PicturePlan plan, bool opaque,
            Func<bool> stale = null)
        {
            // Halving stops before the bytes drop under four times the plan's pixels, so the
            // resampler keeps some detail to average. Example: 4000 x 3000 is 12 M, past the 4 M
            // limit. With a 200 x 100 plan (20,000 pixels), 2000 x 1500 is still at least 80,000,
            // so it halves once. At 3 M it is under the limit and stops.
            while ((long)w * h > MaxRenderPixels
                && (long)(w / 2) * (h / 2) >= 4L * plan.Pixels)
            {
                rgba = RawPixels.Halve(rgba, ref w, ref h);
            }
            return Resampler.Grid(rgba, w, h, plan.W, plan.H, opaque, stale);
        }

        /// <summary>The picture's pixels as letter bands for the sign.</summary>
        public static EncodedPicture EncodeGrid(int[] px, PicturePlan plan, PictureOptions o,
            Func<bool> stale = null)
        {
            double glyphSize = PixelText.GlyphSize(plan.Pitch, o.Cover);
            px = PixelText.ForCover(px, o.Cover);
            double cx;
            double bottom;
            o.Origin(plan, out cx, out bottom);
            List<PixelText.Band> bands = PixelText.Bands(px, plan.W, plan.H, plan.Pitch,
                cx, bottom, glyphSize, o.MaxKb, PixelText.MaxPixelsPerSign, o.Glow, stale);
            return new EncodedPicture { W = plan.W, H = plan.H, Pitch = plan.Pitch, Plan = plan,
                CenterX = cx, Bottom = bottom, Bands = bands };
        }

        /// <summary>Writes an encoded picture onto a sign (existing letters are replaced) and
        /// remembers its source on the sign's place. Returns the signs the bands were placed
        /// over (<see cref="SignFit.PutPlaced"/>).</summary>
        public static List<Sign> Place(Sign target, EncodedPicture pic, PictureOptions o)
        {
            if (target == null)
            {
                throw new InvalidOperationException(Lang.T("the sign is gone (unloaded or removed)"));
            }
            List<string> bands = new List<string>();
            foreach (PixelText.Band b in pic.Bands)
            {
                bands.Add(b.Text);
            }
            List<Sign> placedOn = SignFit.PutPlaced(target, bands, o.FitFor(pic.Plan), pic.Name);
            // The source is only remembered for a named picture, on the first sign placed over.
            if (!string.IsNullOrEmpty(pic.Name))
            {
                SignMarks.SetSource(placedOn[0], SignRecipe.ForPicture(o, pic.Plan, pic.Name).ToString());
            }
            if (pic.Screen != null)
            {
                // The screen is lit only when the letters have no glow.
                PlayOver(placedOn[0], pic, !o.Glow);
            }
            return placedOn;
        }

        /// <summary>Puts the picture's screen over the sign and says on the note whether it
        /// plays. Frames made for the other quality are dropped and left for the restore to
        /// make again; when the screens lack room, room is made once and it is tried again.</summary>
        private static void PlayOver(Sign target, EncodedPicture pic, bool lit)
        {
            ScreenFrames screen = pic.Screen;
            // The picture stops holding the frames here. From now on they are either handed to the
            // player, parked, or let go.
            pic.Screen = null;
            // The frames are checked against the width the current quality setting would make. If
            // the setting changed since encoding, they are dropped and the restore makes them
            // again.
            if (screen.W != ScreenWidth(screen.SourceW, screen.SourceH, pic.Plan.W))
            {
                if (Plugin.Restore != null)
                {
                    Plugin.Restore.Soon();
                }
                Plugin.Log.LogInfo("the GIF's frames were made for the other GIF quality: they are made again ("
                    + screen.W + " px wide)");
                pic.Note = "; " + Lang.T("the GIF plays over it, and again whenever the sign loads, on every computer that has the file in its images folder");
                return;
            }
            string why;
            bool noRoom;
            bool playing = PlayOver(target, screen, pic.Plan, pic.CenterX, pic.Bottom, lit, out why, out noRoom);
            // Room is made and the start is retried once, and only when the failure was for lack
            // of room.
            if (!playing && noRoom
                && Plugin.Screens.MakeRoom(screen.Bytes, target, Time.unscaledTime))
            {
                playing = PlayOver(target, screen, pic.Plan, pic.CenterX, pic.Bottom, lit, out why, out noRoom);
            }
            if (!playing)
            {
                if (noRoom)
                {
                    // Only a lack of room parks the frames; any other failure lets them go.
                    Plugin.Screens.Park(screen, Time.unscaledTime);
                }
                pic.Note = "; " + Lang.F("it stays still here: {0}", why);
                Plugin.Log.LogWarning("the GIF stays a still: " + why);
                return;
            }
            pic.Note = "; " + Lang.T("the GIF plays over it, and again whenever the sign loads, on every computer that has the file in its images folder");
        }

        /// <summary>Starts the screen over the picture's area of the sign, each frame on its
        /// own delay; states why not through <paramref name="why"/>, and whether it was for
        /// lack of room through <paramref name="noRoom"/>. Main thread.</summary>
        public static bool PlayOver(Sign target, ScreenFrames s, PicturePlan plan, double centerX,
            double bottom, bool lit, out string why, out bool noRoom)
        {
            why = null;
            noRoom = false;
            // Each frame pixel's size is the plan's width plus one pitch on either side, spread
            // over the frame's pixels. Example: pitch 0.01, plan 100 wide, frame 204 wide gives
            // 0.01 * 102 / 204 = 0.005.
            float w = (float)(plan.Pitch * (plan.W + 2) / (double)s.W);
            float h = (float)(plan.Pitch * (plan.H + 2) / (double)s.H);
            // This is the vertical centre of the picture: its bottom plus half its height.
            float cy = (float)(bottom + plan.H * plan.Pitch / 2.0);
            try
            {
                Plugin.Screens.StartTimed(target, s.W, s.H, s.DelaysMs, (float)centerX, cy, w,
                    true, true, false, lit, s.Frames,
                    Time.unscaledTime, s.Key,
                    s.SourceW, s.SourceH, h);
            }
            catch (Exception e)
            {
                why = e.Message;
                noRoom = e is Animation.ScreenPlayer.NoRoomException;
                return false;
            }
            return true;
        }
    }
}
