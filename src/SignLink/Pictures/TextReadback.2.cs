/*
 * Turns sign text that draws a picture as lines of single square glyphs back into pixel grids.
 * ReadOne parses one text into dots with a position and packed color; the private ReadFrames
 * requires every text to share one pitch, takes a single bounding box over all frames, and drops
 * each dot into a row-major cell, leaving -1 where none lands. The other Read overloads wrap it,
 * and Words builds a short tag-free caption instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SignLink.Pictures
{
    internal static class TextReadback
    {
        private struct Dot
        {
            public double X, Y;
            public int Color;
        }

        private static readonly Regex Tags = new Regex("<[^<>]*>");
        private static readonly Regex Spaces = new Regex(@"\s+");

        /// <summary>
        /// A grid side may not exceed 4096 cells, and all texts together may hold at most two
        /// million newlines.
        /// </summary>
        public const int MaxSide = 4096;
        public const int MaxLines = 2000000;

        private const char Square = '■';
        /// <summary>
        /// These are multiplied by the size tag in ReadOne to place each square vertically.
        /// </summary>
        private const double Asc = 1.16;
        private const double Desc = -0.288;
        private const double BbSum = 0.76;

        /// <summary>
        /// Strips tags, collapses whitespace, and joins nonempty results with " / ", reading only
        /// the first 4000 characters of each text; once the output reaches max, later texts are
        /// skipped and the result is cut, so max 10 and "Hello there" give "Hello ther...".
        /// </summary>
        public static string Words(IList<string> texts, int max)
        {
            StringBuilder o = new StringBuilder();
            foreach (string t in texts)
            {
                if (string.IsNullOrEmpty(t) || o.Length >= max)
                    continue;
                string seen = t.Length > 4000 ? t.Substring(0, 4000) : t;
                seen = Spaces.Replace(Tags.Replace(seen, ""), " ").Trim();
                if (seen.Length == 0)
                    continue;
                if (o.Length > 0)
                    o.Append(" / ");
                o.Append(seen);
            }
            return o.Length <= max ? o.ToString() : o.ToString(0, max).TrimEnd() + "...";
        }

        /// <summary>
        /// Single-frame form of ReadFrames; px is row-major, w*h long, with -1 for uncovered cells.
        /// </summary>
        public static bool Read(IList<string> texts, out int w, out int h, out int[] px,
            bool asSeen = false)
        {
            px = null;
            List<int[]> g;
            if (!ReadFrames(new[] { texts }, out w, out h, out g, asSeen)) return false;
            px = g[0];
            return true;
        }

        public static bool ReadFrames(IList<IList<string>> frames, out int w, out int h,
            out List<int[]> grids, bool asSeen = false)
        {
            return ReadFrames(frames, out w, out h, out grids, out _, asSeen);
        }

        public static bool ReadFrames(IList<IList<string>> frames, out int w, out int h,
            out List<int[]> grids, out double pitchWu, bool asSeen)
        {
            return ReadFrames(frames, out w, out h, out grids, out pitchWu, out _, out _, asSeen);
        }

        /// <summary>
        /// Also returns the grid centre, half of (w-1) pitches right of left and half of (h-1)
        /// pitches below top; left 0, top 10, w 3, h 5 and pitch 2 give midX 2 and midY 6.
        /// </summary>
        public static bool ReadBox(IList<string> texts, out int w, out int h, out int[] px,
            out double pitchWu, out double midX, out double midY, bool asSeen)
        {
            px = null;
            midX = midY = 0;
            List<int[]> g;
            double left, top;
            if (!ReadFrames(new[] { texts }, out w, out h, out g, out pitchWu, out left, out top, asSeen))
                return false;
            px = g[0];
            midX = left + (w - 1) * pitchWu / 2;
            midY = top - (h - 1) * pitchWu / 2;
            return true;
        }

        /// <summary>
        /// Fails when the input is too large, any text fails ReadOne, texts disagree on pitch, or
        /// the grid would be too big.
        /// </summary>
        private static bool ReadFrames(IList<IList<string>> frames, out int w, out int h,
            out List<int[]> grids, out double pitchWu, out double left, out double top, bool asSeen)
        {
            left = top = pitchWu = 0;
            w = h = 0;
            grids = null;
            // Newlines are counted across every text before any parsing, so oversized input is
            // refused cheaply.
            long lines = 0;
            foreach (IList<string> t in frames)
            {
                foreach (string s in t)
                {
                    if (string.IsNullOrEmpty(s))
                        continue;
                    for (int i = s.IndexOf('\n'); i >= 0; i = s.IndexOf('\n', i + 1))
                    {
                        if (++lines > MaxLines)
                            return false;
                    }
                }
            }

            List<List<Dot>> frameDots = new List<List<Dot>>();
            double pitch = 0;
            foreach (IList<string> t in frames)
            {
                List<Dot> d = new List<Dot>();
                foreach (string text in t)
                {
                    if (string.IsNullOrEmpty(text))
                        continue;
                    double s;
                    if (!ReadOne(text, d, out s, asSeen))
                        return false;
                    // The first parsed text fixes the pitch; a later one off by more than 1e-6
                    // fails the whole read.
                    if (pitch == 0)
                        pitch = s;
                    else if (Math.Abs(s - pitch) > 1e-6)
                        return false;
                }
                frameDots.Add(d);
            }
            if (pitch <= 0)
                return false;
            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            foreach (List<Dot> d in frameDots)
            {
                foreach (Dot p in d)
                {
                    minX = Math.Min(minX, p.X);
                    maxX = Math.Max(maxX, p.X);
                    minY = Math.Min(minY, p.Y);
                    maxY = Math.Max(maxY, p.Y);
                }
            }
            if (minX > maxX)
                return false;
            // Cells from the span over the pitch: xs 0, 2 and 4 with pitch 2 give W = round(4 / 2)
            // + 1 = 3.
            double W = Math.Round((maxX - minX) / pitch) + 1;
            double H = Math.Round((maxY - minY) / pitch) + 1;
            // Each test is negated so a NaN size also fails; the last caps all frames' cells
            // together at eight million.
            if (!(W >= 1) || !(H >= 1) || !(W <= MaxSide) || !(H <= MaxSide)
                || !(W * H * frames.Count <= 8e6))
                return false;
            w = (int)W;
            h = (int)H;
            pitchWu = pitch;
            // Rather than taking minX and maxY outright, left and top average every dot shifted
            // back by its rounded column or row, evening out drift: xs 0.1 and 2.0 at pitch 2 give
            // 0.1 and 0.0, so left is 0.05.
            double sumX = 0, sumY = 0;
            long n = 0;
            foreach (List<Dot> d in frameDots)
            {
                foreach (Dot p in d)
                {
                    sumX += p.X - Math.Round((p.X - minX) / pitch) * pitch;
                    sumY += p.Y + Math.Round((maxY - p.Y) / pitch) * pitch;
                    n++;
                }
            }
            left = n > 0 ? sumX / n : minX;
            top = n > 0 ? sumY / n : maxY;
            grids = new List<int[]>();
            foreach (List<Dot> d in frameDots)
            {
                // -1 marks an empty cell; when two dots round into one cell, the later color wins.
                int[] grid = new int[w * h];
                for (int i = 0; i < grid.Length; i++)
                    grid[i] = -1;
                foreach (Dot p in d)
                {
                    int c = (int)Math.Round((p.X - minX) / pitch);
                    int k = (int)Math.Round((maxY - p.Y) / pitch);
                    if (c >= 0 && c < w && k >= 0 && k < h)
                        grid[k * w + c] = p.Color;
                }
                grids.Add(grid);
            }
            return true;
        }

        /// <summary>
        /// Accepts one strict shape: only line-height, size, voffset, indent, hex color and font
        /// tags, and single squares separated by single newlines. Each square becomes a dot at the
        /// current indent and voffset with the current color; any other character, two squares on a
        /// line, an empty line, an unclosed tag or a missing size fails.
        /// </summary>
        private static bool ReadOne(string text, List<Dot> dots, out double pitch, bool asSeen)
        {
            pitch = 0;
            double lineHeight = 0, sizePx = 0, voffset = 0, indent = 0;
            int packed = DefaultColor;
            List<double[]> glyphs = new List<double[]>();
            int i = 0;
            bool afterQuad = false;
            while (i < text.Length)
            {
                char c = text[i];
                if (c == '<')
                {
                    int q = text.IndexOf('>', i);
                    if (q < 0)
                        return false;
                    string tag = text.Substring(i + 1, q - i - 1);
                    i = q + 1;
                    if (tag.StartsWith("line-height=", StringComparison.Ordinal))
                    {
                        // 12, 5, 8 and 7 are the lengths of the matching prefixes, so Num sees
                        // only the value.
                        if (!Num(tag, 12, out lineHeight))
                            return false;
                    }
                    else if (tag.StartsWith("size=", StringComparison.Ordinal))
                    {
                        if (!Num(tag, 5, out sizePx))
                            return false;
                    }
                    else if (tag.StartsWith("voffset=", StringComparison.Ordinal))
                    {
                        if (!Num(tag, 8, out voffset))
                            return false;
                    }
                    else if (tag.StartsWith("indent=", StringComparison.Ordinal))
                    {
                        if (!Num(tag, 7, out indent))
                            return false;
                    }
                    else if (tag.StartsWith("#", StringComparison.Ordinal))
                    {
                        if (!Color(tag, out packed))
                            return false;
                    }
                    else if (!tag.StartsWith("font=", StringComparison.Ordinal)
                        && tag != "/font")
                        return false;
                    continue;
                }
                if (c == '\n')
                {
                    if (!afterQuad)
                        return false;
                    afterQuad = false;
                    i++;
                    continue;
                }
                if (c != Square || afterQuad)
                    return false;
                glyphs.Add(new double[] { indent, voffset, packed });
                afterQuad = true;
                i++;
            }
            int n = glyphs.Count;
            if (n == 0 || sizePx <= 0)
                return false;
            // A lone square has no line step, so a missing line height falls back to 1.
            if (n == 1) lineHeight = lineHeight > 0 ? lineHeight : 1;
            if (lineHeight <= 0)
                return false;
            pitch = 2 * lineHeight;

            double usize2 = sizePx * BbSum;
            double lineSpan = sizePx * Asc + sizePx * Desc;
            double v0 = glyphs[0][1], vlast = glyphs[n - 1][1];
            double sum = lineSpan
                       + Math.Max(v0, 0) + Math.Min(vlast, 0);

            double[] xs = new double[n];
            double[] ys = new double[n];
            for (int k = 0; k < n; k++)
            {
                xs[k] = glyphs[k][0];
                // Example: two squares, size 10, line height 1, voffsets 0: usize2 is 7.6 and sum
                // 11.6 - 2.88 = 8.72, so ys are -0.12 and -2.12.
                ys[k] = 2 * glyphs[k][1] - 2 * k * lineHeight + usize2 - sum + (n - 1) * lineHeight;
            }
            // When x steps are finer than the line pitch, the pitch is divided by their nearest
            // whole ratio: pitch 4 with a smallest step of 1.9 becomes 4 / round(2.105) = 2.
            double pitch1 = SmallestStep(xs);
            if (pitch1 > 0 && pitch1 < pitch)
                pitch = pitch / Math.Max(1, Math.Round(pitch / pitch1));

            double cover = PixelText.CoverOf(sizePx, pitch);
            // Only when asSeen is set and a glyph covers 1.5 cells or more is the color adjusted,
            // with layers taken as the rounded cover squared.
            double layers = asSeen && cover >= 1.5 ? Math.Round(cover) * Math.Round(cover) : 1;
            for (int k = 0; k < n; k++)
                dots.Add(new Dot { X = xs[k], Y = ys[k], Color = PixelText.AsSeen((int)glyphs[k][2], layers) });
            return true;
        }

        /// <summary>
        /// Only a leading sign and a decimal point are allowed, so spaces, exponents, NaN and
        /// infinity all fail.
        /// </summary>
        private static bool Num(string tag, int skip, out double v)
        {
            return double.TryParse(tag.Substring(skip), NumberStyles.AllowLeadingSign
                | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out v)
                && !double.IsNaN(v) && !double.IsInfinity(v);
        }

        /// <summary>
        /// Sorts a copy and returns the smallest neighbour gap above 0.005, or 0 if none; 0, 0.001,
        /// 2 and 3.5 give 1.5.
        /// </summary>
        private static double SmallestStep(double[] v)
        {
            double[] xs = (double[])v.Clone();
            Array.Sort(xs);
            double best = 0;
            for (int i = 1; i < xs.Length; i++)
            {
                double d = xs[i] - xs[i - 1];
                if (d > 0.005 && (best == 0 || d < best))
                    best = d;
            }
            return best;
        }

        /// <summary>
        /// Three or four digits are widened by doubling each, so #abc reads as aabbcc; six digits
        /// mean alpha 255.
        /// </summary>
        private static bool Color(string tag, out int px)
        {
            px = 0;
            string h = tag.Substring(1);
            if (h.Length == 3 || h.Length == 4)
            {
                StringBuilder e = new StringBuilder(8);
                foreach (char c in h)
                    e.Append(c).Append(c);
                h = e.ToString();
            }
            if (h.Length != 6 && h.Length != 8)
                return false;
            int rgb, a = 255;
            if (!int.TryParse(h.Substring(0, 6), NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out rgb)
                || (h.Length == 8 && !int.TryParse(h.Substring(6), NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture, out a)))
                return false;
            px = PixelText.Pack(rgb, a);
            return true;
        }

        private const int DefaultColor = 0x1E1A12;
    }
}
