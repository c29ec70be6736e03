using System;
using System.Collections.Generic;
using System.Text;

namespace SignLink.Pictures
{
    // The sign's own glow: wrapping the text in the game's Norse typeface. It travels as part of the
    // text.

    internal static class SignGlow
    {
        public const string Tag = "<font=valheim_fonts/valheim-norse>";

        public static IList<string> Apply(IList<string> texts, GlowMode mode)
        {
            // AsMade hands back the caller's own list unchanged; every other mode builds a new array.
            if (mode == GlowMode.AsMade) return texts;
            var list = new string[texts.Count];
            for (int i = 0; i < list.Length; i++) list[i] = Apply(texts[i], mode);
            return list;
        }

        // "One font, whole text": an existing glow scope is swapped rather than doubled
        public static string Apply(string text, GlowMode mode)
        {
            if (mode == GlowMode.AsMade || string.IsNullOrEmpty(text)) return text;
            string bare = Strip(text);
            // Lit strips the glow scope and adds nothing back, while Glowing puts one opening tag in
            // front; it is never closed, so it runs to the end of the text.
            return mode == GlowMode.Lit ? bare : Tag + bare;
        }

        public static bool IsGlowing(string text)
        {
            // True when the text contains any glow scope at all, including one buried inside other
            // font tags.
            return !string.IsNullOrEmpty(text) && Strip(text) != text;
        }

        // Remove only the glow typeface scopes. Other font tags, nested ones included, remain
        // untouched.
        public static string Strip(string text)
        {
            // Fast path: text with no "font" anywhere cannot hold a font tag and comes back as the
            // same string.
            if (string.IsNullOrEmpty(text) || text.IndexOf("font", StringComparison.OrdinalIgnoreCase) < 0) return text;
            var output = new StringBuilder(text.Length);
            var glow = new Stack<bool>(); int pos = 0; int copied = 0;
            while (pos < text.Length)
            {
                int open = text.IndexOf('<', pos);
                if (open < 0) break;
                int close = text.IndexOfAny(SaveCost.Brackets, open + 1);
                if (close < 0) break;
                // A second '<' before any '>' means the first one opens no tag, so scanning starts
                // again from the inner '<'.
                if (text[close] == '<') { pos = close; continue; }
                bool remove = false;
                if (string.Compare(text, open + 1, "font=", 0, 5, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // Every opening font tag is pushed, glow or not, so each closing tag pops its
                    // own opener and only the closers of glow scopes are dropped.
                    remove = IsGlowFont(text.Substring(open + 6, close - open - 6)); glow.Push(remove);
                }
                else if (close - open == 6 && string.Compare(text, open + 1, "/font", 0, 5, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    remove = glow.Count > 0 && glow.Pop();
                }
                // Text from the last copy point up to the tag is kept and the tag itself is
                // skipped.
                if (remove) { output.Append(text, copied, open - copied); copied = close + 1; }
                pos = close + 1;
            }
            // Nothing was removed, so the original string comes back without a copy.
            if (copied == 0) return text;
            output.Append(text, copied, text.Length - copied);
            return output.ToString();
        }

        public static bool IsGlowFont(string value)
        {
            // Whitespace and surrounding quotes are trimmed, so a quoted name and a bare name
            // match the same way.
            value = value.Trim().Trim('"');
            return value.Equals(PixelText.Font, StringComparison.OrdinalIgnoreCase) ||
                   TmpHash(value) == NorseHash;
        }

        // TMP's simple hash code with lowercase letters folded to uppercase:
        // `modulus = (modulus<<5)+modulus ^ c`
        private static int TmpHash(string s)
        {
            int m = 0;
            // Unchecked int arithmetic wraps around on overflow, the way TMP's own hash does, so
            // both give the same value for long names.
            foreach (char c in s) m = (((m << 5) + m) ^ (c >= 'a' && c <= 'z' ? c - 32 : c));
            return m;
        }
        private static readonly int NorseHash = TmpHash("Valheim-Norse");
    }

    // One word as a pixel picture read back from a sign's text. The canvas is the word's own
    // bounding box plus blank margins, whole tiles, that move the word's ink back to where the text
    // box centres it; a word whose margins would make the canvas too large keeps no margins and
    // carries the offset as a shift instead.
    internal sealed class SignPicture
    {
        public int W, H;          // the canvas, whole tiles
        public byte[] Rgba;        // what Read rasterized, rows top-down

        public double Pitch;       // the word's own size as TMP drew it
        public int BoxW, BoxH;     // its bounding box, whole pitch cells
        public int PadLeft, PadRight, PadTop, PadBottom; // its blank margins, whole pitch cells
        public double ShiftX, ShiftY; // the offset not covered by margins, in the pitch's units

        public static bool Read(IList<string> texts, double fitX, double fitY, out SignPicture p, out string why)
        {
            p = null; why = null;
            int bw, bh; int[] px; double pitch, ox, oy;
            // A read that yields a pitch of zero or less is refused, since the offsets below are
            // divided by it.
            if (!TextReadback.ReadBox(texts, out bw, out bh, out px, out pitch, out ox, out oy, true) || pitch <= 0)
            { why = "it holds no pixel picture SignLink can read back"; return false; }
            int left, right, top, bottom; double shiftX, shiftY;
            // how far the word is drawn off-centre in its own box, in tiles either way
            Canvas(bw, bh, (ox - fitX) / pitch, (oy - fitY) / pitch, out left, out right, out top, out bottom, out shiftX, out shiftY);
            // The shift leaves Canvas in tiles and is kept here in the pitch's units.
            p = new SignPicture { BoxW = bw, BoxH = bh, PadLeft = left, PadRight = right, PadTop = top, PadBottom = bottom, Pitch = pitch, ShiftX = shiftX * pitch, ShiftY = shiftY * pitch, W = bw + left + right, H = bh + top + bottom };
            // Computed as long so that W*H*4 cannot overflow int before the array is sized.
            p.Rgba = new byte[(long)p.W * p.H * 4];
            for (int y = 0; y < bh; y++) for (int x = 0; x < bw; x++)
            {
                // -1 marks an empty cell; it and any fully transparent pixel stay zero in the
                // buffer.
                int c = px[y * bw + x]; int a = c == -1 ? 0 : PixelText.Alpha(c);
                if (a == 0) continue;
                long o = ((long)(y + top) * p.W + x + left) * 4;
                p.Rgba[o] = (byte)(c >> 16); p.Rgba[o + 1] = (byte)(c >> 8); p.Rgba[o + 2] = (byte)c; p.Rgba[o + 3] = (byte)a;
            }
            return true;
        }

        // the canvas for a word `bw` wide carrying an offset of offX tiles right / offY down: the
        // margin on the far side is twice the offset. A canvas over a million tiles gets no margins
        // and the offset is returned as the shift instead.
        public static void Canvas(int bw, int bh, double offX, double offY, out int left, out int right, out int top, out int bottom, out double shiftX, out double shiftY)
        {
            // An offset of 1.5 tiles right gives margin 3 on the left, which moves the ink 1.5
            // tiles right of the canvas centre.
            int margin = (int)Math.Round(2 * Math.Abs(offX)), vmargin = (int)Math.Round(2 * Math.Abs(offY));
            // The product is taken as long so that very large boxes cannot overflow int.
            bool big = (long)(bw + margin) * (bh + vmargin) > 1000000;
            if (big) margin = vmargin = 0;
            // Only one side of each axis gets a margin; zero offset means no margin at all.
            left = offX > 0 ? margin : 0; right = offX < 0 ? margin : 0;
            bottom = offY > 0 ? vmargin : 0; top = offY < 0 ? vmargin : 0;
            // The shift is non-zero only when the margins were dropped, so the offset is carried
            // once, never twice.
            shiftX = big ? offX : 0; shiftY = big ? offY : 0;
        }

        // how many file columns should stand in for the word's own columns: scaled by the file's
        // width over the canvas's when the file is at least as wide, otherwise the plan's own.
        public static int FileColumns(int planW, int canvasW, int fileW)
        {
            // Plan 10, canvas 20, file 40 gives 20 columns; a file narrower than the canvas keeps
            // the plan's 10.
            return fileW >= canvasW && canvasW > 0 ? Math.Max(1, (int)Math.Round(planW * (double)fileW / canvasW)) : planW;
        }

        // whether the picture carries a shift
        public bool Shifted { get { return ShiftX != 0 || ShiftY != 0; } }

        // The columns a word spends as a plan: a shifted word keeps its plan's columns, any other
        // takes the file's; either way a plan wider than 300 m at the given pitch keeps its own.
        public int RecipeColumns(int planW, double pitchWu, int fileW)
        {
            int c = Shifted ? planW : FileColumns(planW, W, fileW);
            // pitchWu/40 turns world units into metres, so 300 here means a plan wider than 300 m.
            return c * pitchWu / Snippets.WuPerM > Signs.SignRecipe.MaxWidthM ? planW : c;
        }

        public static ulong TextsHash(IList<string> texts)
        {
            // FNV-1a 64-bit offset basis and prime, taken over UTF-16 code units.
            ulong h = 14695981039346656037;
            foreach (var s in texts)
            {
                string v = s ?? "";
                for (int i = 0; i < v.Length; i++) { h ^= v[i]; h *= 1099511628211; }
                // The separator mixed in after each line makes ["ab"] and ["a","b"] hash to
                // different values.
                h ^= 29; h *= 1099511628211; // an empty line and the gap between lines alike
            }
            return h;
        }
    }

    // Drawing without text: shapes made of glyphs positioned and sized with TMP rich-text tags
    // (pos, voffset, size, scale, rotate and a colour), one line per glyph or label, between a
    // header and an invisible anchor glyph.
    internal static class Snippets
    {
        // world units per metre
        public const double WuPerM = 40.0;

        public sealed class Line
        {
            public string Text;
            public GlyphData.Glyph Glyph;
            public double Size, Rotate, X, Y; public int Rgb; public double Scale = 1, Adv, BoxLeft, BoxRight; public int Alpha = 255;
        }

        /// <summary>
        /// A block's ink is size*(BlockA*scale + BlockC) wide and size*BlockH tall; these constants
        /// hold only for the block glyph.
        /// </summary>
        private const double BlockA = 0.726, BlockC = 0.089, BlockH = 0.793;

        /// <summary>
        /// The same relation for the quad, so that BlockInkOfQuad can turn quad dimensions into
        /// block ink.
        /// </summary>
        private const double QuadA = 0.800, QuadC = 0.099, QuadH = 0.852;
        private const double MinScale = 0.02, LieUnder = 0.25;

        // the ink a block is left with for a given quad: size from the quad's height, scale from its
        // width
        public static void BlockInkOfQuad(double quadW, double quadH, out double w, out double h)
        {
            double size = quadH / QuadH;
            // Scale is clamped at 0; a quad with zero height gives zero size and zero ink.
            double scale = size > 0 ? Math.Max(0, (quadW / size - QuadC) / QuadA) : 0;
            w = size * (BlockA * scale + BlockC); h = size * BlockH;
        }

        // The block glyph is measured with its own constants; every other glyph takes its box from
        // the glyph data plus the font's bold extra.
        public static double InkHeight(GlyphData.Glyph g, double size)
        {
            return Measured(g) ? 2 * size * BlockH : size * (2.0 * (g.Y1 - g.Y0) + 4.0 * g.Font.Bold);
        }
        public static double InkWidth(GlyphData.Glyph g, double size, double scale = 1)
        {
            return Measured(g) ? 2 * size * (BlockA * Math.Abs(scale) + BlockC) : size * (2.0 * (g.X1 - g.X0) + 4.0 * g.Font.Bold) * Math.Abs(scale);
        }
        public static double SizeFor(GlyphData.Glyph g, double heightWu)
        {
            // InkHeight is linear in size, so the height at size 1 gives the size needed for the
            // target height directly.
            return heightWu / InkHeight(g, 1);
        }
        public static double ScaleFor(GlyphData.Glyph g, double size, double widthWu)
        {
            // a block's width is BlockA times its scale plus BlockC; its scale never drops below MinScale
            return Measured(g) ? Math.Max(MinScale, (widthWu / (2 * size) - BlockC) / BlockA)
                               : widthWu / InkWidth(g, size, 1);
        }
        /// <summary>
        /// The block glyph is recognised by its character alone; every other glyph is measured from
        /// its glyph data.
        /// </summary>
        static bool Measured(GlyphData.Glyph g) { return g.Ch == GlyphData.Block; }
        public static List<Line> Symbol(string ch, double hM, int rgb, int alpha, bool mirror, double rotate, double xM = 0, double yM = 0)
        {
            // An unknown symbol yields an empty list, not an error.
            var g = GlyphData.Find(ch); if (g == null) return new List<Line>();
            return new List<Line> { Single(g, SizeFor(g, hM * WuPerM), mirror ? -1 : 1, rotate, rgb, alpha, xM, yM) };
        }

        // Text sized so that an H is letterHM metres tall; its box runs from the first glyph's left
        // edge to the last glyph's right edge, unknown glyphs taking a fixed advance.
        public static List<Line> Label(string text, double letterHM, int rgb, int alpha, double xM = 0, double yM = 0)
        {
            if (string.IsNullOrEmpty(text)) return new List<Line>();
            var h = GlyphData.Find("H"); double pen = 0, left = 0, right = 0; bool first = true;
            foreach (var ch in CodePoints(text))
            {
                // A glyph missing from the data advances 0.30; a space advances LieUnder.
                var g = GlyphData.Find(ch); double adv = g != null ? g.Adv : ch == " " ? LieUnder : 0.30;
                // The left edge is taken from the first code point only; the right edge is updated
                // by every code point, so it ends at the last one.
                if (first) left = g != null ? g.X0 : 0; right = pen + (g != null ? g.X1 : adv); pen += adv; first = false;
            }
            // The whole label is one line sized by the glyph H, so letterHM sets the height of a
            // capital letter.
            return new List<Line> { new Line { Text = text, Glyph = h, Size = SizeFor(h, letterHM * WuPerM), Rgb = rgb, Alpha = alpha, X = xM * WuPerM, Y = yM * WuPerM, Adv = pen, BoxLeft = left, BoxRight = right } };
        }

        // A symbol tiled over a cols by rows grid of square cells, centred on the given point, rows
        // counted down from the top; alternate colours a checkerboard.
        public static List<Line> Pattern(string ch, int cols, int rows, double cellM, int rgbA, int alphaA, int rgbB, int alphaB, bool alternate, double xM = 0, double yM = 0)
        {
            var lines = new List<Line>(); var g = GlyphData.Find(ch);
            if (g == null || cols < 1 || rows < 1 || cellM <= 0) return lines;
            double cell = cellM * WuPerM, size = SizeFor(g, cell), scale = ScaleFor(g, size, cell);
            for (int r = 0; r < rows; r++) for (int c = 0; c < cols; c++)
                {
                    bool b = alternate && (r + c) % 2 == 1;
                    // The grid is centred on the point: with 3 columns the offsets are -1, 0 and
                    // +1 cells.
                    double x = xM * WuPerM + (c - (cols - 1) / 2.0) * cell, y = yM * WuPerM + ((rows - 1) / 2.0 - r) * cell;
                    lines.Add(Single(g, size, scale, 0, b ? rgbB : rgbA, b ? alphaB : alphaA, x / WuPerM, y / WuPerM));
                }
            return lines;
        }

        // QR: a light plate the full side wide, and the dark modules merged into rectangles, each
        // drawn as one slightly padded block; quiet is the margin in modules on every side.
        public static List<Line> Qr(bool[,] modules, double sideM, int darkRgb, int lightRgb, int quiet = 4, double xM = 0, double yM = 0)
        {
            var lines = new List<Line>(); int n = modules.GetLength(0);
            if (n < 1 || sideM <= 0) return lines;
            // Quiet modules lie on each side: 21 modules with quiet 4 on 2.9 m gives 0.1 m per
            // cell; the small pad hides seams between rectangles.
            double cell = sideM / (n + 2 * quiet), half = n / 2.0, pad = cell * 0.04;
            // The light plate goes first so that the dark blocks are drawn over it.
            lines.AddRange(Block(sideM, sideM, lightRgb, 255, xM, yM));
            var used = new bool[n, n];
            for (int r = 0; r < n; r++) for (int c = 0; c < n; c++)
                {
                    if (!modules[r, c] || used[r, c]) continue;
                    int w = 1; while (c + w < n && modules[r, c + w] && !used[r, c + w]) w++;
                    // The height is capped at 5 times the width, which keeps each block within a
                    // limited aspect ratio.
                    int h = 1; while (r + h < n && h < 5 * w && DarkRun(modules, used, r + h, c, w)) h++;
                    for (int rr = 0; rr < h; rr++) for (int cc = 0; cc < w; cc++) used[r + rr, c + cc] = true;
                    // Rows go downward while y goes upward, so the centre uses half - r - h/2.
                    lines.AddRange(Block(w * cell + pad, h * cell + pad, darkRgb, 255, xM + (c + w / 2.0 - half) * cell, yM + (half - r - h / 2.0) * cell));
                }
            return lines;
        }
        static bool DarkRun(bool[,] modules, bool[,] used, int y, int x, int w)
        {
            for (int i = x; i < x + w; i++) if (!modules[y, i] || used[y, i]) return false; return true;
        }
        static Line Single(GlyphData.Glyph g, double size, double scale, double rotate, int rgb, int alpha, double xM, double yM)
        {
            return new Line { Text = g.Ch, Glyph = g, Size = size, Scale = scale, Rotate = rotate, Rgb = rgb, Alpha = alpha, X = xM * WuPerM, Y = yM * WuPerM, Adv = g.Adv, BoxLeft = g.X0, BoxRight = g.X1 };
        }

        // A block wM by hM metres; one too narrow for its height is drawn turned by 90 degrees.
        public static List<Line> Block(double wM, double hM, int rgb, int alpha, double xM = 0, double yM = 0)
        {
            var g = GlyphData.Find(GlyphData.Block);
            double size = SizeFor(g, hM * WuPerM), scale = ScaleFor(g, size, wM * WuPerM);
            // Below LieUnder the block is too narrow to draw with its scale, so it is sized by its
            // width and turned 90 degrees, which swaps its width and height.
            if (scale < LieUnder)
            {
                size = SizeFor(g, wM * WuPerM);
                return new List<Line> { Single(g, size, ScaleFor(g, size, hM * WuPerM), 90, rgb, alpha, xM, yM) };
            }
            return new List<Line> { Single(g, size, scale, 0, rgb, alpha, xM, yM) };
        }

        public static readonly double JpLineSpan = GlyphData.Jp.Ascent + GlyphData.Jp.Descent;
        // the pos and voffset tags that put the line's ink centre on its X and Y
        public static void Tags(Line l, out double pos, out double voffset)
        {
            // The ink centre sits away from the pen's midpoint; this shifts the pen so that the
            // ink centre lands on X.
            pos = l.X - 2 * l.Scale * l.Size * ((l.BoxLeft + l.BoxRight) / 2 - l.Adv / 2);
            // Tags and Model are inverses: feeding these values to Model gives back X and Y.
            voffset = (l.Y - l.Size * (l.Glyph.Y0 + l.Glyph.Y1) + JpLineSpan) / 2;
        }

        // where a glyph drawn with the given tags puts its ink centre
        public static void Model(GlyphData.Glyph g, double pos, double voffset, double size, double scale, out double x, out double y)
        {
            x = pos + 2 * scale * size * ((g.X0 + g.X1) / 2 - g.Adv / 2);
            y = 2 * voffset + size * (g.Y0 + g.Y1) - JpLineSpan;
        }
        public static string Render(Line l)
        {
            double pos, voffset; Tags(l, out pos, out voffset);
            var s = new System.Text.StringBuilder(64);
            s.Append("<pos=").Append(PyMath.Num(pos, 2)).Append("><voffset=").Append(PyMath.Num(voffset, 2))
             .Append("><size=").Append(PyMath.Num(l.Size, 3)).Append("><scale=").Append(PyMath.Num(l.Scale, 3))
             .Append("><rotate=").Append(PyMath.Num(l.Rotate, 1)).Append("><");
            // Alpha is clamped to 1..255, so a line is never written fully transparent.
            PixelText.AppendHex(s, PixelText.Pack(l.Rgb, Math.Max(1, Math.Min(255, l.Alpha))));
            return s.Append('>').Append(l.Text).ToString();
        }
        public const string Header = "<line-height=0>";
        /// <summary>
        /// An invisible block with neutral tags, so the snippet has a fixed size-1 glyph at each
        /// end.
        /// </summary>
        public const string Anchor = "<#00000000><size=1><pos=0><voffset=0><scale=1><rotate=0>\u25A0";

        // the lines as text SignLink can draw anywhere, header and anchors included
        public static string Compose(IList<Line> lines)
        {
            if (lines == null || lines.Count == 0) return "";
            var sb = new StringBuilder(Header).Append(Anchor).Append('\n');
            foreach (var l in lines) sb.Append(Render(l)).Append('\n');
            return sb.Append(Anchor).ToString();
        }

        // the lines added to existing text: inside a composed text at the caret's line, before the
        // closing anchor at the latest; otherwise appended
        public static string Insert(string text, IList<Line> lines, int caret)
        {
            if (lines == null || lines.Count == 0) return text ?? "";
            if (string.IsNullOrEmpty(text)) return Compose(lines);
            var sb = new StringBuilder(); foreach (var l in lines) { if (sb.Length > 0) sb.Append('\n'); sb.Append(Render(l)); }
            // Only text framed by this exact header and anchor is treated as a composed snippet.
            string head = Header + Anchor + "\n", tail = "\n" + Anchor;
            if (text.StartsWith(head, StringComparison.Ordinal) && text.EndsWith(tail, StringComparison.Ordinal))
            {
                int anchor = text.Length - Anchor.Length;
                // The caret is clamped between the end of the header and the start of the closing
                // anchor.
                int at = Math.Min(Math.Max(caret, head.Length), anchor);
                // The insertion goes back to the start of the caret's line, so it never splits a
                // line.
                int start = at <= 0 ? 0 : text.LastIndexOf('\n', at - 1) + 1; // never inside the header or anchor
                start = Math.Min(Math.Max(start, head.Length), anchor);
                return text.Substring(0, start) + sb.ToString() + "\n" + text.Substring(start);
            }
            return text + "\n" + sb.ToString();
        }

        public static IEnumerable<string> CodePoints(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                // A surrogate pair comes out as one string; a lone surrogate comes out by itself.
                if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                { yield return s.Substring(i, 2); i++; continue; }
                yield return s.Substring(i, 1);
            }
        }
    }

    // Ready-made pictures shipped in the assembly. The first launch files them into the images
    // folder, where they are treated like files a player dropped there. A copy already on disk is
    // never overwritten, and a picture listed in the marker file is never placed again.
    internal static class StockPictures
    {
        const string Prefix = "SignLink.Stock.";
        const string ListFile = ".signlink-stock"; // what this plugin has put into the folder
        static bool done;

        public static void Place(string folder)
        {
            // It runs once per process, even when the first attempt fails.
            if (done) return; done = true;
            try
            {
                System.IO.Directory.CreateDirectory(folder);
                // The marker names what this plugin has put there, a file stays put once it is marked,
                // and deleting the file and its name from the marker is all it takes to get a picture back
                string list = System.IO.Path.Combine(folder, ListFile);
                // The marker is read without regard to case, so names differing only in case count
                // as one picture.
                var marked = new HashSet<string>(System.IO.File.Exists(list) ? System.IO.File.ReadAllLines(list)
                                                                              : new string[0], StringComparer.OrdinalIgnoreCase);
                var assembly = typeof(StockPictures).Assembly;
                var added = new List<string>();
                foreach (string resource in assembly.GetManifestResourceNames())
                {
                    if (!resource.StartsWith(Prefix, StringComparison.Ordinal)) continue;
                    string name = resource.Substring(Prefix.Length);
                    // A marked picture stays gone even after the player deletes its file.
                    if (marked.Contains(name)) continue;
                    try
                    {
                        string path = System.IO.Path.Combine(folder, name);
                        if (!System.IO.File.Exists(path))
                            using (var from = assembly.GetManifestResourceStream(resource))
                            using (var to = System.IO.File.Create(path)) from.CopyTo(to);
                        // A file already present is marked as well, so it will never be
                        // overwritten later.
                        added.Add(name); // a copy already on disk counts too
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("images: the stock picture " + name + " could not be put into the images folder: " + e.Message); }
                }
                // Nothing new was placed, so the marker is left untouched.
                if (added.Count == 0) return;
                System.IO.File.AppendAllLines(list, added);
                // AppendAllLines creates the marker when it is missing, so setting the attribute
                // here always finds the file.
                System.IO.File.SetAttributes(list, System.IO.File.GetAttributes(list) | System.IO.FileAttributes.Hidden);
                Plugin.Log.LogInfo("images: " + added.Count + " stock picture(s) put into the images folder (" + string.Join(", ", added.ToArray()) + ")");
            }
            catch (Exception e) { Plugin.Log.LogWarning("images: the stock pictures could not be put into the images folder: " + e.Message); }
        }
    }
}
