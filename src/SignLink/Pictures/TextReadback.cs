/*
 * Turns a sign's rich text back into pixel grids. ReadOne walks one text's tags and blocks into
 * placed dots and a pitch. The private ReadFrames checks that every text shares that pitch, takes
 * one bounding box over the dots of all frames, and writes each frame onto a grid of that same
 * size. Read, the public ReadFrames overloads and ReadBox are thin wrappers that choose which
 * results to hand back. Words stands apart and only strips tags to give a short plain summary. No
 * state is kept between calls beyond the compiled regexes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace SignLink.Pictures
{
    // Pure: reads a sign's rich text back into a picture, without touching the game.
    //
    // A sign's picture text is one ■ per pixel, each on its own line, plus tags for its
    // colour, font size, indent, voffset and line height. Nothing here draws, reads the
    // scene, or depends on the game.
    internal static class TextReadback
    {
        /// <summary>
        /// One parsed block: its place on the sign's front, with Y growing upwards, and its colour
        /// after PixelText.AsSeen.
        /// </summary>
        private struct Dot
        {
            public double X, Y;
            public int Color;
        }

        private const char Square = '■';
        /// <summary>
        /// Asc, Desc and BbSum are multiples of the size value that ReadOne adds equally to every
        /// block's Y, so they move the picture but do not change its grid.
        /// </summary>
        private const double Asc = 1.16;
        private const double Desc = -0.288;
        private const double BbSum = 0.76;
        /// <summary>
        /// The colour a block gets when no colour tag comes before it.
        /// </summary>
        private const int DefaultColor = 1972754;

        // The largest side of a grid, and the most lines all frames together may have before they are read.
        public const int MaxSide = 4096;
        /// <summary>
        /// Counted as newline characters across every text of every frame, before any parsing, so
        /// an oversized input is turned away before any dots are built.
        /// </summary>
        public const int MaxLines = 2000000;

        private static readonly Regex Tags = new Regex("<[^<>]*>");
        private static readonly Regex Spaces = new Regex(@"\s+");

        // The plain words of the texts, tags removed, joined with " / " and cut to max characters.
        public static string Words(IList<string> texts, int max)
        {
            StringBuilder lines = new StringBuilder();
            foreach (string raw in texts) // a text may be cut off mid-tag, so the wasted tail is bounded
            {
                // Once the summary has reached max, the remaining texts are skipped; the final cut
                // below trims any overshoot.
                if (string.IsNullOrEmpty(raw) || lines.Length >= max)
                    continue;
                string bounded = raw.Length > 4000 ? raw.Substring(0, 4000) : raw;
                // Only the first 4000 characters are read; if that cut leaves a '<' with no '>'
                // after it, everything from that '<' on is dropped, so a half tag never shows as
                // words.
                int open = bounded.LastIndexOf('<');
                if (open >= 0 && bounded.IndexOf('>', open) < 0)
                    bounded = bounded.Substring(0, open);
                // Tags go first, then every run of whitespace, newlines included, becomes one
                // space, so a multi-line sign reads as one line.
                string line = Spaces.Replace(Tags.Replace(bounded, ""), " ").Trim();
                if (line.Length == 0)
                    continue;
                if (lines.Length > 0)
                    lines.Append(" / ");
                lines.Append(line);
            }
            if (lines.Length <= max)
                return lines.ToString();
            // Example: with max 10 and the summary "hello world / sign", the first 10 characters
            // "hello worl" get "..." added, so the result can be three characters longer than max.
            return lines.ToString(0, max).TrimEnd() + "...";
        }

        /// <summary>
        /// Reads one sign's texts as a single frame; px holds w*h colours row by row from the
        /// top-left, with -1 for cells without a block.
        /// </summary>
        public static bool Read(IList<string> texts, out int w, out int h, out int[] px, bool asSeen = false)
        {
            px = null;
            List<int[]> grids;
            if (!ReadFrames(new IList<string>[] { texts }, out w, out h, out grids, asSeen))
                return false;
            px = grids[0];
            return true;
        }

        // Every frame as a grid of the same size.
        public static bool ReadFrames(IList<IList<string>> frames, out int w, out int h, out List<int[]> grids, bool asSeen = false)
        {
            return ReadFrames(frames, out w, out h, out grids, out _, asSeen);
        }

        // The grids and the block pitch in world units.
        public static bool ReadFrames(IList<IList<string>> frames, out int w, out int h, out List<int[]> grids, out double pitchWu, bool asSeen)
        {
            return ReadFrames(frames, out w, out h, out grids, out pitchWu, out _, out _, asSeen);
        }

        // The same reading, with the middle of the picture on the sign's front.
        public static bool ReadBox(IList<string> texts, out int w, out int h, out int[] px, out double pitchWu, out double midX, out double midY, bool asSeen)
        {
            px = null;
            midX = midY = 0;
            List<int[]> grids;
            double left, top;
            if (!ReadFrames(new IList<string>[] { texts }, out w, out h, out grids, out pitchWu, out left, out top, asSeen))
                return false;
            px = grids[0];
            // The middle lies half the grid's span from the top-left cell: left 1.0, w 3 and pitch
            // 0.5 give midX 1.5. Y shrinks downwards, so midY subtracts.
            midX = left + (w - 1) * pitchWu / 2.0;
            midY = top - (h - 1) * pitchWu / 2.0;
            return true;
        }

        /// <summary>
        /// The bounding box is taken over the dots of all frames together, so a frame that fills a
        /// smaller area keeps its place relative to the others.
        /// </summary>
        private static bool ReadFrames(IList<IList<string>> frames, out int w, out int h, out List<int[]> grids, out double pitchWu, out double left, out double top, bool asSeen)
        {
            left = top = 0;
            pitchWu = 0;
            w = h = 0;
            grids = null;
            long lines = 0;
            foreach (IList<string> one in frames)
                foreach (string text in one)
                    if (!string.IsNullOrEmpty(text))
                    {
                        int i = text.IndexOf('\n');
                        while (i >= 0)
                        {
                            if (++lines > MaxLines)
                                return false;
                            i = text.IndexOf('\n', i + 1);
                        }
                    }
            List<List<Dot>> all = new List<List<Dot>>();
            double pitch = 0;
            foreach (IList<string> one in frames)
            {
                List<Dot> dots = new List<Dot>();
                foreach (string text in one)
                    if (!string.IsNullOrEmpty(text))
                    {
                        double p;
                        if (!ReadOne(text, dots, out p, asSeen))
                            return false;
                        // The first non-empty text sets the pitch; a text whose blocks are spaced
                        // differently could not share the grid.
                        if (pitch == 0)
                            pitch = p;
                        else if (Math.Abs(p - pitch) > 1e-6)
                            return false; // all texts must share one pitch
                    }
                all.Add(dots);
            }
            // pitch stays 0 when every text of every frame is empty, and the reading fails.
            if (pitch <= 0)
                return false;
            double x0 = double.MaxValue, x1 = double.MinValue, y0 = double.MaxValue, y1 = double.MinValue;
            foreach (List<Dot> dots in all)
                foreach (Dot d in dots)
                {
                    x0 = Math.Min(x0, d.X);
                    x1 = Math.Max(x1, d.X);
                    y1 = Math.Max(y1, d.Y);
                    y0 = Math.Min(y0, d.Y);
                }
            if (x0 > x1)
                return false;
            // Spans are rounded to whole pitches: dots at X 0.0, 0.49 and 1.02 with pitch 0.5 give
            // round(2.04) + 1 = 3 columns.
            double gw = Math.Round((x1 - x0) / pitch) + 1;
            double gh = Math.Round((y1 - y0) / pitch) + 1;
            // The negated test also turns away NaN sizes; the product caps the cells over all
            // frames at eight million.
            if (!(gw >= 1 && gh >= 1 && gw <= MaxSide && gh <= MaxSide && gw * gh * frames.Count <= 8000000))
                return false;
            w = (int)gw;
            h = (int)gh;
            pitchWu = pitch;
            // Where the grid starts is the mean of every block's place snapped back onto
            // the first column and the top row, not just the leftmost and topmost block.
            double sx = 0, sy = 0;
            long n = 0;
            foreach (List<Dot> dots in all)
                foreach (Dot d in dots)
                {
                    // For example, with pitch 0.5, x0 0.0 and dots at 0.0 and 1.02, the second
                    // steps back two pitches and adds 0.02, the first adds 0.0, so left becomes
                    // 0.01.
                    sx += d.X - Math.Round((d.X - x0) / pitch) * pitch;
                    sy += d.Y + Math.Round((y1 - d.Y) / pitch) * pitch;
                    n++;
                }
            left = n > 0 ? sx / n : x0;
            top = n > 0 ? sy / n : y1;
            grids = new List<int[]>();
            foreach (List<Dot> dots in all)
            {
                // A frame whose texts are all empty keeps a grid of only -1.
                int[] px = new int[w * h];
                for (int i = 0; i < px.Length; i++)
                    px[i] = -1;
                foreach (Dot d in dots)
                {
                    // Cells are found by rounding, so a dot up to half a pitch off still lands in
                    // its cell; when two dots share a cell, the later one's colour stays.
                    int gx = (int)Math.Round((d.X - x0) / pitch);
                    int gy = (int)Math.Round((y1 - d.Y) / pitch);
                    if (gx >= 0 && gx < w && gy >= 0 && gy < h)
                        px[gy * w + gx] = d.Color;
                }
                grids.Add(px);
            }
            return true;
        }

        // One text's blocks, placed from its indent, voffset, size and line-height tags.
        // Any text or tag besides these makes the reading fail.
        private static bool ReadOne(string text, List<Dot> dots, out double pitch, bool asSeen)
        {
            pitch = 0;
            // Tag values stay in force until the next tag of their kind: each block takes the
            // indent, voffset and colour last set before it, while size and line-height serve the
            // whole text, the last value read winning.
            double lh = 0;      // the text's line-height
            double size = 0;    // the size the blocks are drawn at
            double voffset = 0;
            double indent = 0;
            int color = DefaultColor;
            var marks = new List<double[]>(); // indent, voffset, color for each block
            int line = 0;
            // inLine runs from a block to the next newline, allowing one block per line and
            // rejecting an empty line or a second block on a line.
            bool inLine = false;
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (c == '<')
                {
                    int close = text.IndexOf('>', i);
                    if (close < 0)
                        return false;
                    // Names are matched case-sensitively with no spaces before '='; font tags are
                    // allowed and have no effect on the reading.
                    string tag = text.Substring(i + 1, close - i - 1);
                    i = close + 1;
                    if (tag.StartsWith("line-height=", StringComparison.Ordinal))
                    {
                        if (!Num(tag, 12, out lh))
                            return false;
                    }
                    else if (tag.StartsWith("size=", StringComparison.Ordinal))
                    {
                        if (!Num(tag, 5, out size))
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
                        if (!Color(tag, out color))
                            return false;
                    }
                    else if (!tag.StartsWith("font=", StringComparison.Ordinal) && tag != "/font")
                        return false;
                }
                else if (c == '\n')
                {
                    if (!inLine)
                        return false;
                    inLine = false;
                    i++;
                }
                else if (c == Square && !inLine)
                {
                    marks.Add(new double[] { indent, voffset, color });
                    inLine = true;
                    i++;
                }
                else
                    return false; // anything but one block per line is not a picture
            }
            int lines = marks.Count;
            if (lines == 0 || size <= 0)
                return false;
            if (lines == 1)
                lh = lh > 0 ? lh : 1; // a single line needs no line-height
            if (lh <= 0)
                return false;
            pitch = 2.0 * lh;
            double b = size * BbSum;
            double lineSpan = size * Asc + size * Desc;
            double vTop = marks[0][1], vBot = marks[lines - 1][1];
            double doc = lineSpan + Math.Max(vTop, 0) + Math.Min(vBot, 0);
            double[] xs = new double[lines];
            double[] ys = new double[lines];
            for (int k = 0; k < lines; k++)
            {
                xs[k] = marks[k][0];
                // Twice the block's voffset, minus two line-heights per line down, plus terms from
                // size and the first and last voffsets that are equal for every line. Example:
                // size 1, line-height 0.5 and two lines at voffset 0 give 0.388 and -0.612, one
                // pitch apart.
                ys[k] = 2.0 * marks[k][1] - 2 * k * lh + b - doc + (lines - 1) * lh;
            }
            double step = SmallestStep(xs);
            // Indents closer together than a row make the pitch a whole fraction of itself: pitch
            // 1.0 with an indent step of 0.5 gives 1.0 / 2 = 0.5, and rows then sit every two
            // cells.
            if (step > 0 && step < pitch)
                pitch = pitch / Math.Max(1.0, Math.Round(pitch / step));
            double cover = PixelText.CoverOf(size, pitch);
            // With asSeen, layers is the rounded cover squared once cover reaches 1.5, otherwise 1.
            // For example, cover 2.4 gives 4.
            double layers = asSeen && cover >= 1.5 ? Math.Round(cover) * Math.Round(cover) : 1;
            for (int k = 0; k < lines; k++)
                dots.Add(new Dot { X = xs[k], Y = ys[k], Color = PixelText.AsSeen((int)marks[k][2], layers) });
            return true;
        }

        private static bool Num(string tag, int skip, out double v)
        {
            // Only a leading sign and a decimal point are allowed, in the invariant culture, so
            // "size=12.5" with skip 5 gives 12.5, while "size=1e3" or "size=12px" fails.
            return double.TryParse(tag.Substring(skip), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out v)
                && !double.IsNaN(v) && !double.IsInfinity(v);
        }

        // The smallest distance between two of the values, ignoring ones closer than 0.005.
        private static double SmallestStep(double[] v)
        {
            // Sorting a copy leaves xs in line order, which the dots still need.
            double[] s = (double[])v.Clone();
            Array.Sort(s);
            double step = 0;
            for (int i = 1; i < s.Length; i++)
            {
                double d = s[i] - s[i - 1];
                // Gaps of 0.005 or less count as one column; 0 comes back when there are fewer
                // than two values or no gap is larger.
                if (d > 0.005 && (step == 0 || d < step))
                    step = d;
            }
            return step;
        }

        private static bool Color(string tag, out int px)
        {
            px = 0;
            string hex = tag.Substring(1);
            // Short forms double each digit: "#f80" becomes "ff8800", and four digits give eight,
            // the last two being alpha.
            if (hex.Length == 3 || hex.Length == 4)
            {
                StringBuilder full = new StringBuilder(8);
                foreach (char ch in hex)
                    full.Append(ch).Append(ch);
                hex = full.ToString();
            }
            if (hex.Length != 6 && hex.Length != 8)
                return false;
            // Six digits mean alpha 255; eight digits take the last two as alpha. Six hex digits
            // stay within 0xFFFFFF, so they fit an int.
            int a = 255;
            if (!int.TryParse(hex.Substring(0, 6), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int rgb))
                return false;
            if (hex.Length == 8 && !int.TryParse(hex.Substring(6), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out a))
                return false;
            px = PixelText.Pack(rgb, a);
            return true;
        }
    }
}
