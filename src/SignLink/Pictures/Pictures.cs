using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace SignLink.Pictures
{
    internal static class PictureNames
    {
        /// <summary>The path of a picture file relative to the gallery root, with forward
        /// slashes; the plain file name when the file is outside that root, and "" when
        /// there is no file or the path cannot be read.</summary>
        public static string Relative(string root, string file)
        {
            if (string.IsNullOrEmpty(file)) return "";
            try
            {
                string top = Top(root);
                string full = Path.GetFullPath(file);
                // Matching is case-insensitive, as Windows paths are. The separator is appended so
                // that a sibling folder like "root2" does not pass as being under "root".
                return full.StartsWith(top + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    ? full.Substring(top.Length + 1)
                        .Replace(Path.DirectorySeparatorChar, '/')
                        .Replace(Path.AltDirectorySeparatorChar, '/')
                    : Path.GetFileName(file);
            }
            catch (Exception) { return ""; }
        }

        /// <summary>The directory part of a slash-relative name ("" for a plain name).</summary>
        public static string DirOf(string name)
        {
            int slash = string.IsNullOrEmpty(name) ? -1 : name.LastIndexOf('/');
            return slash < 0 ? "" : name.Substring(0, slash);
        }

        /// <summary>A picture named inside a gallery folder, but still under it, or null:
        /// a relative name or a plain file name only, never a path to anywhere else, and
        /// never a name Windows cannot use (CON, invalid characters, a trailing dot or space).</summary>
        public static string Under(string root, string name)
        {
            try
            {
                string top = Top(root);
                if (string.IsNullOrEmpty(name)) return top;
                if (name.IndexOf('\\') >= 0 || name.IndexOf(':') >= 0
                    || name.StartsWith("/", StringComparison.Ordinal)) return null;
                foreach (string part in name.Split('/'))
                    if (part.Trim().Length == 0 || part == "." || part == ".." || Reserved(part)
                        || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                        || part.EndsWith(".", StringComparison.Ordinal)
                        || part.EndsWith(" ", StringComparison.Ordinal)) return null;
                // The name was already checked part by part, but the resolved full path is still
                // tested against the root, which refuses anything that resolves outside it.
                string path = Path.GetFullPath(Path.Combine(top, name.Replace('/', Path.DirectorySeparatorChar)));
                return path.StartsWith(top + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? path : null;
            }
            catch (Exception) { return null; }
        }

        private static string Top(string root)
        {
            return Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>A Windows device name, with or without an extension or a trailing
        /// space -- Windows refuses to open it, whatever is in the name after the dot.</summary>
        public static bool Reserved(string name)
        {
            int dot = name.IndexOf('.');
            string stem = (dot < 0 ? name : name.Substring(0, dot)).TrimEnd(' ').ToUpperInvariant();
            if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL") return true;
            // COM and LPT take a digit or a superscript 1, 2 or 3 as the fourth character. For
            // example, "com1.txt" and "LPT²" are both reserved.
            return stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal)
                || stem.StartsWith("LPT", StringComparison.Ordinal))
                && "0123456789¹²³".IndexOf(stem[3]) >= 0;
        }
    }

    internal struct PicturePlan
    {
        public int W, H;
        public float Pitch;
        public bool Coarsened, Capped;

        public long Pixels { get { return (long)W * H; } }

        /// <summary>Width in metres: a tile is Pitch/40 m across, so a row W tiles
        /// wide stands W*Pitch/40 m wide.</summary>
        public float WidthM { get { return W * Pitch / 40f; } }
        public float HeightM { get { return H * Pitch / 40f; } }

        public float LoadSeconds { get { return (float)(Pixels * SaveCost.GlyphSeconds); } }
    }

    /// <summary>
    /// What a picture was asked for: its detail, its size and where it stands
    /// relative to the sign.
    /// </summary>
    internal sealed class PictureOptions
    {
        // The most pixels a picture is planned with.
        public const long MaxPixels = 1000000L;

        // Pitches are whole multiples of this step, up to MaxPitch.
        public const float PitchStep = 0.125f;
        public const float MaxPitch = 40f;

        // The area the shared automatic detail aims at.
        public const int SharedPixels = 22000;

        // The coarser pitches tried when the image has fewer pixels than the width needs.
        public static readonly float[] Pitches = { 0.125f, 0.25f, 0.5f, 0.75f, 1f, 1.5f, 2f };

        // How far a fine-tuned detail may stray from the one asked for, as a share of it.
        public const double FineSpread = 0.1;
        public const double StepSlack = 1.0;
        public int Detail;     // the horizontal pixel count asked for; 0 plans by width and pitch instead
        public bool Fine;      // the detail may move a little so the width lands on an exact pitch
        public int FineCap;    // the most detail fine tuning may reach (0: the image's own most)

        public int Pixels = 200000;
        public float Pitch = 0.5f;
        public float WidthM = 6f;      // the width asked for; 0 sizes the picture by Pixels instead
        public bool DetailAuto = true;  // the detail is chosen automatically
        public float Cover = 2f;     // how many pitches each glyph covers
        public float MaxKb = 400f;   // the most text one sign may take, in kilobytes

        public bool Animate = true, Glow = true, Transparent = true;
        public bool EdgePivot = true;

        public float RightM, UpM, OutM;
        public float? BottomM;            // set when the bottom edge is placed directly
        public Placement Place;
        public float TiltDeg, TurnDeg;

        public PictureOptions Clone() { return (PictureOptions)MemberwiseClone(); }

        public float UpFor(float heightM)
        {
            // The centre height is the bottom edge plus half the height. Above puts the bottom 1 m
            // up and Below puts the top 0.5 m down.
            if (BottomM.HasValue) return BottomM.Value + heightM / 2f;
            switch (Place)
            {
                case Placement.Above: return 1f + heightM / 2f;
                case Placement.Below: return -0.5f - heightM / 2f;
                case Placement.Centred: return 0f;
                default: return UpM;
            }
        }

        public Fit FitFor(PicturePlan plan)
        {
            return new Fit
            {
                Scale = 1.0, Right = RightM * Snippets.WuPerM, Up = UpFor(plan.HeightM) * Snippets.WuPerM, Out = OutM * Snippets.WuPerM,
                Turn = TurnDeg, Tilt = TiltDeg, Edge = EdgePivot
            };
        }

        /// <summary>Where the picture's centre of the bottom edge is.</summary>
        public void Origin(PicturePlan plan, out double cx, out double bottom)
        {
            double y;
            FitFor(plan).Offset(0, 0, out cx, out y);
            // The offset is the centre, and half the picture's height in units, H*Pitch/2, is
            // taken off it.
            bottom = y - plan.H * plan.Pitch / 2.0;
        }

        public static float PitchFor(float widthM, int w)
        {
            double raw = widthM * Snippets.WuPerM / Math.Max(1, w);
            // Steps are counted in units of PitchStep and kept within 1..320, which is 0.125 to
            // MaxPitch 40. For example, 6 m across 320 pixels is 240/320 = 0.75, which is 6 steps.
            int q = (int)Math.Max(1d, Math.Min(320d, Math.Round(raw / PitchStep, MidpointRounding.AwayFromZero)));
            // the nearest step whose half is an exact line height
            for (int off = 0; off <= 320; off++)
            {
                int best = -1;
                foreach (int t in new[] { q - off, q + off })
                    if (t >= 1 && t <= 320 && ExactHalf(t * PitchStep)
                        && (best < 0 || Math.Abs(t * PitchStep - raw) < Math.Abs(best * PitchStep - raw))) best = t;
                if (best > 0) return best * PitchStep;
            }
            return Pitches[0];
        }

        /// <summary>The detail closest to <paramref name="near"/> that an exact pitch reaches
        /// within 8..<paramref name="most"/>, and that pitch; clamped into that range when
        /// no exact pitch lands inside it.</summary>
        public static int FineDetail(float widthM, int near, int most, out float pitch)
        {
            int v = Math.Max(1, most), floor = Math.Min(8, v);
            pitch = PitchFor(widthM, Math.Max(floor, Math.Min(v, near)));
            int res = (int)Math.Round(widthM * Snippets.WuPerM / pitch, MidpointRounding.AwayFromZero);
            if (res >= floor && res <= v) return res;
            // outside the range: the exact pitch from the end it overshot
            float alt = ExactPitch(widthM * Snippets.WuPerM / (res > v ? v : floor), res > v);
            if (alt > 0f)
            {
                int t = (int)Math.Round(widthM * Snippets.WuPerM / alt, MidpointRounding.AwayFromZero);
                if (t >= floor && t <= v) { pitch = alt; return t; }
            }
            // With no exact pitch inside 8..most, the detail is clamped and given the nearest
            // pitch, which may miss the width slightly.
            int fb = Math.Max(floor, Math.Min(v, res));
            pitch = PitchFor(widthM, fb);
            return fb;
        }

        private static float ExactPitch(double raw, bool up)
        {
            const int smallest = 320;   // 320 steps of 0.125 make MaxPitch
            if (up)
            {
                // The 1e-9 keeps a raw value that sits on a step, give or take float error, from
                // being pushed past it.
                for (int t = Math.Max(1, (int)Math.Ceiling(raw / PitchStep - 1e-9)); t <= smallest; t++)
                    if (ExactHalf(t * PitchStep)) return t * PitchStep;
            }
            else
            {
                for (int t = Math.Min(smallest, (int)Math.Floor(raw / PitchStep + 1e-9)); t >= 1; t--)
                    if (ExactHalf(t * PitchStep)) return t * PitchStep;
            }
            return 0f;
        }

        /// <summary>The most detail whose file stays within <paramref name="target"/>, taking
        /// the file to grow with the pixel count from <paramref name="bytes"/> at
        /// <paramref name="pixels"/>: estimated through the square root, started a little
        /// above, then stepped down until it fits.</summary>
        public static int MostWithin(long bytes, long pixels, long target, double aspect)
        {
            if (bytes <= 0 || pixels <= 0 || target <= 0 || aspect <= 0) return 0;  // nothing to be inside of, or nothing there
            // The size is taken to grow with w*h = w*w*aspect, so w is about
            // sqrt(target*pixels/(bytes*aspect)). Starting 3 above and counting down corrects the
            // error from rounding h. For example, 400 000 bytes at 100 000 pixels with a 1 600 000
            // target and aspect 1 estimates w = 200, then tries from 203.
            int w = (int)Math.Min(100000d, Math.Floor(Math.Sqrt((double)target * pixels / (bytes * aspect))))
                + 3;
            while (w > 1 && (double)bytes * w * Math.Max(1, (int)Math.Round(w * aspect)) / pixels > target) w--;
            return w;
        }

        /// <summary>The cap for the next load, or unchanged when there is nothing to learn from;
        /// never below <paramref name="own"/>.</summary>
        public static int NextCap(int cap, int own, long bytes, long pixels, long target, double aspect)
        {
            int within = MostWithin(bytes, pixels, target, aspect);
            if (within <= 0) return cap;
            int safe = Math.Max(own, within);
            // The cap only ever falls, or is set for the first time, and never falls under own.
            return cap <= 0 ? safe : Math.Min(cap, safe);
        }

        /// <summary>True when half the pitch is a line height that reads back exactly.</summary>
        static bool ExactHalf(double pitch) { return PixelText.ExactLineHeight(pitch / 2) == pitch / 2; }

        /// <summary>Whether a pitch is one this planner will offer as an exact size.</summary>
        public static bool ValidPitch(float pitch)
        {
            return pitch >= PitchStep && pitch <= MaxPitch
                && Math.Abs(pitch / PitchStep - Math.Round(pitch / PitchStep)) < 1e-6
                && ExactHalf(pitch);
        }

        /// <summary>The usual detail to ask for: when shared, the width that gives about
        /// SharedPixels at the image's aspect, a multiple of four and at least 8; else 320.
        /// Never more than the image can make.</summary>
        public static int AutoDetail(int srcW, int srcH, bool shared)
        {
            if (srcW <= 0 || srcH <= 0) return shared ? 120 : 320;
            // The width for about 22 000 pixels at this aspect, rounded down to a multiple of 4,
            // with 8 as the smallest. For example, a square image gives sqrt(22000) ≈ 148, which
            // becomes 148.
            int best = shared ? Math.Max(8, (int)Math.Floor(Math.Sqrt(SharedPixels * (double)srcW / srcH)) / 4 * 4) : 320;
            return Math.Min(best, MaxDetail(srcW, srcH));
        }

        /// <summary>The next detail to try after a file of <paramref name="bytes"/> at
        /// <paramref name="w"/>: scaled by the square root of the room left, at least 8 and at
        /// most <paramref name="most"/>. True when <paramref name="w"/> is final: the file
        /// fits and there is nothing more to grow to.</summary>
        public static bool MaxStep(int w, long bytes, long target, int most, out int next)
        {
            long b = Math.Max(1L, bytes);
            // The next width is scaled by the square root of the room left, since the file grows
            // with area. The 0.98 leaves a 2% margin.
            next = Math.Max(8, Math.Min(most, (int)Math.Floor(w * Math.Sqrt(target * 0.98 / b))));
            if (b <= target && (next <= w || w >= most)) { next = w; return true; }
            // When the file is too large yet the estimate would not shrink, the width is forced
            // down by at least 1 pixel or 2%, so the search cannot stall.
            if (b > target && next >= w) next = Math.Max(8, w - Math.Max(1, w / 50));
            return false;
        }

        /// <summary>How much detail the image can make within MaxPixels, and no more than its own width.</summary>
        public static int MaxDetail(int srcW, int srcH)
        {
            if (srcW <= 0 || srcH <= 0) return 1;
            double aspect = (double)srcH / srcW;
            int w = Math.Max(1, Math.Min(srcW, (int)Math.Floor(Math.Sqrt(MaxPixels / aspect))));
            // The square-root guess can overshoot once h is rounded. Stepping down keeps
            // w*round(w*aspect) within MaxPixels.
            for (; w > 1 && (long)w * Math.Max(1, (int)Math.Round(w * aspect)) > MaxPixels; w--) { }
            return w;
        }

        /// <summary>The detail the plan actually comes out with when <paramref name="detail"/>
        /// is asked for at this width.</summary>
        public int Achievable(int detail, int srcW, int srcH)
        {
            int n = Math.Max(1, detail);
            if (!(WidthM > 0) || srcW <= 0 || srcH <= 0) return n;
            // planned again with what came out until it stays put, at most eight times
            var o = Clone();
            // Planning with a given detail can move it through fine tuning or caps. Repeating
            // until the result stays put gives the value a later plan reproduces, with at most
            // eight tries so that an oscillation still ends.
            for (int i = 0; i < 8; i++)
            {
                o.Detail = n;
                int got = o.PlanFor(srcW, srcH).W;
                if (got == n) break;
                n = got;
            }
            return n;
        }

        public PicturePlan PlanFor(int srcW, int srcH)
        {
            var p = new PicturePlan { Pitch = Pitch };
            if (Detail > 0 && WidthM > 0f && srcW > 0 && srcH > 0)
            {
                double aspect = (double)srcH / srcW;
                int most = MaxDetail(srcW, srcH);
                p.Coarsened = Detail > srcW;
                // Marked capped only when the MaxPixels limit, not the image's own width, is what
                // cut the detail.
                p.Capped = Detail > most && most < srcW;
                p.W = Math.Max(1, Math.Min(Detail, most));
                // fine tuning may not pass FineCap, nor the image's most
                int cap = Fine && FineCap > 0 ? Math.Max(1, Math.Min(most, Math.Max(FineCap, Detail))) : most;
                float fpitch = 0f;
                int fine = Fine ? FineDetail(WidthM, p.W, cap, out fpitch) : p.W;
                // The fine result is taken only within the allowed spread: 10% of the detail, or 2
                // pixels when that is larger.
                if (Fine && Math.Abs(fine - p.W) <= Math.Max(2.0, p.W * FineSpread))
                { p.W = fine; p.Pitch = fpitch; }               // the finer step, within the allowed spread of the real size
                else
                {
                    p.W = Math.Min(p.W, cap);
                    p.Pitch = PitchFor(WidthM, p.W);
                    // the pitch misses the width by more than a unit: go up to the nearest exact pitch
                    if (Fine && Math.Abs(p.W * p.Pitch - WidthM * Snippets.WuPerM) > 1.0)
                    {
                        float up = ExactPitch(WidthM * Snippets.WuPerM / p.W, true);
                        int t = up > 0f ? (int)Math.Round(WidthM * Snippets.WuPerM / up, MidpointRounding.AwayFromZero) : 0;
                        // The exact pitch above gives fewer pixels. It is accepted only when that
                        // stays between min(8, W) and the current W, so the detail never grows
                        // here.
                        if (t >= Math.Min(8, p.W) && t <= p.W) { p.W = t; p.Pitch = up; }
                    }
                }
                p.H = Math.Max(1, (int)Math.Round(p.W * aspect));
                return p;
            }
            // no detail asked for: sized by the pixel budget, or by the width at the pitch
            if (WidthM <= 0)
            {
                Resampler.Fit(srcW, srcH, Math.Min(Pixels, (long)srcW * srcH), out p.W, out p.H);
            }
            else
            {
                // Tiles are Pitch/40 m across, so the width in pixels is WidthM*40/Pitch. For
                // example, 6 m at 0.5 gives 480.
                p.W = (int)Math.Round(WidthM * MaxPitch / Pitch);
                if (p.W > srcW)
                {
                    // fewer image pixels than the width needs: the first coarser pitch from
                    // the list that the image can fill, else the image's own width at a
                    // pitch that spans the width
                    float up = 0f;
                    foreach (float step in Pitches)
                        if (step > Pitch && Math.Round(WidthM * MaxPitch / step) <= srcW) { up = step; break; }
                    if (up > 0f)
                    {
                        p.Pitch = up;
                        p.W = (int)Math.Min((double)srcW, Math.Round(WidthM * MaxPitch / up));
                    }
                    else
                    {
                        p.W = srcW;
                        // With no listed pitch coarse enough, every image column is used and the
                        // pitch is stretched to span the width, but never finer than the pitch
                        // asked for.
                        p.Pitch = Math.Max(Pitch, PitchFor(WidthM, srcW));
                    }
                    p.Coarsened = true;
                }
                p.W = Math.Max(1, p.W);
                p.H = Math.Max(1, (int)Math.Round((double)p.W * srcH / srcW));
            }
            if (p.Pixels > MaxPixels)            // the pixel budget
            {
                // Both sides are scaled by the same square root, so the aspect is kept and the
                // area lands at or just under MaxPixels. Truncating can only lower the count.
                double k = Math.Sqrt((double)MaxPixels / p.Pixels);
                p.W = Math.Max(1, (int)(p.W * k));
                p.H = Math.Max(1, (int)(p.H * k));
                p.Capped = true;
            }
            return p;
        }
    }


    /// <summary>
    /// The sign text a picture becomes: every drawn pixel one ■ glyph, placed by voffset
    /// and indent tags and coloured by colour tags, under one line height and one size.
    /// A tag is written only where its value changes from the last one written.
    /// </summary>
    internal static class PixelText
    {
        public const string Glyph = "■";
        public const string Font = "valheim_fonts/valheim-norse";
        public const int MaxPixelsPerSign = 49500;   // glyphs on one sign
        public const double NetworkKb = 400d;

        // the glyph's geometry at size 1
        const double X0 = 0.1, Y0 = -0.02;
        const double X1 = 0.9, Y1 = 0.78;
        const double Adv = 1.0, Asc = 1.16, Desc = -0.288;
        const double Bold = 0.0203;

        const int DefaultColor = 0x1E1A12;  // the colour the text starts in

        /// <summary>The glyph size for a step: the pitch times the cover, or a little more
        /// than the pitch when there is no cover.</summary>
        public static double GlyphSize(double pitch, double cover)
        {
            double minBearing = 0.8;
            // The glyph's width at size 1 is read as two side bearings plus the bold widening.
            // Dividing the span by that turns it into a font size, and CoverOf's 1.6812 is the
            // same divisor.
            return (cover > 0 ? pitch * cover : pitch + Math.Min(0.3, 0.12 * pitch)) / (2 * minBearing + 0.0812);
        }

        // ---- the pixel buffer: 0xRRGGBB of the colour, and 255 minus its alpha in the
        // top byte, so a top byte of 0xFF is never drawn ----

        public static int Pack(int rgb, int alpha)
        { return alpha > 0 ? ((255 - Math.Min(255, alpha)) << 24) | (rgb & 0xFFFFFF) : -1; }

        public static int Alpha(int px) { return 255 - ((px >> 24) & 255); }
        public static bool Drawn(int px) { return Alpha(px) > 0; }

        /// <summary>How many pitches a glyph of this size covers.</summary>
        public static double CoverOf(double size, double pitch)
        {
            return size * 1.6812 / pitch;
        }

        /// <summary>Each partly transparent pixel's alpha lowered so that the overlapping
        /// glyphs of this cover, layered on each other, add back up to it.</summary>
        public static int[] ForCover(int[] px, double cover)
        {
            if (cover < 1.5) return px;                          // glyphs the neighbours do not reach
            // A glyph covering about c pitches overlaps c*c others at each spot. Each gets alpha
            // 1-(1-a)^(1/layers), so that stacked they give back a. For example, a = 128 with
            // cover 2 (4 layers) becomes about 41.
            double layers = Math.Round(cover) * Math.Round(cover);
            int[] o = null;
            for (int i = 0; i < px.Length; i++)
            {
                int a = Alpha(px[i]);
                if (a <= 0 || a >= 255) continue;
                // The input array is copied only on the first change, so a picture with no partial
                // alpha returns the same array.
                if (o == null) o = (int[])px.Clone();
                o[i] = Pack(px[i], Math.Max(1, (int)Math.Round(255 * (1 - Math.Pow(1 - a / 255.0, 1 / layers)))));
            }
            return o ?? px;
        }

        /// <summary>What a partly transparent pixel looks like with this many layers of it
        /// on top of each other.</summary>
        public static int AsSeen(int px, double layers)
        {
            int a = Alpha(px);
            return a <= 0 || a >= 255 || layers <= 1 ? px
                : Pack(px, Math.Min(255, (int)Math.Round(255 * (1 - Math.Pow(1 - a / 255.0, layers)))));
        }

        // ---- the sentence itself ----

        public sealed class Band { public int Row0, Row1, Bytes; public string Text; }

        /// <summary>The picture's rows in bands of at most <paramref name="maxPixels"/> pixels,
        /// each with its sign's text; a band whose text is over <paramref name="maxKb"/> is made
        /// smaller until it fits. A band with nothing drawn gets no sign.</summary>
        public static List<Band> Bands(int[] px, int w, int h, double pitch, double centerX, double bottom,
            double size, double maxKb, int maxPixels = MaxPixelsPerSign, bool glow = true, Func<bool> stale = null)
        {
            var bands = new List<Band>();
            for (int r0 = 0; r0 < h;)
            {
                // A band starts as the most whole rows within maxPixels. A row wider than that
                // cannot be split and is refused.
                int rows = Math.Min(h - r0, maxPixels / w);
                if (rows < 1) throw new ArgumentException(string.Format("a row of {0} pixels does not fit one sign", w));
                string text = null;
                int bytes = 0;
                // The loop is skipped for an empty band, so text stays null and no sign is made
                // for it.
                while (AnyPixel(px, w, r0, r0 + rows))
                {
                    if (stale != null && stale()) throw new OperationCanceledException("no longer wanted");
                    try { text = ColumnText(px, w, h, r0, r0 + rows, pitch, centerX, bottom, size, glow); }
                    catch (ArgumentException) when (rows > 1) { rows = Math.Max(1, rows / 2); continue; }
                    bytes = Encoding.UTF8.GetByteCount(text);
                    // A single row is accepted even when it is over the limit, because it cannot
                    // be split further.
                    if (maxKb <= 0 || bytes <= maxKb * 1024 || rows == 1) break;
                    // The rows are scaled by the share of the limit the text used, with about 3%
                    // slack. For example, 600 KB against a 400 KB limit takes 100 rows to 64.
                    rows = Math.Max(1, (int)(rows * maxKb * 1024 / bytes * 0.97));     // around 3% slack for what a later try measures differently
                    text = null;
                }
                // a fully transparent band has no sign
                if (text != null) bands.Add(new Band { Row0 = r0, Row1 = r0 + rows, Text = text, Bytes = bytes });
                r0 += rows;
            }
            if (bands.Count == 0) throw new ArgumentException("the picture is fully transparent: nothing to put on a sign");
            return bands;
        }

        /// <summary>The text <see cref="Bands"/> take, with 100 bytes for each sign's own frame.</summary>
        public static long SaveBytes(List<Band> bands)
        {
            long total = 0;
            foreach (var b in bands) total += SaveCost.PerSign + b.Bytes;
            return total;
        }

        static bool AnyPixel(int[] px, int w, int r0, int r1)
        {
            int end = r1 * w;
            for (int i = r0 * w; i < end; i++) if (Drawn(px[i])) return true;
            return false;
        }

        /// <summary>The decimals a position takes: one when the pitch is a multiple of 0.2,
        /// else two.</summary>
        public static int PositionDecimals(double pitch)
        {
            // Positions on a 0.2 grid are exact at one decimal. For example, pitch 0.6 gives 1
            // decimal and 0.75 gives 2.
            return Math.Abs(pitch * 5 - Math.Round(pitch * 5)) < 1e-9 ? 1 : 2;
        }

        /// <summary>The sign text of the drawn pixels in rows r0..r1, columns left to right,
        /// rows top to bottom.</summary>
        public static string ColumnText(int[] px, int w, int h, int r0, int r1, double pitch,
            double centerX, double bottom, double size, bool glow = true)
        {
            int nd = PositionDecimals(pitch);
            var xs = new List<double>(); var ys = new List<double>(); var cs = new List<int>();
            // Pixels are collected column by column, top to bottom inside a column. Consecutive
            // glyphs in a column then step down by one pitch, and the line step is found from
            // those gaps.
            for (int col = 0; col < w; col++)
            {
                double x = centerX + (col - (w - 1) / 2.0) * pitch;
                for (int row = r0; row < r1; row++)
                {
                    int px1 = px[row * w + col];
                    if (!Drawn(px1)) continue;
                    xs.Add(x);
                    ys.Add(bottom + pitch / 2 + (h - 1 - row) * pitch);
                    cs.Add(px1);
                }
            }
            int n = xs.Count;
            if (n == 0) throw new ArgumentException("a band needs a pixel");
            const double f = 0.76;     // the glyph's ink offset under the voffset, in sizes
            // the most common half-gap between pixels stacked in one column is the line step
            var gaps = new Dictionary<double, int>();
            var order = new List<double>();
            double colX = double.NaN, colR = 0, nextX = double.NaN, nextR = 0, lastGap = double.NaN, lastHalf = 0;
            for (int i = 0; i + 1 < n; i++)
            {
                double y0 = ys[i] - size * f, y1 = ys[i + 1] - size * f;
                // Only pairs in the same rounded column with the first above the second count
                // toward the line step. Column changes are ignored.
                if (Memo(xs[i], nd, ref colX, ref colR) == Memo(xs[i + 1], nd, ref nextX, ref nextR) && y0 > y1 + 1e-6)
                {
                    double gap = y0 - y1;
                    if (gap != lastGap) { lastGap = gap; lastHalf = PyMath.Round(gap / 2, 6); }
                    if (gaps.TryGetValue(lastHalf, out int c)) gaps[lastHalf] = c + 1;
                    else { gaps[lastHalf] = 1; order.Add(lastHalf); }
                }
            }
            double step = order.Count > 0 ? order[0] : PyMath.Round(pitch / 2, 6);
            foreach (double g in order)
                if (gaps[g] > gaps[step]) step = g;
            double lh = ExactLineHeight(step), rs = PyMath.Round(size, 2);
            double rowGap = rs * Asc + rs * Desc;   // the height of one line at the rounded size
            double shift = rs * f;
            // each glyph's offset with the line height's own advance taken out
            var d = new double[n];
            // Each newline advances by lh. Adding 2*i*lh removes that drift from glyph i and
            // centres the correction across all n glyphs.
            for (int i = 0; i < n; i++) d[i] = (ys[i] - shift + 2.0 * i * lh - (n - 1) * lh) / 2;
            // the voffsets shifted so that the first and last come out non-negative, or both negative
            double span = rowGap + 2.0 * d[0] + rowGap;
            var vo = new double[n];
            for (int i = 0; i < n; i++) vo[i] = d[i] + span / 2;
            // The voffsets are shifted by the first glyph's offset. When that leaves the first and
            // last with different signs, the shift by half a line and then the shift by the last
            // glyph are tried in turn, and an error is thrown when neither works.
            if (vo[0] < 0 || vo[n - 1] < 0)
            {
                for (int i = 0; i < n; i++) vo[i] = d[i] + rowGap / 2;
                if (vo[0] >= 0 || vo[n - 1] < 0)
                {
                    double span2 = rowGap + 2.0 * d[n - 1] + rowGap;
                    for (int i = 0; i < n; i++) vo[i] = d[i] + span2 / 2;   // the last glyph steers it
                    if (vo[0] >= 0 || vo[n - 1] >= 0)
                        throw new ArgumentException("mixed-sign voffsets are not solvable");
                }
            }
            double voSnap = 0.5 * (nd == 1 ? 0.1 : 0.01);   // within half a unit of the last voffset: keep the last, so the tag is not repeated
            var voRounded = new double[n]; var inRounded = new double[n];
            double maxTag = 0, inX = double.NaN, inR = 0;
            for (int i = 0; i < n; i++)
            {
                // A voffset within half a unit of the previous one reuses it, so that no new tag
                // is written.
                voRounded[i] = i > 0 && Math.Abs(vo[i] - voRounded[i - 1]) < voSnap ? voRounded[i - 1] : PyMath.Round(vo[i], nd);
                inRounded[i] = Memo(xs[i], nd, ref inX, ref inR);
                maxTag = Math.Max(maxTag, Math.Max(Math.Abs(voRounded[i]), Math.Abs(inRounded[i])));
            }
            // The tag numbers have to stay within what the text encoding can read, and 32000
            // leaves margin under 32767.
            if (maxTag > 32000) throw new ArgumentException(
                "the picture is too large for the column encoding (tag numbers past 32 767): use fewer pixels or a smaller pixel size");
            var sb = new StringBuilder(n * 9 + 64);
            sb.Append("<line-height=").Append(PyMath.Num(lh, 6)).Append('>');
            int lastColor = DefaultColor;
            double lastVo = 0, lastIn = 0; double voMemoX = double.NaN, voMemoR = 0, inMemoX = double.NaN, inMemoR = 0;
            for (int i = 0; i < n; i++)
            {
                if (i > 0) sb.Append('\n');
                else if (glow) sb.Append("<font=").Append(Font).Append('>');
                // The text starts in DefaultColor, so a pixel of exactly that colour needs no
                // colour tag.
                if (cs[i] != lastColor) { sb.Append('<'); AppendHex(sb, cs[i]); sb.Append('>'); lastColor = cs[i]; }
                if (i == 0) sb.Append("<size=").Append(PyMath.Num(rs, 2)).Append('>');  // one size for every pixel
                double tv = Memo(voRounded[i], nd, ref voMemoX, ref voMemoR);
                // A voffset or indent tag is written only when its rounded value changes from the
                // last one written. Both start at 0, so a first value of 0 writes no tag.
                if (tv != lastVo) { sb.Append("<voffset=").Append(PyMath.Num(voRounded[i], nd)).Append('>'); lastVo = tv; }
                double ti = Memo(inRounded[i], nd, ref inMemoX, ref inMemoR);
                if (ti != lastIn) { sb.Append("<indent=").Append(PyMath.Num(inRounded[i], nd)).Append('>'); lastIn = ti; }
                sb.Append(Glyph);
            }
            return sb.ToString();
        }

        static double Memo(double x, int nd, ref double lastX, ref double lastR)
        {
            if (x != lastX || double.IsNaN(lastX)) { lastX = x; lastR = PyMath.Round(x, nd); }
            return lastR;
        }

        /// <summary>A line height that reads back exactly: the step itself when it is a
        /// quarter, eighth or sixteenth that survives the round trip, else the step rounded
        /// to a quarter, half or whole that does, else to a whole number of at least 1.</summary>
        public static double ExactLineHeight(double step)
        {
            foreach (int k in new[] { 4, 8, 16 })
            {
                double v = PyMath.RoundInt(step * k) / (double)k;
                // First tries the step itself, when it is a multiple of 1/4, 1/8 or 1/16 and its
                // six-place text reads back equal as a float. For example, 0.3125 is 5/16 and
                // reads back exactly, so it is returned unchanged.
                if (v > 0 && Math.Abs(v - step) < 1e-6 && PyMath.TmpFloat(PyMath.Num(v, 6)) == v) return v;
            }
            foreach (int e in new[] { 4, 2, 1 })
            {
                // Failing that, the step is rounded to a quarter, half or whole, never below 1/e,
                // and the first form that reads back exactly is used.
                double v = Math.Max(1.0 / e, PyMath.RoundInt(step * e) / (double)e);
                if (PyMath.TmpFloat(PyMath.Num(v, 6)) == v) return v;
            }
            // Reaching here means none of those forms survived the round trip, so a whole number
            // of at least 1 is used.
            return Math.Max(1, PyMath.RoundInt(step));
        }

        /// <summary>The colour tag text of a pixel.</summary>
        public static string ShortHex(int px) { var sb = new StringBuilder(10); AppendHex(sb, px); return sb.ToString(); }

        /// <summary>The colour as the shortest hex form: one digit a channel when every
        /// channel is a multiple of seventeen, otherwise two; the alpha only when it is
        /// not full.</summary>
        public static void AppendHex(StringBuilder sb, int px)
        {
            int r = (px >> 16) & 255, g = (px >> 8) & 255, b = px & 255, a = Alpha(px);
            bool alpha = a < 255;
            sb.Append('#');
            // The short form is used only when every channel written, alpha included when present,
            // is a doubled hex digit. For example, 0x33AAFF becomes #3af.
            if (r % 17 == 0 && g % 17 == 0 && b % 17 == 0 && (!alpha || a % 17 == 0))
            {
                sb.Append(HexDigit(r / 17)).Append(HexDigit(g / 17)).Append(HexDigit(b / 17));
                if (alpha) sb.Append(HexDigit(a / 17));
                return;
            }
            sb.Append(HexDigit(r >> 4)).Append(HexDigit(r & 15)).Append(HexDigit(g >> 4)).Append(HexDigit(g & 15))
                .Append(HexDigit(b >> 4)).Append(HexDigit(b & 15));
            if (alpha) sb.Append(HexDigit(a >> 4)).Append(HexDigit(a & 15));
        }

        static char HexDigit(int v) { return (char)(v < 10 ? '0' + v : 'a' + v - 10); }
    }

    /// <summary>
    /// Decimal rounding and formatting done exactly on a double's binary value, with
    /// ties to even.
    /// </summary>
    internal static class PyMath
    {
        // x*10^nd rounded to a whole number, computed exactly with BigInteger
        static System.Numerics.BigInteger Scaled(double x, int nd)
        {
            long bits = BitConverter.DoubleToInt64Bits(x);
            int e = (int)((bits >> 52) & 0x7ff);
            long m = bits & 0xfffffffffffffL;
            // A zero exponent field is a subnormal, with no implicit leading bit and the same
            // scale as exponent 1. Every other value gets the hidden 1 at bit 52.
            if (e == 0) e = 1; else m |= 0x10000000000000L;
            e -= 1075;       // x == m * 2^e exactly
            var q = new System.Numerics.BigInteger(m) * System.Numerics.BigInteger.Pow(10, nd);
            if (e >= 0) return q << e;
            var d = System.Numerics.BigInteger.One << -e;
            System.Numerics.BigInteger quo = System.Numerics.BigInteger.DivRem(q, d, out System.Numerics.BigInteger rem);
            // The remainder doubled and compared with the divisor tells below-half, exactly-half
            // or above-half. An exact half rounds up only when the quotient is odd.
            int cmp = (rem << 1).CompareTo(d);        // ties to even
            if (cmp > 0 || (cmp == 0 && !quo.IsEven)) quo += 1;
            return quo;
        }

        // powers of ten for the fast path
        static readonly ulong[] Pow10U = { 1UL, 10UL, 100UL, 1000UL, 10000UL, 100000UL, 1000000UL, 10000000UL,
            100000000UL, 1000000000UL };

        /// <summary>x*10^nd rounded to a whole number through a 128-bit product of the
        /// mantissa and <see cref="Pow10U"/>; false where this path does not apply and
        /// <see cref="Scaled"/> has to be used.</summary>
        static bool ScaledFast(double x, int nd, out ulong q)
        {
            q = 0;
            if (nd < 0 || nd > 9) return false;               // no 10^nd in the table
            long bits = BitConverter.DoubleToInt64Bits(x);
            int e = (int)((bits >> 52) & 0x7ff);
            if (e == 2047) return false;
            ulong m = (ulong)(bits & 0xfffffffffffffL);
            if (e == 0) e = 1; else m |= 0x10000000000000UL;
            int f = e - 1075;                 // x == m * 2^f
            // The fast path covers only values with a fractional binary part (exponent at most
            // -22). Larger values, or large shifts of whole numbers, go through Scaled, which
            // handles any exponent.
            if (f > -22) return false;
            if (m == 0) return true;          // +-0: q stays 0
            int k = -f;                       // the shift of the product's real bits
            // With k of 84 or more the product m*10^nd (below 2^53 * 10^9, under 2^83) sits
            // entirely below the half-unit bit, so the rounded result is zero.
            if (k >= 84) return true;         // the product is below one half: q stays 0
            Mul64(m, Pow10U[nd], out ulong hi, out ulong lo);
            // The whole part of the 128-bit product shifted right by k. The hi << (64 - k) term is
            // needed when k is under 64, because the whole part straddles both words.
            ulong low = k < 64 ? (lo >> k) | (hi << (64 - k)) : hi >> (k - 64);
            // The bit just below the kept part is the half-unit guard bit. Any bit under that
            // decides a strict round up; without one, a tie goes to the even neighbour.
            bool g = Bit(hi, lo, k - 1);
            bool st = LowBits(hi, lo, k - 1);
            if (g && (st || (low & 1) == 1)) low++;           // round half to even
            // Results of 2^53 and above may not convert back to double exactly, so they fall back
            // to the BigInteger path.
            if (low >= 1UL << 53) return false;               // too large to be exact as a double
            q = low;
            return true;
        }

        // high and low 64 bits of a*b
        static void Mul64(ulong a, ulong b, out ulong hi, out ulong lo)
        {
            ulong al = a & 0xFFFFFFFFUL, ah = a >> 32, bl = b & 0xFFFFFFFFUL, bh = b >> 32;
            ulong ll = al * bl, lh = al * bh, hl = ah * bl, hh = ah * bh;
            // The middle 32-bit column sums the carry out of ll and the low halves of both cross
            // products. Its own carry (mid >> 32) moves into hi, and that carry is why it is kept
            // separate rather than added straight into lo.
            ulong mid = (ll >> 32) + (lh & 0xFFFFFFFFUL) + (hl & 0xFFFFFFFFUL);
            lo = (ll & 0xFFFFFFFFUL) | (mid << 32);
            hi = hh + (lh >> 32) + (hl >> 32) + (mid >> 32);
        }

        static bool Bit(ulong hi, ulong lo, int i) { return i >= 64 ? ((hi >> (i - 64)) & 1UL) == 1UL : ((lo >> i) & 1UL) == 1UL; }

        static bool LowBits(ulong hi, ulong lo, int i)
        {
            if (i <= 0) return false;
            if (i >= 64) return lo != 0 || ((long)hi & ((1L << (i - 64)) - 1)) != 0;
            return ((long)lo & ((1L << i) - 1)) != 0;
        }

        static bool Negative(double x) { return BitConverter.DoubleToInt64Bits(x) < 0; }

        // divisors that turn the rounded whole number back into the value
        static readonly double[] Pow10 = { 1, 10, 100, 1e3, 1e4, 1e5, 1e6, 1e7, 1e8, 1e9 };

        public static double Round(double x, int nd)
        {
            if (double.IsNaN(x) || double.IsInfinity(x)) return x;
            // Round to nd decimals with ties to even, done on the magnitude and signed afterwards
            // so -0.125 at two places gives -0.12 rather than going through a negative BigInteger.
            // The fast path is tried first and the exact BigInteger path is used only where it
            // declines.
            double mag = ScaledFast(x, nd, out ulong fq) ? (double)fq / Pow10[nd] : (double)Scaled(x, nd) / Pow10[nd];
            return Negative(x) ? -mag : mag;
        }

        public static long RoundInt(double x)
        {
            long mag = ScaledFast(x, 0, out ulong fq) ? (long)fq : (long)Scaled(x, 0);
            return Negative(x) ? -mag : mag;
        }

        public static string Fixed(double x, int nd)
        {
            string d = (ScaledFast(x, nd, out ulong fq) ? fq.ToString(System.Globalization.CultureInfo.InvariantCulture) : Scaled(x, nd).ToString()).PadLeft(nd + 1, '0');
            string body = nd == 0 ? d : d.Substring(0, d.Length - nd) + "." + d.Substring(d.Length - nd);
            return Negative(x) ? "-" + body : body;
        }

        // the invariant form of x rounded to nd places, without trailing zeros and
        // without the leading zero before the point; zero is "0", never "-0"
        public static string Num(double v, int nd)
        {
            if (nd == 0) return RoundInt(v).ToString(System.Globalization.CultureInfo.InvariantCulture);
            string s = Fixed(v, nd).TrimEnd('0').TrimEnd('.');
            // Trimming a value that rounded to zero leaves "" or "-0". Both are written as "0".
            if (s == "-0" || s == "") return "0";
            if (s.StartsWith("0.", StringComparison.Ordinal) || s.StartsWith("-0.", StringComparison.Ordinal))
                s = s.Remove(s.IndexOf("0.", StringComparison.Ordinal), 1);
            return s;
        }

        // the number as it reads back in single precision, digit by digit
        public static float TmpFloat(string s)
        {
            float v = 0f, m = 0f;
            bool frac = false;
            string body = s.TrimStart('+', '-');
            for (int i = 0; i < body.Length; i++)
            {
                char c = body[i];
                if (c == '.') { frac = true; m = 0.1f; continue; }
                float d = c - '0';
                // Each step is forced to single precision, so the result reflects what the text
                // reads back as in float. ExactLineHeight relies on that to reject values that
                // drift.
                if (frac) { v = (float)(v + (float)(d * m)); m = (float)(m * 0.1f); }
                else v = (float)((float)(v * 10f) + d);
            }
            return s.StartsWith("-", StringComparison.Ordinal) ? -v : v;
        }
    }

}
