/*
 * Decides which signs get SignLink's own hover line and which open SignLink's window on Use, and
 * patches Sign.GetHoverText and Sign.Interact to act on that. Hovers and Opens read a cached
 * Entry, which Info builds from the sign's saved text and, for marked signs, from the stack the
 * sign belongs to. The hover prefix replaces the game's text with that line, adding a Use hint
 * when the player has access. The interact prefix opens the window instead of running the game's
 * Interact. Each patch turns itself off on its first exception and falls back to the game's code,
 * except that an overlong sign still does not interact.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SignLink.Patches
{
    /// <summary>The hover line and the open action for signs with a picture, a long text or a stack.</summary>
    static class PictureSign
    {
        /// <summary>
        /// Kept between calls and handed to SignFinder.Prune by reference together with the cache.
        /// </summary>
        private static int linesGone;

        /// <summary>A viewable sign whose text runs past its character limit, or a SignLink sign that holds a picture or spans a stack of signs.</summary>
        public static bool Hovers(Sign s)
        {
            if (!s || !s.m_isViewable || s.m_textWidget == null) return false;
            int cap = s.m_characterLimit;
            // Either the saved text or the widget's shown text going past the limit is enough,
            // with no ZDO needed; a null widget text counts as length 0.
            if (global::SignLink.Signs.SignText.SavedText(s).Length > cap || (s.m_textWidget.text?.Length ?? 0) > cap) return true;
            ZDO z = global::SignLink.Signs.SignFinder.Zdo(s);
            // An unmarked sign that stays within its limit never gets SignLink's line.
            if (z == null || !Marked(z)) return false;
            Entry e = Info(s);
            return e.Ours && (e.Count > 1 || e.Picture);
        }

        /// <summary>A hovered sign that SignLink's window opens: one of SignLink's, or one holding a picture or sized text.</summary>
        public static bool Opens(Sign s) { return Hovers(s) && Info(s).Opens; }
        /// <summary>The hover line describing the sign's content.</summary>
        public static string Line(Sign s) { return Info(s).Line; }

        /// <summary>
        /// A sign counts as marked when either key holds a non-zero value in its ZDO.
        /// </summary>
        private static bool Marked(ZDO z) { return z.GetLong(global::SignLink.Signs.SignMarks.MadeKey, 0L) != 0L || z.GetInt(global::SignLink.Signs.SignBuilder.CopyKey, 0) != 0; }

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
        private static readonly Dictionary<Sign, Entry> lines = new Dictionary<Sign, Entry>();

        /// <summary>Cached for half a second, and for up to two seconds while the sign's data revision stays the same.</summary>
        private static Entry Info(Sign s)
        {
            ZDO z = global::SignLink.Signs.SignFinder.Zdo(s);
            uint rev = z?.DataRevision ?? 0;
            Entry e;
            // Example: an entry 1.2 s old is reused if the ZDO revision is unchanged and rebuilt
            // if it changed; under 0.5 s it is reused regardless. A sign without a ZDO uses
            // revision 0.
            if (lines.TryGetValue(s, out e) && (Time.unscaledTime - e.At < 0.5f || e.Revision == rev && (Time.unscaledTime - e.At < 2f))) return e;
            global::SignLink.Signs.SignFinder.Prune(lines, ref linesGone);
            // A cache still above 500 entries after pruning is emptied completely, which keeps its
            // size bounded.
            if (lines.Count > 500) lines.Clear();
            bool marked = z != null && Marked(z);
            // Only a marked sign is looked up as a stack; any other sign is a stack of one, so its
            // Count is 1.
            List<Sign> stack = marked ? global::SignLink.Signs.SignFinder.Stack(s) : new List<Sign> { s };
            int count = stack.Count;
            string text = global::SignLink.Signs.SignText.SavedText(s);
            bool picture = text.IndexOf('■') >= 0;
            // A picture, or text that starts with a size or line-height tag, opens in the window
            // even on an unmarked sign.
            bool tall = picture || text.StartsWith("<line-height", System.StringComparison.Ordinal) || text.StartsWith("<size", System.StringComparison.Ordinal);
            bool ours = marked && global::SignLink.Signs.SignMarks.IsSignLinks(stack);
            bool art = marked && global::SignLink.Signs.SignMarks.Source(stack[0]).StartsWith("art|", System.StringComparison.Ordinal);
            string what = count > 1
                ? (picture ? CynoVex.Kit.Lang.F("A picture on {0} stacked signs", count) : art ? CynoVex.Kit.Lang.F("Glyph art on {0} stacked signs", count) : CynoVex.Kit.Lang.F("A long text on {0} stacked signs", count))
                : (picture ? CynoVex.Kit.Lang.T("A picture") : art ? CynoVex.Kit.Lang.T("Glyph art") : CynoVex.Kit.Lang.T("A long text"));
            // Ours needs the mark and SignMarks.IsSignLinks on the stack, while Opens needs only
            // the mark or tall content.
            e = new Entry { Revision = rev, At = Time.unscaledTime, Count = count, Ours = ours, Opens = marked || tall,
                Picture = picture, Line = what + (ours ? " (SignLink)" : "") };
            lines[s] = e;
            return e;
        }
    }

    [HarmonyPatch(typeof(Sign), nameof(Sign.GetHoverText))]
    static class PictureSignHoverPatch
    {
        private static bool off;
        private static bool Prefix(Sign __instance, ref string __result)
        {
            if (off) return true;
            try
            {
                // Returning true lets the game build its own hover text; returning false after
                // setting __result replaces it.
                if (!PictureSign.Hovers(__instance)) return true;
                string line = PictureSign.Line(__instance);
                // The Use hint appears only when the window would open and the access check
                // passes; otherwise only the description line is shown.
                __result = PictureSign.Opens(__instance) && PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)
                    ? line + "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>]") + " " + CynoVex.Kit.Lang.T("Open in SignLink")
                    : line;
                return false;
            }
            catch (System.Exception e) { off = true; Plugin.Log.LogWarning("PictureSignHoverPatch is off after an error: " + e.Message); return true; }
        }
    }

    [HarmonyPatch(typeof(Sign), nameof(Sign.Interact))]
    static class PictureSignInteractPatch
    {
        private static bool off;
        private static bool Prefix(Sign __instance, bool hold, ref bool __result)
        {
            if (off) return !Long(__instance, ref __result);
            try
            {
                // A hold, or a sign the window does not take, goes to the game's Interact.
                if (hold || !PictureSign.Opens(__instance)) return true;
                // With no window instance, Long decides: an overlong sign gets __result false and
                // the game's Interact is skipped, while any other sign runs it.
                if (!global::SignLink.UI.SignLinkWindow.Instance) return !Long(__instance, ref __result);
                __result = PrivateArea.CheckAccess(__instance.transform.position, 0f, true, false);
                if (__result) global::SignLink.UI.SignLinkWindow.Instance.OpenFor(__instance);
                return false;
            }
            catch (System.Exception e) { off = true; Plugin.Log.LogWarning("PictureSignInteractPatch is off after an error: " + e.Message); return !Long(__instance, ref __result); }
        }
        /// <summary>
        /// Returns true, with result set to false, only for an existing sign whose saved text
        /// exceeds its character limit; any exception counts as not long.
        /// </summary>
        private static bool Long(Sign s, ref bool result)
        {
            try
            {
                if (s && global::SignLink.Signs.SignText.SavedText(s).Length > s.m_characterLimit) { result = false; return true; }
            }
            catch (System.Exception) { }
            return false;
        }
    }
}
