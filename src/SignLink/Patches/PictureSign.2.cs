/*
 * Tells the hover and interact patches whether a sign holds a picture, glyph art or over-long
 * text, and builds its one-line description. Entries are cached per sign: reused for half a second
 * regardless, and up to two seconds while the ZDO's data revision is unchanged.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using SignLink.Signs;

namespace SignLink.Patches
{
    internal static class PictureSign
    {
        private sealed class Entry
        {
            public uint Revision;
            public float At;
            public int Count;
            public bool Ours;
            public bool Opens;
            public bool Picture;
            public string Line;
        }

        private static readonly Dictionary<Sign, Entry> lines =
            new Dictionary<Sign, Entry>();
        private static int linesGone;

        /// <summary>
        /// Text over the character limit, saved or shown, qualifies at once; otherwise only a
        /// marked sign whose stack SignMarks accepts, with several signs or a picture, does.
        /// </summary>
        public static bool Hovers(Sign s)
        {
            if (!s || !s.m_isViewable || s.m_textWidget == null)
                return false;
            int limit = s.m_characterLimit;
            if (SignText.SavedText(s).Length > limit
                || (s.m_textWidget.text ?? "").Length > limit)
                return true;
            ZDO z = SignFinder.Zdo(s);
            if (z == null || !Marked(z))
                return false;
            Entry i = Info(s);
            return i.Ours && (i.Count > 1 || i.Picture);
        }

        public static bool Opens(Sign s)
        {
            return Hovers(s) && Info(s).Opens;
        }

        public static string Line(Sign s)
        {
            return Info(s).Line;
        }

        /// <summary>
        /// Marked means a nonzero MadeKey long or CopyKey int on the ZDO.
        /// </summary>
        private static bool Marked(ZDO z)
        {
            return z.GetLong(SignMarks.MadeKey, 0) != 0
                || z.GetInt(SignBuilder.CopyKey, 0) != 0;
        }

        private static Entry Info(Sign s)
        {
            ZDO z = SignFinder.Zdo(s);
            uint r = z != null ? z.DataRevision : 0;
            Entry last;
            // Example: an entry built at 10.0 is returned until 10.5 in any case, and until 12.0
            // while DataRevision matches.
            if (lines.TryGetValue(s, out last)
                && (UnityEngine.Time.unscaledTime - last.At < 0.5f
                    || (last.Revision == r && UnityEngine.Time.unscaledTime - last.At < 2f)))
                return last;

            // Once SignFinder.Prune has run, a cache still above 500 entries is emptied to keep
            // its size bounded.
            SignFinder.Prune(lines, ref linesGone);
            if (lines.Count > 500)
                lines.Clear();

            bool marked = z != null && Marked(z);
            // An unmarked sign is a stack of one, so no stack lookup is made.
            List<Sign> stack = marked ? SignFinder.Stack(s) : new List<Sign> { s };
            int n = stack.Count;

            string text = SignText.SavedText(s);
            bool pic = text.IndexOf('\u25A0') >= 0;
            bool opens = pic || text.StartsWith("<line-height", StringComparison.Ordinal)
                || text.StartsWith("<size", StringComparison.Ordinal);
            bool ours = marked && SignMarks.IsSignLinks(stack);
            bool art = marked && SignMarks.Source(stack[0]).StartsWith("art|", StringComparison.Ordinal);
            string kind = pic ? "A picture" : art ? "Glyph art" : "A long text";
            // Example: picture text on 4 accepted signs reads "A picture on 4 stacked signs
            // (SignLink)"; a lone unmarked long text reads "A long text".
            string line = (n > 1 ? string.Format("{0} on {1} stacked signs", kind, n) : kind)
                + (ours ? " (SignLink)" : "");

            // Opens holds for every marked sign, even without a picture or size prefix.
            last = new Entry { Revision = r, At = UnityEngine.Time.unscaledTime, Count = n,
                Ours = ours, Opens = marked || opens, Picture = pic, Line = line };
            lines[s] = last;
            return last;
        }
    }
}
