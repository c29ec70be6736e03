/*
 * Carries sign texts, plus an optional recipe, name, fit and animation, through a single plain
 * string. Pack joins the texts with the separator character and, when any extra is set, puts a
 * header in front: the marker line, then key=value lines (strings URI-escaped, animation base64,
 * numbers in invariant round-trip form), closed by the end character. Unpack reverses this, and
 * the rest of the string is split back into texts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SignLink.Signs
{
    /// <summary>Recipe and reading size that travel with the texts through /sign pack and unpack, which speak plain text only.</summary>
    internal sealed class SignClip
    {
        public const char SignSep = '\u001D';
        const string Head = "\u0002SignLink clip 1\n";
        const char End = '\u0003';
        public List<string> Texts = new List<string>();
        public string Recipe = "";
        public string Name = "";
        public SignLink.Pictures.Fit Fit = SignLink.Pictures.Fit.AsMade;
        /// <summary>
        /// Pack writes the fit line only when this is set, and ReadHeader sets it only for a fit
        /// that passes both Sane checks.
        /// </summary>
        public bool HasFit;
        public double C0x, C0y;
        public bool C0Known;
        public byte[] Anim;
        public bool Still;

        /// <summary>Plain text when there is nothing extra.</summary>
        public string Pack()
        {
            string body = string.Join(SignSep.ToString(), Texts.ToArray());
            bool hasAnim = Anim != null && Anim.Length > 0;
            // Two texts and no extras come out as the first text, the separator, then the second,
            // with no header. Still alone does not count as an extra.
            if (Recipe.Length == 0 && Name.Length == 0 && !HasFit && !hasAnim) return body;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(Head);
            sb.Append("recipe=").Append(Uri.EscapeDataString(Recipe)).Append('\n');
            sb.Append("name=").Append(Uri.EscapeDataString(Name)).Append('\n');
            if (HasFit)
                sb.Append("fit=").Append(string.Join(",", N(Fit.Scale), N(Fit.Right), N(Fit.Up), N(Fit.Out),
                    N(Fit.Turn), N(Fit.Tilt), Fit.Edge ? "1" : "0", N(C0x), N(C0y), C0Known ? "1" : "0")).Append('\n');
            if (hasAnim) sb.Append("anim=").Append(Convert.ToBase64String(Anim)).Append('\n');
            // Still is written only next to an animation, so it is lost when Anim is empty.
            if (hasAnim && Still) sb.Append("still=1\n");
            return sb.Append(End).Append(body).ToString();
        }

        public static SignClip Unpack(string clip)
        {
            SignClip c = new SignClip();
            clip = clip ?? "";
            // Without the marker, or with the marker but no end character, the whole string,
            // marker included, is read as plain texts.
            int end = clip.StartsWith(Head, StringComparison.Ordinal) ? clip.IndexOf(End) : -1;
            if (end >= 0)
            {
                try { ReadHeader(clip.Substring(Head.Length, end - Head.Length), c); }
                catch (Exception) { c = new SignClip(); } // garbage: fall through to plain texts
                // The header is cut off even when reading it failed, so its bytes never turn up as
                // text.
                clip = clip.Substring(end + 1);
            }
            // An empty clip still yields one empty text, because Split returns a single element.
            c.Texts.AddRange(clip.Split(SignSep));
            return c;
        }

        static void ReadHeader(string header, SignClip c)
        {
            foreach (string line in header.Split('\n'))
            {
                int eq = line.IndexOf('=');
                // This skips lines with no key, such as the empty piece after the header's last
                // newline.
                if (eq <= 0) continue;
                string key = line.Substring(0, eq), val = line.Substring(eq + 1);
                if (key == "recipe") c.Recipe = Uri.UnescapeDataString(val);
                else if (key == "name") c.Name = Uri.UnescapeDataString(val);
                else if (key == "anim") c.Anim = Convert.FromBase64String(val);
                else if (key == "still") c.Still = val == "1";
                else if (key == "fit")
                {
                    string[] f = val.Split(',');
                    // A fit line that does not have exactly ten fields is skipped, leaving the fit
                    // as made.
                    if (f.Length != 10) continue;
                    var fit = new SignLink.Pictures.Fit { Scale = D(f[0]), Right = D(f[1]), Up = D(f[2]), Out = D(f[3]),
                        Turn = D(f[4]), Tilt = D(f[5]), Edge = f[6] == "1" };
                    double x = D(f[7]), y = D(f[8]);
                    // Values out of range are ignored, so the fit stays AsMade.
                    if (SignLink.Pictures.Fit.Sane(fit.Scale, fit.Right, fit.Up, fit.Out)
                        && SignLink.Pictures.Fit.SanePoint(x, y))
                    { c.Fit = fit; c.C0x = x; c.C0y = y; c.C0Known = f[9] == "1"; c.HasFit = true; }
                }
            }
        }

        /// <summary>
        /// The round-trip format lets D parse back exactly the same double.
        /// </summary>
        static string N(double v) { return v.ToString("R", CultureInfo.InvariantCulture); }
        static double D(string s)
        {
            // double.Parse accepts NaN and Infinity: reject them.
            double v = double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (double.IsNaN(v) || double.IsInfinity(v)) throw new FormatException("not a number");
            return v;
        }
    }
}
