using System;
using System.Collections.Generic;
using System.Text;

namespace SignLink.Pictures
{
    // How much a sign costs everyone else: what the finished sign writes over the wire, how long an
    // arriving player waits for it, and whether it fits the limits SignLink keeps per sign and per
    // area in a multiplayer world.
    internal static class SaveCost
    {
        /// <summary>
        /// Flat overhead counted for every sign on top of its UTF-8 text bytes, so even an empty
        /// sign costs 100 bytes.
        /// </summary>
        public const int PerSign = 100;

        // comfort bands for the wait an arriving player sits through: up to three seconds nothing is
        // said, up to ten a notice is shown, beyond that the sign counts as heavy
        public const double NoticeSeconds = 3.0;
        public const double HeavySeconds = 10.0;

        // build time per glyph
        public const double GlyphSeconds = 1.35e-05;

        // what one sign may hold, and what all the signs within the area radius may hold together
        public const long SignLimit = 300 * 1024;
        public const long AreaLimit = 600 * 1024;
        public const int AreaRadiusM = 100;

        public static long Bytes(IList<string> texts, long blobBytes = 0)
        {
            // A blob adds its own length plus 8 bytes; zero or a negative blob length adds nothing
            // at all.
            long b = blobBytes > 0 ? blobBytes + 8 : 0;
            // A null text counts as empty and still pays the per-sign overhead, so two null lines
            // give 200.
            foreach (string t in texts) b += PerSign + Encoding.UTF8.GetByteCount(t ?? "");
            return b;
        }

        public static string Label(long bytes)
        {
            // Below 1024 the count shows in whole bytes; 1536 shows as "1.5 KB" and 1572864 as
            // "1.5 MB".
            if (bytes < 1024 * 1024) return bytes < 1024 ? string.Format("{0} bytes", bytes) : string.Format("{0:0.#} KB", bytes / 1024.0);
            return string.Format("{0:0.##} MB", bytes / (1024.0 * 1024));
        }

        public static double LoadSeconds(long glyphs) { return glyphs * GlyphSeconds; }

        // a remembered count scaled by the rendered pixels of the size it is drawn at now
        public static long Scaled(long counted, long pixelsWas, long pixelsNow)
        {
            // Returns -1 for "unknown" when the remembered count is negative or the old pixel area
            // is zero; 1000 glyphs counted at 200 pixels and drawn now at 300 give 1500.
            return counted >= 0 && pixelsWas > 0 ? (long)Math.Round(counted * (double)pixelsNow / pixelsWas) : -1;
        }

        // a sign rides to a player at about 150 KiB a second
        public static double DownloadSeconds(long bytes) { return Math.Max(0L, bytes) / (150.0 * 1024); }

        public static double WaitSeconds(double buildSeconds, long bytes) { return DownloadSeconds(bytes) + buildSeconds; }

        public static int Level(double waitSeconds)
        {
            // The bands are exclusive at their edges: exactly 3.0 s is level 0 and exactly 10.0 s
            // is level 1.
            return waitSeconds > HeavySeconds ? 2 : waitSeconds > NoticeSeconds ? 1 : 0;
        }

        // heavy means the wait, or a single sign grown large enough to be worth noticing on its own
        public static bool Heavy(double buildSeconds, long bytes, long largestBytes)
        {
            // A single sign over 400 KiB counts as heavy even while the total wait stays short.
            return Level(WaitSeconds(buildSeconds, bytes)) == 2 || largestBytes > 400 * 1024;
        }

        public static string WaitLine(double buildSeconds, long bytes)
        {
            return string.Format(
                "Arriving players wait {0:0.#} s ({1:0.#} s download, {2:0.#} s build)",
                WaitSeconds(buildSeconds, bytes), DownloadSeconds(bytes), buildSeconds);
        }

        // an uncounted sign is refused in a shared world rather than let through unchecked; alone it
        // is the client's to choose
        public static bool Fits(long bytes, bool shared) { return !shared || (bytes >= 0 && bytes <= SignLimit); }

        public static string OverLimit(long bytes)
        {
            return Label(bytes) + " is over the " + Label(SignLimit) + " SignLink stores on one sign in a multiplayer world";
        }

        // the new sign's size must fit the per-sign limit, and a sign that grows must keep the area
        // total within the area limit
        public static bool Allowed(long newBytes, long oldBytes, long others, bool shared, out string why)
        {
            why = null;
            if (!shared) return true;
            // A negative size means the sign is not counted yet; in a shared world that refuses
            // the sign instead of passing it.
            if (newBytes < 0)
                why = "not counted yet";
            else if (newBytes > SignLimit)
                why = OverLimit(newBytes);
            else if (newBytes > Math.Max(0, oldBytes) && others + newBytes > AreaLimit)
                why = string.Format("the SignLink signs within {0} m hold {1} already: with {2} more that is ", AreaRadiusM, Label(others), Label(newBytes))
                      + Label(others + newBytes) + ", over the " + Label(AreaLimit) + " multiplayer limit for an area";
            return why == null;
        }

        public static string AreaLine(long now, long after) // HUD-safe "<used> / <cap>" text, no braces for TMP
        {
            return string.Format("{0} / {1} multiplayer limit within {2} m", Label(now), Label(AreaLimit), AreaRadiusM)
                   + (after != now ? "; with this: " + Label(after) : "");
        }

        // visible glyphs: tags draw nothing except a sprite tag, which counts as one glyph;
        // whitespace, control characters and the second half of a surrogate pair are not counted
        public static long Glyphs(IList<string> texts)
        {
            long n = 0;
            foreach (string raw in texts)
            {
                if (string.IsNullOrEmpty(raw)) continue;
                for (int i = 0; i < raw.Length; i++)
                {
                    char c = raw[i];
                    if (c == '<')
                    {
                        // A '<' found before any '>' means this '<' opens no tag, and its text is
                        // counted as ordinary glyphs.
                        int close = raw.IndexOfAny(Brackets, i + 1);
                        if (close > 0 && raw[close] == '>')
                        {
                            // a sprite tag puts one glyph on the sign however long it is written
                            if (close - i > 6 && string.Compare(raw, i + 1, "sprite", 0, 6, StringComparison.OrdinalIgnoreCase) == 0) n++;
                            // Everything up to the closing '>' is skipped, so tag names and
                            // attribute values never count as glyphs.
                            i = close; continue;
                        }
                    }
                    // The high half of a surrogate pair counts as the one glyph, so an emoji
                    // counts 1 and not 2.
                    if (c > ' ' && !char.IsLowSurrogate(c)) n++; // what draws, not what the cap counts
                }
            }
            return n;
        }
        internal static readonly char[] Brackets = { '<', '>' };
    }
}
