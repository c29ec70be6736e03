using System.Collections.Generic;
using System.Globalization;
using System.Text;
using CynoVex.Kit;

namespace SignLink.Pictures
{
    // Pure: scales and moves a sign's rich text through its tag numbers, without touching
    // the game.
    //
    // Only text whose length tags (<size>, <pos>, <voffset>, <indent>, <line-height>) carry
    // plain numbers can be changed; <size> must not be relative ("+"/"-").
    internal static class TextTransform
    {
        /// <summary>
        /// Every tag number Apply writes must stay within plus or minus this value, or Apply
        /// throws.
        /// </summary>
        private const double MaxTag = 32000;

        // The characters a tag starts and ends on.
        private static readonly char[] Brackets = { '<', '>' };

        // The tag names that may appear, and what each one is. The first five are length
        // tags, in the order of their Kind; the rest are left as they are.
        private static readonly string[] Names =
        {
            "size", "pos", "voffset", "indent", "line-height", "scale", "rotate", "font",
            "/font", "alpha", "color", "/color", "b", "/b", "i", "/i", "u", "/u", "s", "/s",
            "sprite", "br", "/scale", "/rotate", "/alpha"
        };

        /// <summary>
        /// Kinds is index-aligned with Names. The enum's Size through LineHeight must follow the
        /// order of the first five names, because NameOf maps back with (int)k - 2 and IsLength
        /// relies on the length kinds being the last ones.
        /// </summary>
        private static readonly Kind[] Kinds =
        {
            Kind.Size, Kind.Pos, Kind.Voffset, Kind.Indent, Kind.LineHeight,
            Kind.Plain, Kind.Plain, Kind.Plain, Kind.Plain, Kind.Plain, Kind.Plain,
            Kind.Plain, Kind.Plain, Kind.Plain, Kind.Plain, Kind.Plain, Kind.Plain,
            Kind.Plain, Kind.Plain, Kind.Plain, Kind.Plain, Kind.Plain, Kind.Plain, Kind.Plain, Kind.Plain
        };

        private enum Kind { Other, Plain, Size, Pos, Voffset, Indent, LineHeight }

        // The index of the '>' closing a tag that starts at i, or -1.
        private static int TagEnd(string text, int i)
        {
            if (text[i] != '<')
                return -1;
            // If another '<' comes before any '>', this '<' opens no tag and is read as text.
            int end = text.IndexOfAny(Brackets, i + 1);
            return end >= 0 && text[end] == '>' ? end : -1;
        }

        private static bool IsLength(Kind k) { return k >= Kind.Size; }

        // The tag between b0 and b1, by its name before any '=' or space.
        private static Kind KindOf(string text, int b0, int b1)
        {
            // The name ends at the first '=' or space and is compared case-insensitively against
            // the lower-case Names, so "SIZE=2" is a Size tag.
            int eq = text.IndexOf('=', b0, b1 - b0);
            int w0 = b0, w1 = eq < 0 ? b1 : eq;
            while (w0 < w1 && char.IsWhiteSpace(text[w0])) w0++;
            while (w1 > w0 && char.IsWhiteSpace(text[w1 - 1])) w1--;
            int sp = text.IndexOf(' ', w0, w1 - w0);
            if (sp >= 0) // "size" may carry values after it
                w1 = sp;
            int wlen = w1 - w0;
            if (wlen == 0)
                return Kind.Other;
            // Anything starting with '#' counts as a colour, whatever follows it.
            if (text[w0] == '#') // a colour tag
                return Kind.Plain;
            for (int n = 0; n < Names.Length; n++)
            {
                string name = Names[n];
                if (name.Length == wlen)
                {
                    int j = 0;
                    while (j < wlen && char.ToLowerInvariant(text[w0 + j]) == name[j])
                        j++;
                    if (j == wlen)
                        return Kinds[n];
                }
            }
            return Kind.Other;
        }

        private static string NameOf(Kind k)
        {
            return Names[(int)k - 2];
        }

        // A character the text shows.
        private static bool IsGlyph(char c)
        {
            // The low half of a surrogate pair is skipped, so a pair counts as one glyph.
            // Variation selectors count as none.
            return c != '\n' && c != '\r' && c != ' ' && c != '\uFE0E' && c != '\uFE0F' && !char.IsLowSurrogate(c);
        }

        // A backslash escape the game reads as a character: \n \r \t \u \U.
        private static bool IsEscape(string text, int backslash)
        {
            // Only the character after the backslash is looked at; the escape is two literal
            // characters in the text.
            return backslash + 1 < text.Length && "nrtuU".IndexOf(text[backslash + 1]) >= 0;
        }

        // Whether the texts can be scaled and moved: every tag is a known one, every length
        // tag a plain number, every shown character comes after a <size>, there is no
        // backslash escape, and several lines carry a line-height. why is the reason when not.
        public static bool Supports(IList<string> texts, out string why)
        {
            foreach (string text in texts)
                if (!Check(text, out why))
                    return false;
            why = null;
            return true;
        }

        private static bool Check(string text, out string why)
        {
            why = null;
            bool hasLine = false, hasSize = false;
            int i = 0;
            while (i < text.Length)
            {
                int e = TagEnd(text, i);
                if (e >= 0)
                {
                    int name0 = i + 1;
                    Kind k = KindOf(text, name0, e);
                    i = e + 1;
                    if (k == Kind.LineHeight)
                        hasLine = true;
                    if (IsLength(k))
                    {
                        double v; char first;
                        // A tag with no '=' has an empty value, which fails to parse.
                        if (!TryValue(text, name0, e, out v, out first) || k == Kind.Size && (first == '+' || first == '-')) // a scale of the inherited size
                        {
                            why = Lang.F("<{0}> is not an absolute plain number", text.Substring(name0, e - name0));
                            return false;
                        }
                        if (k == Kind.Size)
                            hasSize = true;
                    }
                    else if (k == Kind.Other)
                    {
                        why = Lang.F("<{0}> is not something SignLink can resize", text.Substring(name0, e - name0));
                        return false;
                    }
                }
                else
                {
                    char c = text[i++];
                    if (c == '\\' && IsEscape(text, i - 1))
                    {
                        why = Lang.T("a backslash escape (\\n, \\r, \\t, \\u) that the game reads as a character");
                        return false;
                    }
                    // Only a <size> earlier in the same text counts. A glyph before the first
                    // <size> fails even if one follows it.
                    if (IsGlyph(c) && !hasSize)
                    {
                        why = Lang.T("plain text without a size: the game sizes it itself");
                        return false;
                    }
                }
            }
            // <line-height> may appear anywhere in the text. "<br>" is matched only in lower case
            // and without spaces.
            if (!hasLine && (text.IndexOf('\n') >= 0 || text.Contains("<br>")))
            {
                why = Lang.T("several lines without a line height");
                return false;
            }
            return true;
        }

        // The value of the tag between b0 and b1 as a number, and its first character.
        private static bool TryValue(string text, int b0, int b1, out double v, out char first)
        {
            int eq = text.IndexOf('=', b0, b1 - b0);
            // The value is trimmed here, unlike in TextReadback. Units fail to parse, so
            // "<size=50%>" or "<size=2em>" is refused.
            string val = eq < 0 ? "" : text.Substring(eq + 1, b1 - eq - 1).Trim();
            first = val.Length > 0 ? val[0] : '\0';
            return double.TryParse(val, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out v)
                && !double.IsNaN(v) && !double.IsInfinity(v);
        }

        // The scale near k that suits every <line-height> of the texts.
        public static double Snap(IList<string> texts, double k)
        {
            List<double> lh = Heights(texts);
            return Snap(lh, k);
        }

        // Every distinct positive <line-height> value the texts set (up to MaxHeights), in the
        // order they are first seen.
        public static List<double> Heights(IList<string> texts)
        {
            List<double> all = new List<double>();
            HashSet<double> seen = new HashSet<double>();
            foreach (string text in texts)
            {
                // Check is not run here; tags whose value does not parse are skipped. seen removes
                // exact duplicate values.
                int i = text.IndexOf('<');
                while (i >= 0 && all.Count < MaxHeights)
                {
                    int e = TagEnd(text, i);
                    if (e < 0)
                    {
                        i = text.IndexOf('<', i + 1);
                        continue;
                    }
                    double v; char f;
                    if (KindOf(text, i + 1, e) == Kind.LineHeight && TryValue(text, i + 1, e, out v, out f) && v > 0 && seen.Add(v))
                        all.Add(v);
                    i = text.IndexOf('<', e + 1);
                }
            }
            return all;
        }

        // The scale near k under which every line-height becomes an exact number: the first
        // line-height is rounded to 16ths, then 8ths, then 4ths, and the first scale that
        // makes all of them exact is taken. k when there are no line-heights, 0 when none fits.
        public static double Snap(List<double> heights, double k)
        {
            if (heights.Count == 0)
                return k;
            double best = 0;
            foreach (int n in new[] { 16, 8, 4 })
            {
                // For example, k 1.5 with a first height of 0.7 gives 1.05 * 16 = 16.8, rounded to
                // 17/16 = 1.0625, so kk is about 1.518.
                double l = (double)PyMath.RoundInt(k * heights[0] * n) / n;
                // A height that rounds to zero or below is raised to one step, so kk stays
                // positive.
                if (l <= 0)
                    l = 1.0 / n;
                double kk = l / heights[0];
                if (heights.TrueForAll(h => Exact(h * kk)))
                {
                    best = kk;
                    break;
                }
            }
            // 0 means no grid fits and is not a usable scale.
            return best;
        }

        // A positive line-height on the 16ths grid that is written out at six digits and
        // read back as the same number.
        private static bool Exact(double lh)
        {
            double s = System.Math.Round(lh * 16.0) / 16.0;
            return lh > 0 && System.Math.Abs(s - lh) < 1e-9 && PyMath.TmpFloat(PyMath.Num(s, 6)) == s;
        }

        // The most distinct line-heights Heights collects.
        public const int MaxHeights = 64;

        // Every length tag of the text multiplied by k; <pos>/<indent> moved by dx and
        // <voffset> by the offset that moves the text by dy. A missing <indent> (with a
        // line-height) or <pos> and a missing leading <voffset> are added in front.
        // Throws an ArgumentException when the text cannot be changed or a number gets too large.
        public static string Apply(string text, double k, double dx, double dy)
        {
            // An empty text or an identity transform comes back unchanged without Check, so even
            // unsupported text passes through here.
            if (text.Length == 0 || k == 1 && dx == 0 && dy == 0)
                return text;
            string why;
            if (!Check(text, out why))
                throw new System.ArgumentException(why);
            bool hasLine = false, got = false, hasIndent = false, hasPos = false;
            double last = 0, start = 0, end = 0; // the voffset in force, at the first glyph and at the last one
            bool dyToFirst = false;
            int i = 0;
            while (i < text.Length)
            {
                int de = TagEnd(text, i);
                if (de >= 0)
                {
                    Kind tkind = KindOf(text, i + 1, de);
                    if (tkind == Kind.LineHeight)
                        hasLine = true;
                    double num; char f;
                    // A <voffset> before the first glyph means none is added in front; dyI is
                    // added to that tag instead.
                    if (tkind == Kind.Voffset && TryValue(text, i + 1, de, out num, out f))
                    {
                        last = num;
                        if (!got)
                            dyToFirst = true;
                    }
                    if (!got && tkind == Kind.Indent)
                        hasIndent = true;
                    if (!got && tkind == Kind.Pos)
                        hasPos = true;
                    i = de + 1;
                }
                else if (IsGlyph(text[i++]))
                {
                    if (!got)
                        start = last;
                    got = true;
                    end = last;
                }
            }
            // Scaled before solving, because the voffsets written are v * k + dyI.
            start *= k;
            end *= k;
            // For example, with no voffset at the first or last glyph, F(f) = f, so dy 4 gives dyI
            // 4.
            double dyI = dy == 0 ? 0 : PyMath.Round(Solve(start, end, dy), 2);
            // The negated comparisons also reject NaN.
            if (!(System.Math.Abs(dx) <= MaxTag) || !(System.Math.Abs(dyI) <= MaxTag))
                throw new System.ArgumentException(Lang.T("too far from the sign: its tag numbers would pass what a sign reads"));
            StringBuilder sb = new StringBuilder(text.Length + 48);
            // dx goes onto <indent> when a line-height exists anywhere in the text, otherwise onto
            // <pos>. A tag is added only when none of that kind comes before the first glyph.
            // Existing tags of that kind anywhere also get dx added below.
            if (dx != 0 && !(hasLine ? hasIndent : hasPos))
                sb.Append(hasLine ? "<indent=" : "<pos=").Append(Number(dx)).Append('>');
            if (dyI != 0 && !dyToFirst)
                sb.Append("<voffset=").Append(Number(dyI)).Append('>');
            int copied = 0;
            int n = text.IndexOf('<');
            while (n >= 0)
            {
                int e = TagEnd(text, n);
                if (e < 0)
                {
                    n = text.IndexOf('<', n + 1);
                    continue;
                }
                int name0 = n + 1;
                Kind k0 = KindOf(text, name0, e);
                double x;
                // Each length tag is rebuilt as lower-case "<name=value>"; all text between tags
                // is copied verbatim.
                if (IsLength(k0) && TryValue(text, name0, e, out double v, out char fv))
                {
                    x = v * k;
                    if (k0 == Kind.Pos || k0 == Kind.Indent)
                        x += dx;
                    if (k0 == Kind.Voffset)
                        x += dyI;
                    // Rounded to six digits to match the precision Snap makes exact.
                    if (k0 == Kind.LineHeight)
                        x = PyMath.Round(x, 6);
                    if (!(System.Math.Abs(x) <= MaxTag))
                        throw new System.ArgumentException(Lang.T("too large or too far from the sign: its tag numbers would pass what a sign reads"));
                    sb.Append(text, copied, n - copied);
                    sb.Append('<').Append(NameOf(k0)).Append('=').Append(Number(x)).Append('>');
                    copied = e + 1;
                }
                n = text.IndexOf('<', e + 1);
            }
            sb.Append(text, copied, text.Length - copied);
            return sb.ToString();
        }

        // The text with a fit's move and scale undone, and leading zero <indent>, <pos> and
        // <voffset> tags dropped. A text that cannot be changed comes back as it is ("" for null).
        public static string Unfit(string text, Fit fit)
        {
            string why;
            if (string.IsNullOrEmpty(text) || !Check(text, out why))
                return text ?? "";
            // A fit scale of zero or below counts as 1 and is written back into fit before Offset
            // is read.
            double kk = fit.Scale > 0 ? fit.Scale : 1;
            fit.Scale = kk;
            fit.Offset(0, 0, out double dx0, out double dy0);
            string r;
            try
            {
                // Apply scales first and moves after, so this undoes the move at scale 1 first and
                // then divides.
                r = dx0 == 0 && dy0 == 0 ? text : Apply(text, 1, -dx0, -dy0);
                if (System.Math.Abs(kk - 1) >= 1e-9)
                    r = Apply(r, 1 / kk, 0, 0);
                // Only exact leading spellings are dropped, in this order. "<indent=0><voffset=0>"
                // loses both, but "<voffset=0><indent=0>" keeps the indent.
                foreach (string z in new[] { "<indent=0>", "<pos=0>", "<voffset=0>" })
                    if (r.StartsWith(z, System.StringComparison.Ordinal))
                        r = r.Substring(z.Length);
            }
            catch (System.ArgumentException)
            {
                // Any failure returns the original text, never a partial result.
                r = text;
            }
            return r;
        }

        // The transform on every frame; throws as the single-text form does.
        public static string[] Apply(IList<string> texts, double k, double dx, double dy)
        {
            // If any frame throws, no frame is returned.
            string[] rv = new string[texts.Count];
            for (int i = 0; i < texts.Count; i++)
                rv[i] = Apply(texts[i], k, dx, dy);
            return rv;
        }

        // The voffset f for which 2f - (max(v0+f, 0) - max(v0, 0)) - (min(vl+f, 0) - min(vl, 0))
        // equals dy, found by bisection.
        private static double Solve(double v0, double vl, double dy)
        {
            double F(double f)
            {
                return 2 * f
                    - (System.Math.Max(v0 + f, 0) - System.Math.Max(v0, 0))
                    - (System.Math.Min(vl + f, 0) - System.Math.Min(vl, 0));
            }
            // F's slope is 0, 1 or 2, so it never decreases and bisection converges. 200 halvings
            // of plus or minus 4 * MaxTag leave no width worth keeping. A dy out of reach ends
            // near a bound, which the MaxTag check then refuses.
            double lo = -MaxTag * 4, hi = MaxTag * 4;
            for (int i = 0; i < 200; i++)
            {
                double m = (lo + hi) / 2;
                if (F(m) < dy)
                    lo = m;
                else
                    hi = m;
            }
            return (lo + hi) / 2;
        }

        // A number as written into a tag.
        private static string Number(double v)
        {
            return PyMath.Num(v, 4);
        }
    }
}
