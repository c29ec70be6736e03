/*
 * Rescales and shifts rich-text sign markup by rewriting its numeric size, pos, voffset, indent
 * and line-height tags. Check decides whether a text can be transformed; Apply multiplies every
 * length tag by a scale, adds a horizontal offset to pos or indent and a solved shift to voffset,
 * and throws ArgumentException when Check fails or a number passes the tag limit. Unfit undoes a
 * fit, and Heights with Snap pick a scale that keeps line heights on sixteenths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SignLink.Pictures
{
    internal static class TextTransform
    {
        /// <summary>
        /// Order matters: IsLength treats Size and every later kind as a length, and NameOf finds a
        /// length kind's name at Names[kind - 2].
        /// </summary>
        private enum Kind { Other, Plain, Size, Pos, Voffset, Indent, LineHeight }
        private static readonly char[] Brackets = { '<', '>' };

        /// <summary>
        /// Gives the index of the closing '&gt;' only when no other '&lt;' comes first, so in
        /// "&lt;a&lt;b&gt;" the first '&lt;' starts no tag; otherwise -1.
        /// </summary>
        private static int TagEnd(string text, int i)
        {
            if (text[i] != '<')
                return -1;
            int q = text.IndexOfAny(Brackets, i + 1);
            return q >= 0 && text[q] == '>' ? q : -1;
        }

        private static readonly string[] Names =
        {
            "size", "pos", "voffset", "indent", "line-height",
            "scale", "rotate", "font", "/font", "alpha",
            "color", "/color", "b", "/b", "i", "/i",
            "u", "/u", "s", "/s", "sprite", "br",
            "/scale", "/rotate", "/alpha"
        };

        private static readonly Kind[] Kinds =
        {
            Kind.Size, Kind.Pos, Kind.Voffset, Kind.Indent, Kind.LineHeight,
            Kind.Plain, Kind.Plain, Kind.Plain, Kind.Plain, Kind.Plain,
            Kind.Plain, Kind.Plain, Kind.Plain, Kind.Plain, Kind.Plain, Kind.Plain,
            Kind.Plain, Kind.Plain, Kind.Plain, Kind.Plain, Kind.Plain, Kind.Plain,
            Kind.Plain, Kind.Plain, Kind.Plain
        };

        private static bool IsLength(Kind k)
        {
            return k >= Kind.Size;
        }

        /// <summary>
        /// Only the name counts: text before any '=', trimmed and cut at the first space, matched
        /// case-insensitively, so "&lt; Size = 12 &gt;" is Size. A leading '#' is a color and
        /// counts as plain; an empty or unknown name is Other.
        /// </summary>
        private static Kind KindOf(string text, int b0, int b1)
        {
            int eq = text.IndexOf('=', b0, b1 - b0);
            int a = b0, e = eq < 0 ? b1 : eq;
            while (a < e && char.IsWhiteSpace(text[a]))
                a++;
            while (e > a && char.IsWhiteSpace(text[e - 1]))
                e--;
            int sp = text.IndexOf(' ', a, e - a);
            if (sp >= 0) e = sp;
            int n = e - a;
            if (n == 0)
                return Kind.Other;
            if (text[a] == '#')
                return Kind.Plain;
            for (int k = 0; k < Names.Length; k++)
            {
                string name = Names[k];
                if (name.Length != n)
                    continue;
                int m = 0;
                while (m < n && char.ToLowerInvariant(text[a + m]) == name[m])
                    m++;
                if (m == n)
                    return Kinds[k];
            }
            return Kind.Other;
        }

        private static string NameOf(Kind k)
        {
            return Names[(int)k - 2];
        }

        /// <summary>
        /// Newlines, spaces, the two variation selectors and low surrogates are not visible, so a
        /// surrogate pair counts once.
        /// </summary>
        private static bool IsGlyph(char c)
        {
            return c != '\n' && c != '\r' && c != ' ' && c != '\uFE0E'
                && c != 0xFE0F && !char.IsLowSurrogate(c);
        }

        private static bool IsEscape(string text, int backslash)
        {
            return backslash + 1 < text.Length
                && "nrtuU".IndexOf(text[backslash + 1]) >= 0;
        }

        public static bool Supports(IList<string> texts, out string why)
        {
            foreach (string t in texts)
            {
                if (!Check(t, out why))
                    return false;
            }
            why = null;
            return true;
        }

        /// <summary>
        /// Passes when every length tag holds a plain number with no sign on size, every other tag
        /// is known, no backslash escape appears, every visible character follows a size tag, and
        /// text with a newline or &lt;br&gt; has a line-height tag.
        /// </summary>
        private static bool Check(string text, out string why)
        {
            why = null;
            bool lh = false, size = false;
            int i = 0;
            while (i < text.Length)
            {
                int q = TagEnd(text, i);
                if (q >= 0)
                {
                    int tag0 = i + 1;
                    Kind k = KindOf(text, tag0, q);
                    i = q + 1;
                    if (k == Kind.LineHeight)
                        lh = true;
                    if (IsLength(k))
                    {
                        char first;
                        double ignore;
                        if (!TryValue(text, tag0, q, out ignore, out first)
                            || (k == Kind.Size && (first == '+' || first == '-')))
                        {
                            why = "<" + text.Substring(tag0, q - tag0) + "> is not an absolute plain number";
                            return false;
                        }
                        if (k == Kind.Size)
                            size = true;
                        continue;
                    }
                    if (k == Kind.Other)
                    {
                        why = "<" + text.Substring(tag0, q - tag0) + "> is not something SignLink can resize";
                        return false;
                    }
                    continue;
                }
                char c = text[i++];
                if (c == '\\' && IsEscape(text, i - 1))
                {
                    why = "a backslash escape (\\n, \\r, \\t, \\u) that the game reads as a character";
                    return false;
                }
                if (!IsGlyph(c) || size)
                    continue;
                why = "plain text without a size: the game sizes it itself";
                return false;
            }
            // The <br> test is exact and case-sensitive, while the line-height tag may come
            // anywhere.
            if (!lh && (text.IndexOf('\n') >= 0 || text.Contains("<br>")))
            {
                why = "several lines without a line height";
                return false;
            }
            return true;
        }

        /// <summary>
        /// A tag without '=' gives an empty value, which fails to parse; first is the trimmed
        /// value's first character, or '\0'.
        /// </summary>
        private static bool TryValue(string text, int b0, int b1, out double v, out char first)
        {
            int eq = text.IndexOf('=', b0, b1 - b0);
            string value = eq < 0 ? "" : text.Substring(eq + 1, b1 - eq - 1).Trim();
            first = value.Length > 0 ? value[0] : '\0';
            return double.TryParse(value, NumberStyles.AllowLeadingSign
                | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out v)
                && !double.IsNaN(v) && !double.IsInfinity(v);
        }

        public static double Snap(IList<string> texts, double k)
        {
            return Snap(Heights(texts), k);
        }

        /// <summary>
        /// Keeps each distinct positive line-height value in order of first appearance, up to
        /// MaxHeights; the first is Snap's reference.
        /// </summary>
        public static List<double> Heights(IList<string> texts)
        {
            List<double> s = new List<double>();
            HashSet<double> seen = new HashSet<double>();
            foreach (string text in texts)
            {
                int i = text.IndexOf('<');
                while (i >= 0 && s.Count < MaxHeights)
                {
                    int q = TagEnd(text, i);
                    if (q < 0) { i = text.IndexOf('<', i + 1); continue; }
                    double h;
                    char first;
                    if (KindOf(text, i + 1, q) == Kind.LineHeight
                        && TryValue(text, i + 1, q, out h, out first)
                        && h > 0 && seen.Add(h))
                        s.Add(h);
                    i = text.IndexOf('<', q + 1);
                }
            }
            return s;
        }

        /// <summary>
        /// Tries grains of 1/16, 1/8, then 1/4, rounding the first height times k to the grain and
        /// keeping the first resulting scale under which every height passes Exact; 1.5 and k 0.7
        /// give 16.8 sixteenths, rounded to 17, so scale 1.0625 / 1.5 = 0.70833. No heights returns
        /// k; no grain returns 0.
        /// </summary>
        public static double Snap(List<double> heights, double k)
        {
            if (heights.Count == 0)
                return k;
            double best = 0;
            foreach (int grain in new[] { 16, 8, 4 })
            {
                double base0 = PyMath.RoundInt(k * heights[0] * grain) / (double)grain;
                // A height that rounds to zero is lifted to one grain so the scale stays positive.
                if (base0 <= 0)
                    base0 = 1.0 / grain;
                double kk = base0 / heights[0];
                if (heights.TrueForAll(l => Exact(l * kk)))
                {
                    best = kk;
                    break;
                }
            }
            return best;
        }

        /// <summary>
        /// True when lh is positive, within 1e-9 of a multiple of 1/16, and that multiple comes
        /// back equal after PyMath.Num to six places and PyMath.TmpFloat.
        /// </summary>
        private static bool Exact(double lh)
        {
            double g = Math.Round(lh * 16) / 16;
            return lh > 0 && Math.Abs(g - lh) < 1e-9 && PyMath.TmpFloat(PyMath.Num(g, 6)) == g;
        }

        /// <summary>
        /// The first pass records the voffset at the first and last visible characters and whether
        /// indent, pos or voffset tags precede the first one; the second rewrites each numeric
        /// length tag and copies everything else as it stands.
        /// </summary>
        public static string Apply(string text, double k, double dx, double dy)
        {
            // Empty text or the identity transform returns unchanged without running Check.
            if (text.Length == 0 || (k == 1 && dx == 0 && dy == 0))
                return text;
            string why;
            if (!Check(text, out why))
                throw new ArgumentException(why);

            bool lh = false;
            double now = 0, start = 0, end = 0;
            bool first = false;
            bool hasIndent = false, hasPos = false, hasVoffset = false;
            int i = 0;
            while (i < text.Length)
            {
                int q = TagEnd(text, i);
                if (q >= 0)
                {
                    Kind k0 = KindOf(text, i + 1, q);
                    if (k0 == Kind.LineHeight)
                        lh = true;
                    double value;
                    char f;
                    if (k0 == Kind.Voffset && TryValue(text, i + 1, q, out value, out f))
                    {
                        now = value;
                        if (!first)
                            hasVoffset = true;
                    }
                    if (!first && k0 == Kind.Indent)
                        hasIndent = true;
                    if (!first && k0 == Kind.Pos)
                        hasPos = true;
                    i = q + 1;
                    continue;
                }
                if (!IsGlyph(text[i++]))
                    continue;
                if (!first)
                    start = now;
                first = true;
                end = now;
            }
            // Rewritten voffsets are the scaled value plus the adjustment, so the solve works on
            // scaled endpoints, and its result is rounded to two places.
            start *= k;
            end *= k;
            double adjust = dy == 0 ? 0 : PyMath.Round(Solve(start, end, dy), 2);

            if (!(Math.Abs(dx) <= MaxTag) || !(Math.Abs(adjust) <= MaxTag))
                throw new ArgumentException("too far from the sign: its tag numbers would pass what a sign reads");

            StringBuilder o = new StringBuilder(text.Length + 48);
            if (dx != 0)
            {
                // Texts with a line height move by indent, others by pos; a leading tag is added
                // only when none of that kind precedes the first glyph, because existing ones
                // receive dx below.
                bool own = lh ? hasIndent : hasPos;
                if (!own)
                    o.Append(lh ? "<indent=" : "<pos=").Append(Number(dx)).Append('>');
            }
            if (adjust != 0 && !hasVoffset)
                o.Append("<voffset=").Append(Number(adjust)).Append('>');

            int done = 0;
            int j = text.IndexOf('<');
            while (j >= 0)
            {
                int q = TagEnd(text, j);
                if (q < 0) { j = text.IndexOf('<', j + 1); continue; }
                Kind k0 = KindOf(text, j + 1, q);
                double v;
                char ignore;
                if (!IsLength(k0) || !TryValue(text, j + 1, q, out v, out ignore))
                {
                    j = text.IndexOf('<', q + 1);
                    continue;
                }
                // Example: with k 2 and dx 5, an indent of 10 becomes 25 and a size of 12 becomes
                // 24.
                double w = v * k;
                if (k0 == Kind.Pos || k0 == Kind.Indent)
                    w += dx;
                if (k0 == Kind.Voffset)
                    w += adjust;
                if (k0 == Kind.LineHeight)
                    w = PyMath.Round(w, 6);
                if (!(Math.Abs(w) <= MaxTag))
                    throw new ArgumentException("too large or too far from the sign: its tag numbers would pass what a sign reads");

                // The tag is rebuilt from its lowercase name, so spacing and case inside the
                // original are not kept.
                o.Append(text, done, j - done).Append('<').Append(NameOf(k0))
                    .Append('=').Append(Number(w)).Append('>');
                done = q + 1;
                j = text.IndexOf('<', q + 1);
            }
            o.Append(text, done, text.Length - done);
            return o.ToString();
        }

        /// <summary>
        /// Shifts back by the negated offset Fit reports, applies 1/k, and removes zero indent, pos
        /// or voffset tags at the very start. A text failing Check, or any ArgumentException,
        /// yields the input unchanged; null yields an empty string.
        /// </summary>
        public static string Unfit(string text, Fit fit)
        {
            if (string.IsNullOrEmpty(text))
                return text ?? "";
            string why;
            if (!Check(text, out why))
                return text;

            double k = fit.Scale > 0 ? fit.Scale : 1;
            fit.Scale = k;
            double dx, dy;
            fit.Offset(0, 0, out dx, out dy);
            string o;
            try
            {
                o = dx == 0 && dy == 0 ? text : Apply(text, 1, -dx, -dy);
                if (Math.Abs(k - 1) >= 1e-9)
                    o = Apply(o, 1 / k, 0, 0);
                // Checked in this order, so a leading "<indent=0><voffset=0>" loses both tags.
                foreach (string own in new[] { "<indent=0>", "<pos=0>", "<voffset=0>" })
                {
                    if (o.StartsWith(own, StringComparison.Ordinal))
                        o = o.Substring(own.Length);
                }
            }
            catch (ArgumentException)
            {
                o = text;
            }
            return o;
        }

        /// <summary>
        /// Each text is transformed on its own; the first one that throws ends the call with no
        /// partial result.
        /// </summary>
        public static string[] Apply(IList<string> texts, double k, double dx, double dy)
        {
            string[] o = new string[texts.Count];
            for (int i = 0; i < texts.Count; i++)
                o[i] = Apply(texts[i], k, dx, dy);
            return o;
        }

        /// <summary>
        /// F is the net y move in ReadOne's layout when f is added to every voffset: 2f, less the
        /// change in the clamped first and last terms of sum. F never decreases, so bisection
        /// closes on the f where F equals dy; with both endpoints 0, F(f) = f and dy 4 gives 4.
        /// </summary>
        private static double Solve(double v0, double vl, double dy)
        {
            Func<double, double> F = f => 2 * f - (Math.Max(v0 + f, 0) - Math.Max(v0, 0))
                                             - (Math.Min(vl + f, 0) - Math.Min(vl, 0));
            double lo = -128000, hi = 128000;
            for (int i = 0; i < 200; i++)
            {
                double mid = (lo + hi) / 2;
                if (F(mid) < dy)
                    lo = mid;
                else
                    hi = mid;
            }
            return (lo + hi) / 2;
        }

        private static string Number(double v)
        {
            return PyMath.Num(v, 4);
        }

        public const int MaxHeights = 64;
        private const double MaxTag = 32000;
    }
}
