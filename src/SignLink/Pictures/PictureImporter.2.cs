using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using SignLink.Animation;
using SignLink.Signs;
using UnityEngine;

namespace SignLink.Pictures
{
    /// <summary>
    /// Turns an image file into a picture made of pixel texts: read it, resample it, lay it out,
    /// and encode it. The work can run on a worker thread; placing the result into a sign runs on
    /// the main thread.
    /// </summary>
    static class PictureImporter
    {
        /// <summary>The biggest picture read from a file: 50 megapixels.</summary>
        public const long MaxSourcePixels = 50_000_000;

        /// <summary>Biggest side of an animation screen.</summary>
        public const int ScreenSide = 1024;

        /// <summary>The images folder.</summary>
        public static string Folder => PictureFolder.Images;

        /// <summary>Opens an images folder in the file manager; the images root when the folder does not exist.</summary>
        public static void OpenFolder(string dir = "")
        {
            Directory.CreateDirectory(Folder);
            string open = FolderPath(dir);
            if (!Directory.Exists(open))
            {
                open = Folder;
            }
            Application.OpenURL(new System.Uri(open).AbsoluteUri);  // a folder URL opens in the file manager
        }

        /// <summary>A file's name relative to the images folder.</summary>
        public static string Relative(string file)
        {
            return PictureNames.Relative(Folder, file);
        }

        /// <summary>The '/'-separated folder of a picture's name ("" is the images root).</summary>
        public static string DirOf(string name)
        {
            return PictureNames.DirOf(name);
        }

        /// <summary>The picture's full path in the images folder; null for no name.</summary>
        public static string PathFor(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            return PictureNames.Under(Folder, name);
        }

        /// <summary>The full path of a '/'-separated folder name under the images folder; the images folder itself when there is none.</summary>
        public static string FolderPath(string dir)
        {
            return PictureNames.Under(Folder, dir) ?? Folder;
        }

        /// <summary>Whether a file's extension is one of the readable picture types.</summary>
        public static bool IsReadable(string file)
        {
            return Array.IndexOf(Readable, Path.GetExtension(file).ToLowerInvariant()) >= 0;
        }

        /// <summary>The file's name, size and last write time, so a re-saved file can be told apart; null when it cannot be read.</summary>
        public static string Stamp(string file)
        {
            try
            {
                FileInfo info = new FileInfo(file);
                return info.Name + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Whether the file starts with a GIF header.</summary>
        public static bool IsGifFile(string file)
        {
            byte[] head = new byte[6];
            using (FileStream stream = File.OpenRead(file))
            {
                int read = 0;
                int n;
                while (read < head.Length && (n = stream.Read(head, read, head.Length - read)) > 0)
                {
                    read += n;
                }
            }
            return GifDecoder.IsGif(head);
        }

        /// <summary>The picture files in a folder of the images root, sorted; withUnreadable also lists the known picture types that cannot be read.</summary>
        public static List<string> Files(string dir = "", bool withUnreadable = false)
        {
            List<string> found = new List<string>();
            try
            {
                Directory.CreateDirectory(Folder);
                StockPictures.Place(Folder);
                string open = FolderPath(dir);
                if (Directory.Exists(open))
                {
                    foreach (string file in Directory.GetFiles(open))
                    {
                        string ext = Path.GetExtension(file).ToLowerInvariant();
                        if (Array.IndexOf(Readable, ext) >= 0 || withUnreadable && Array.IndexOf(Unreadable, ext) >= 0)
                        {
                            found.Add(file);
                        }
                    }
                }
                found.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("images: " + e.Message);
            }
            return found;
        }

        /// <summary>The folders under a folder of the images root, except dot folders and hidden ones.</summary>
        public static List<string> Folders(string dir = "")
        {
            List<string> found = new List<string>();
            try
            {
                string open = FolderPath(dir);
                if (Directory.Exists(open))
                {
                    foreach (string sub in Directory.GetDirectories(open))
                    {
                        if (Path.GetFileName(sub).StartsWith(".", StringComparison.Ordinal) || (File.GetAttributes(sub) & FileAttributes.Hidden) != 0)
                        {
                            continue;
                        }
                        found.Add(sub);
                    }
                }
                found.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("images: " + e.Message);
            }
            return found;
        }

        /// <summary>Unity's image decoder, found once.</summary>
        static System.Reflection.MethodInfo loadImage;

        /// <summary>Unity's image decoder (ImageConversion.LoadImage, found by reflection): reads PNG, JPG, and the first frame of a GIF.</summary>
        static bool LoadImage(Texture2D tex, byte[] data)
        {
            // The lookup is cached after the first call. Reflection is used because the call is
            // made by name in the ImageConversion module; if the type or method is not there,
            // every decode fails with InvalidOperationException.
            if (loadImage == null)
            {
                System.Type t = System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                    ?? throw new InvalidOperationException("Unity's image decoder is missing");
                loadImage = t.GetMethod("LoadImage",
                    new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) })
                    ?? throw new InvalidOperationException("ImageConversion.LoadImage not found");
            }
            // The last argument, false, keeps the texture readable, which GetPixels32 and
            // GetRawTextureData in ReadRaw rely on.
            return (bool)loadImage.Invoke(null, new object[] { tex, data, false });
        }

        /// <summary>The largest image made into a Texture2D.</summary>
        public const long MaxRenderPixels = 4_000_000;

        /// <summary>The image as a texture; null when the file is not an image or is bigger than MaxRenderPixels.</summary>
        public static Texture2D LoadTexture(byte[] file)
        {
            int srcW, srcH;
            // Only the header is read here, so a file too big to render is turned down before
            // Unity decodes any pixels. The third size output is the orientation, which a texture
            // does not need.
            if (!ImageHeader.Size(file, out srcW, out srcH, out int _) || (long)srcW * srcH > MaxRenderPixels)
            {
                return null;
            }
            // The 2x2 size is a placeholder, because LoadImage resizes the texture to the image.
            // HideAndDontSave keeps the texture out of the scene and out of scene unloads, so
            // whoever takes it must destroy it.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            bool ok = false;
            try
            {
                ok = LoadImage(tex, file);
                return ok ? tex : null;
            }
            finally
            {
                // The texture is destroyed when decoding fails or throws, and is kept only when it
                // is returned to the caller.
                if (!ok)
                {
                    UnityEngine.Object.DestroyImmediate(tex);
                }
            }
        }

        /// <summary>The picture file's orientation from its header.  Throws when the header cannot be read or the picture is bigger than MaxSourcePixels.</summary>
        public static int Orientation(byte[] file)
        {
            int srcW, srcH, orientation;
            if (!ImageHeader.Size(file, out srcW, out srcH, out orientation))
            {
                throw new ArgumentException("not a PNG, JPG or GIF picture (its header cannot be read)");
            }
            // The product is taken as a long because two int sides can overflow an int. For
            // example, 10000 x 6000 is 60,000,000 pixels, which is 60 megapixels and over the 50
            // limit.
            if ((long)srcW * srcH > MaxSourcePixels)
            {
                throw new ArgumentException(srcW + " x " + srcH + " is " + (long)srcW * srcH / 1000000 + " megapixels: SignLink takes pictures up to "
                    + MaxSourcePixels / 1000000 + " (scale it down first; a sign picture has at most a million)");
            }
            return orientation;
        }

        /// <summary>Reads an image file into its RGBA pixels, turned the way its orientation says.</summary>
        public static byte[] Decode(byte[] file, out int w, out int h)
        {
            // Orientation runs first so a header that cannot be read, or an oversized picture,
            // throws before any full decode starts.
            int orientation = Orientation(file);
            var raw = ReadRaw(file);
            // Turning the picture after the RGBA conversion can swap w and h. For example, a
            // 4000x3000 source with a quarter-turn orientation comes out 3000x4000.
            return ImageHeader.Orient(RawPixels.ToRgba(raw.Bytes, raw.Format, raw.W, raw.H, 0, out w, out h),
                w, h, orientation, out w, out h);
        }

        /// <summary>Reads an image file the way Unity decoded it, with its pixel format; other formats are converted to RGBA32.  Throws when the file cannot be read.</summary>
        public static RawTexture ReadRaw(byte[] file)
        {
            // Unlike LoadTexture, this texture is always destroyed in the finally block, because
            // only its bytes are handed back.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                if (!LoadImage(tex, file))
                {
                    throw new ArgumentException("not a PNG, JPG or GIF picture");
                }
                RawPixels.Format fmt;
                switch (tex.format)
                {
                    case TextureFormat.RGBA32:
                        fmt = RawPixels.Format.Rgba32;
                        break;
                    case TextureFormat.RGB24:
                        fmt = RawPixels.Format.Rgb24;
                        break;
                    case TextureFormat.ARGB32:
                        fmt = RawPixels.Format.Argb32;
                        break;
                    case TextureFormat.BGRA32:
                        fmt = RawPixels.Format.Bgra32;
                        break;
                    // For any format not listed, the pixels are copied out through Color32 so the
                    // caller always gets a format RawPixels knows.
                    default:
                        Color32[] pixels = tex.GetPixels32();
                        fmt = RawPixels.Format.Rgba32;
                        byte[] converted = new byte[pixels.Length * 4];
                        for (int i = 0, j = 0; i < pixels.Length; i++, j += 4)
                        {
                            converted[j] = pixels[i].r;
                            converted[j + 1] = pixels[i].g;
                            converted[j + 2] = pixels[i].b;
                            converted[j + 3] = pixels[i].a;
                        }
                        return new RawTexture { Bytes = converted, W = tex.width, H = tex.height, Format = fmt };
                }
                // The listed formats keep Unity's raw byte layout as it is, and the Format field
                // tells RawPixels how to read it.
                return new RawTexture { Bytes = tex.GetRawTextureData(), W = tex.width, H = tex.height, Format = fmt };
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(tex);
            }
        }

        /// <summary>A GIF frame's RGB bytes as the opaque RGBA the encoder takes.</summary>
        public static byte[] GifFrameRgba(byte[] rgb)
        {
            // Three RGB bytes become four RGBA bytes. For example, a 10x10 frame of 300 bytes
            // becomes 400, with alpha always 255.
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

        /// <summary>A GIF: the first frame is encoded as the still picture; when animating and the screens have room, the frames are kept as an animation screen too.  cancelled stops the decode.</summary>
        /// <param name="target">The sign clicked: room for the animation is asked for on its behalf; null only checks the overall budget.</param>
        public static EncodedPicture EncodeGif(byte[] file, PictureOptions o, Func<bool> cancelled = null, Sign target = null)
        {
            // The budget check runs before the decode. When it refuses, only one frame is decoded,
            // which is enough for the still.
            string why = o.Animate ? ScreenNote(file, (w, h) => o.PlanFor(w, h).W, target) : null;
            bool moving = o.Animate && why == null;
            byte[] still = null;
            int k = 0, sw = 0, sh = 0;
            // The callback runs once per frame. The first frame becomes the still and fixes the
            // screen shape; every frame, the first one too, is returned shrunk for the screen when
            // it is moving.
            GifImage g = GifDecoder.Decode(file, ScreenPlayer.FrameCap, moving ? int.MaxValue : 1, cancelled, delegate (byte[] canvas, int w, int h)
            {
                if (still == null)
                {
                    still = GifFrameRgba(canvas);
                    // The shape is taken from the first frame's canvas and reused for every later
                    // frame, so all frames share one W x H.
                    ScreenShape(w, h, o.PlanFor(w, h).W, out k, out sw, out sh);
                }
                return moving ? ShrinkFlip(canvas, w, h, k, sw, sh) : null;
            }, (w, h) => ScreenFrameBytes(w, h, o.PlanFor(w, h).W));
            EncodedPicture pic = Encode(still, g.Width, g.Height, o);
            // A GIF with a single frame gets no screen, even when the animation was allowed.
            if (moving && g.Frames.Count > 1)
            {
                pic.Screen = Screen(g, sw, sh);
            }
            // The note tells the player why the GIF stays still, and is added to the placement
            // message.
            if (why != null)
            {
                pic.Note = why;
            }
            return pic;
        }

        /// <summary>Why a GIF stays a still: its frames are over the screens' budget, or no room could be made for them on the target sign. null when it can play (or is not an animation).</summary>
        public static string ScreenNote(byte[] file, Func<int, int, int> planWidth, Sign target = null)
        {
            // An unreadable header or a single frame is not a reason to stay still, so it gives
            // null and no note.
            if (!GifDecoder.Inspect(file, out int w, out int h, out int count) || count < 2)
            {
                return null;
            }
            int kept = ScreenKept(w, h, count, planWidth(w, h));
            long bytes = ScreenBytes(w, h, kept, planWidth(w, h));
            long budget = ScreenPlayer.Budget;
            if (bytes > budget)
            {
                Plugin.Log.LogWarning("the GIF stays a still: its " + kept + " frames would be " + (bytes >> 20) + " MB (the screens hold at most " + (budget >> 20) + " MB)");
                return "; too big to play over the picture (its frames would be " + (bytes >> 20) + " MB, the screens hold at most " + (budget >> 20) + " MB)";
            }
            if (target == null)
            {
                return null;
            }
            // Screen memory belongs to the main thread, so the room check is sent there and waits.
            // The 15000 is passed to MainThread.Run along with the work.
            long room = MainThread.Run(() =>
            {
                ScreenPlayer player = Plugin.Screens;
                long free = 0;
                // Room the target's stack already holds counts as free, because replacing the
                // picture releases it. The bool check on the Unity object skips a destroyed sign.
                if (target)
                {
                    foreach (Sign member in SignFinder.Stack(target))
                    {
                        free += player.Frees(member);
                    }
                }
                // On success the result is bytes, which passes the check below; otherwise it is
                // the room actually found.
                return player.MakeRoom(bytes - free, target, UnityEngine.Time.unscaledTime) ? bytes : player.Room + free;
            }, 15000);
            if (room >= bytes)
            {
                return null;
            }
            // Max keeps a negative room from printing as a negative size.
            Plugin.Log.LogInfo("the GIF stays a still for now: its " + kept + " frames would be " + (bytes >> 20) + " MB, the screens have room for " + (System.Math.Max(0, room) >> 20) + " MB");
            return "; it stays still for now: its frames would be " + (bytes >> 20) + " MB, the screens have room for " + (System.Math.Max(0, room) >> 20) + " MB";
        }

        /// <summary>A GIF animation as screen frames alone: null when there is only one frame.</summary>
        public static ScreenFrames GifScreen(byte[] file, Func<int, int, int> planWidth, Func<bool> cancelled = null)
        {
            int k = 0, sw = 0, sh = 0;
            GifImage g = GifDecoder.Decode(file, ScreenPlayer.FrameCap, int.MaxValue, cancelled, delegate (byte[] canvas, int w, int h)
            {
                // sw stays 0 until the first frame sets the shape, since ScreenShape always gives
                // a width of at least 1.
                if (sw == 0)
                {
                    ScreenShape(w, h, planWidth(w, h), out k, out sw, out sh);
                }
                return ShrinkFlip(canvas, w, h, k, sw, sh);
            }, (w, h) => ScreenFrameBytes(w, h, planWidth(w, h)));
            return g.Frames.Count < 2 ? null : Screen(g, sw, sh);
        }

        /// <summary>The shape of an animation screen: the shrink factor k (each screen pixel averages a k x k patch), its width W and height H. k keeps the longer side within ScreenSide and the width within twice the plan's width.</summary>
        static void ScreenShape(int w, int h, int planW, out int k, out int W, out int H)
        {
            // k is ceil(longer side / 1024). For example, a 3000x2000 GIF gives k = 3, for a
            // screen of 1000x666. Integer division drops the remainder pixels.
            k = System.Math.Max(1, (int)System.Math.Ceiling(System.Math.Max(w, h) / (double)ScreenSide));
            if (planW > 0)
            {
                // With a plan 400 wide, a 1000-wide GIF needs k >= ceil(1000/800) = 2, so the
                // screen is no wider than twice the plan's grid.
                k = System.Math.Max(k, (int)System.Math.Ceiling(w / (2.0 * planW)));
            }
            W = System.Math.Max(1, w / k);
            H = System.Math.Max(1, h / k);
        }

        /// <summary>The screen width alone, W = w/k at the same k ScreenShape gives.</summary>
        public static int ScreenWidth(int w, int h, int planW)
        {
            ScreenShape(w, h, planW, out _, out int width, out _);
            return width;
        }

        /// <summary>The frames' bytes at screen size: frames times W x H x 3.</summary>
        public static long ScreenBytes(int w, int h, int frames, int planW)
        {
            ScreenShape(w, h, planW, out _, out int W, out int H);
            // The count is taken as a long before multiplying, so many frames times W*H*3 do not
            // overflow an int.
            return (long)frames * W * H * 3L;
        }

        /// <summary>One screen frame's bytes.</summary>
        public static long ScreenFrameBytes(int w, int h, int planW)
        {
            return ScreenBytes(w, h, 1, planW);
        }

        /// <summary>How many of a GIF's frames are kept.</summary>
        public static int ScreenKept(int w, int h, int count, int planW)
        {
            // ScreenFrameBytes must use the same planW as the decode, or the kept count and the
            // real frame sizes will not match.
            return GifDecoder.Kept(count, ScreenFrameBytes(w, h, planW), ScreenPlayer.FrameCap);
        }

        /// <summary>The key of a screen animation: the file's stamp and the screen width; null without a stamp.</summary>
        public static string ScreenKey(string stamp, int screenW)
        {
            // Including the width gives the same file, shown at a different screen width, its own
            // key.
            return stamp == null ? null : stamp + "@" + screenW;
        }

        /// <summary>The screen animation of a decoded GIF.</summary>
        static ScreenFrames Screen(GifImage g, int W, int H)
        {
            byte[][] frames = g.Frames.ToArray();
            long bytes = 0;
            foreach (byte[] frame in frames)
            {
                bytes += frame.Length;
            }
            return new ScreenFrames
            {
                W = W, H = H, Frames = frames, DelaysMs = g.DelaysMs.ToArray(), Bytes = bytes,
                SourceW = g.Width, SourceH = g.Height
            };
        }

        /// <summary>One GIF frame at the screen resolution, rows flipped. Box averaging; k = 1 is a plain copy and flip.</summary>
        static byte[] ShrinkFlip(byte[] rgb, int w, int h, int k, int W, int H)
        {
            byte[] q = new byte[W * H * 3];
            int n = k * k;
            for (int y = 0; y < H; y++)
            {
                // Source rows run top-down while the screen's run bottom-up, so source row y lands
                // in screen row H-1-y.
                int dest = (H - 1 - y) * W * 3;  // the screen's rows run bottom-up
                for (int x = 0; x < W; x++)
                {
                    for (int c = 0; c < 3; c++)
                    {
                        int sum = 0;
                        for (int dy = 0; dy < k; dy++)
                        {
                            for (int dx = 0; dx < k; dx++)
                            {
                                // The indexes are clamped to the last row and column, so a patch
                                // at the edge repeats the edge pixels instead of reading past the
                                // frame.
                                sum += rgb[((System.Math.Min(h - 1, y * k + dy) * w) + System.Math.Min(w - 1, x * k + dx)) * 3 + c];
                            }
                        }
                        // Adding n/2 before the division rounds to the nearest value. For example,
                        // with k = 2 a sum of 6 gives (6+2)/4 = 2.
                        q[dest + x * 3 + c] = (byte)((sum + n / 2) / n);
                    }
                }
            }
            return q;
        }

        /// <summary>The encode step: RGBA pixels in, pixel text bands out.</summary>
        public static EncodedPicture Encode(byte[] rgba, int w, int h, PictureOptions o)
        {
            return Encode(rgba, w, h, w, h, o);
        }

        /// <summary>The same encode with the real source dimensions: rgba may be a reduced copy of the source, and the plan is made for the source's size.</summary>
        public static EncodedPicture Encode(byte[] rgba, int w, int h, int srcW, int srcH, PictureOptions o)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // The plan follows the source size, so a reduced rgba still gives the same grid as the
            // full-size picture.
            PicturePlan plan = o.PlanFor(srcW, srcH);
            // An opaque grid is asked for unless the options keep transparency.
            int[] px = Grid(rgba, w, h, plan, !o.Transparent);
            double gridMs = clock.Elapsed.TotalMilliseconds;
            EncodedPicture pic = EncodeGrid(px, plan, o);
            pic.GridMs = gridMs;
            pic.SourceW = srcW;
            pic.SourceH = srcH;
            pic.Ms = clock.Elapsed.TotalMilliseconds;
            return pic;
        }

        /// <summary>The grid of pixels a plan asks for: a source bigger than MaxRenderPixels is halved first while it stays at least twice the grid's size each way, then resampled to the grid.</summary>
        public static int[] Grid(byte[] rgba, int w, int h, PicturePlan plan, bool opaque, Func<bool> stale = null)
        {
            // Each halving keeps at least twice the grid's size each way, which is four times its
            // pixels. For example, a 4000x4000 source for a 500x500 grid halves to 2000x2000 and
            // stops there, because 2000x2000 is under the 4,000,000 limit.
            while ((long)w * h > MaxRenderPixels && (long)(w / 2) * (h / 2) >= 4L * plan.Pixels)
            {
                rgba = RawPixels.Halve(rgba, ref w, ref h);
            }
            return Resampler.Grid(rgba, w, h, plan.W, plan.H, opaque, stale);
        }

        /// <summary>Colors in, text layout out: the pixel text bands on the plan's grid.  stale abandons the encode.</summary>
        public static EncodedPicture EncodeGrid(int[] px, PicturePlan plan, PictureOptions o, Func<bool> stale = null)
        {
            double glyphSize = PixelText.GlyphSize(plan.Pitch, o.Cover);
            px = PixelText.ForCover(px, o.Cover);
            o.Origin(plan, out double x, out double y);
            List<PixelText.Band> bands = PixelText.Bands(px, plan.W, plan.H, plan.Pitch, x, y, glyphSize, o.MaxKb, PixelText.MaxPixelsPerSign, o.Glow, stale);
            return new EncodedPicture { W = plan.W, H = plan.H, Pitch = plan.Pitch, Plan = plan, CenterX = x, Bottom = y, Bands = bands };
        }

        /// <summary>Writes the bands into a sign stack; returns the signs used.</summary>
        public static List<Sign> Place(Sign target, EncodedPicture pic, PictureOptions o)
        {
            if (!target)
            {
                throw new InvalidOperationException("the sign is gone (unloaded or removed)");
            }
            var lines = new List<string>();
            foreach (PixelText.Band band in pic.Bands)
            {
                lines.Add(band.Text);
            }
            List<Sign> placed = SignFit.PutPlaced(target, lines, o.FitFor(pic.Plan), pic.Name);
            if (!string.IsNullOrEmpty(pic.Name))
            {
                SignMarks.SetSource(placed[0], SignRecipe.ForPicture(o, pic.Plan, pic.Name).ToString());
            }
            if (pic.Screen != null)
            {
                PlayOver(placed[0], pic, !o.Glow);
            }
            return placed;
        }

        /// <summary>Starts a GIF's animation over the placed picture; one that is too big tries once more after making room, and otherwise is parked and stays a still.</summary>
        static void PlayOver(Sign target, EncodedPicture pic, bool lit)
        {
            ScreenFrames s = pic.Screen;
            // The field is cleared before playing, so the frames are owned by the player or the
            // parked list and not by the picture. Summary must therefore be read before Place.
            pic.Screen = null;  // the player holds the frames; the picture does not
            bool asked = PlayOver(target, s, pic.Plan, pic.CenterX, pic.Bottom, lit, out string why);
            // A second try happens only for the "too big to play" refusal, and only after MakeRoom
            // succeeded; any other refusal is final.
            if (!asked && why != null && why.StartsWith("too big to play", System.StringComparison.Ordinal) && Plugin.Screens.MakeRoom(s.Bytes, target, UnityEngine.Time.unscaledTime))
            {
                // room was made: try once more
                asked = PlayOver(target, s, pic.Plan, pic.CenterX, pic.Bottom, lit, out why);
            }
            if (!asked)
            {
                if (why != null && why.StartsWith("too big to play", System.StringComparison.Ordinal))
                {
                    // A too-big animation is parked rather than dropped, and the picture keeps the
                    // still.
                    Plugin.Screens.Park(s, UnityEngine.Time.unscaledTime);
                }
                pic.Note = "; it stays still here: " + why;
                Plugin.Log.LogWarning("the GIF stays a still: " + why);
                return;
            }
            pic.Note = "; the GIF plays over it, and again whenever the sign loads, on every computer that has the file in its images folder";
        }

        /// <summary>Starts the animation over the picture; false with the reason when the player refuses it.</summary>
        public static bool PlayOver(Sign target, ScreenFrames s, PicturePlan plan, double centerX, double bottom, bool lit, out string why)
        {
            why = null;
            // The grid spans W+2 pitches across the screen's s.W pixels. For example, a pitch of
            // 0.01 with a 100-wide plan and a 200-wide screen gives a glyph of 0.0051.
            float glyph = (float)(plan.Pitch * (plan.W + 2) / (double)s.W);  // one screen pixel's width, with a pixel of margin on each side
            float height = (float)(plan.Pitch * (plan.H + 2) / (double)s.H);
            // The anchor is raised from the picture's bottom to the middle of its height.
            float py = (float)(bottom + plan.H * plan.Pitch / 2.0);
            try
            {
                Plugin.Screens.StartTimed(target, s.W, s.H, s.DelaysMs, (float)centerX, py, glyph, true, true, false, lit, s.Frames, UnityEngine.Time.unscaledTime, s.Key, s.SourceW, s.SourceH, height);
            }
            catch (System.ArgumentException e)
            {
                why = e.Message;
                return false;
            }
            return true;
        }

        /// <summary>The extensions of the picture types that can be read.</summary>
        public static readonly string[] Readable = { ".png", ".jpg", ".jpeg", ".jfif", ".gif" };

        /// <summary>The extensions of picture types that are known but cannot be read.</summary>
        public static readonly string[] Unreadable = { ".heic", ".heif", ".webp", ".bmp", ".tif", ".tiff", ".avif" };

        /// <summary>An image's pixels as Unity decoded them.</summary>
        public sealed class RawTexture
        {
            public byte[] Bytes;
            public int W;
            public int H;
            public RawPixels.Format Format;
        }
    }
}
