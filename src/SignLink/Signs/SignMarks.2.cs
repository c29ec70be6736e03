using System;
using System.Collections.Generic;
using UnityEngine;

namespace SignLink.Signs
{
    // Which signs we made, marked right on the ZDO.
    internal static class SignMarks
    {
        public static readonly int MadeKey = "signlink_made".GetStableHashCode();
        public static readonly int NameKey = "signlink_name".GetStableHashCode();
        public static readonly int VersionKey = "signlink_ver".GetStableHashCode();
        public static readonly int SourceKey = "signlink_src".GetStableHashCode();
        public static readonly int SourceLenKey = "signlink_src_len".GetStableHashCode();

        // The text a picture was put with. Kept with the length of the wall
        // text it was put at, so a sign changed since no longer answers to it.
        public static string Source(Sign root)
        {
            ZDO zdo = SignFinder.Zdo(root);
            if (zdo == null)
            {
                return "";
            }
            string text = zdo.GetString(SourceKey, "");
            // An empty source, or one kept at a different wall text length, reads as no source; a
            // missing length (-1) never matches.
            if (text.Length <= 0 || zdo.GetInt(SourceLenKey, -1)
                != zdo.GetString(ZDOVars.s_text).Length)
            {
                return "";
            }
            return text;
        }

        public static void SetSource(Sign root, string source)
        {
            ZDO zdo = SignFinder.Zdo(root);
            if (zdo == null)
            {
                return;
            }
            root.m_nview.ClaimOwnership();
            zdo.Set(SourceKey, source ?? "");
            // The length is read from the text as it is now, so SetSource belongs after the text
            // is written.
            zdo.Set(SourceLenKey, zdo.GetString(ZDOVars.s_text).Length);
        }

        // The version the picture was put with; empty on anything not marked.
        public static string MadeWith(Sign root)
        {
            ZDO zdo = SignFinder.Zdo(root);
            return zdo == null ? "" : zdo.GetString(VersionKey, "");
        }

        public static void Mark(ZDO root, bool made, string name)
        {
            if (root == null)
            {
                return;
            }
            // The stamp is the UTC tick count, so any made sign has a value above 0 and an unmade
            // one exactly 0, which is what Marked tests.
            root.Set(MadeKey, made ? DateTime.UtcNow.Ticks : 0L);
            root.Set(NameKey, made ? (name ?? "") : "");

            // the version the sheet was put with
            root.Set(VersionKey, made ? "1.0.3" : "");

            // A new build forgets its source until one is set again.
            root.Set(SourceKey, "");
        }

        // True when any sign of the stack is ours.
        public static bool IsSignLinks(List<Sign> stack)
        {
            // An empty stack is never ours.
            foreach (Sign s in stack)
            {
                if (IsSignLinks(s))
                {
                    return true;
                }
            }
            return false;
        }

        // Ours when stamped, a copy, or holding more text than the limit.
        private static bool Marked(ZDO z, int limit)
        {
            // Text past the limit counts as ours even without a stamp, since an ordinary sign
            // could not hold it.
            return z != null
                && (z.GetLong(MadeKey) > 0L
                    || z.GetInt(SignBuilder.CopyKey, 0) != 0
                    || z.GetString(ZDOVars.s_text).Length > limit);
        }

        public static string Name(Sign root)
        {
            ZDO zdo = SignFinder.Zdo(root);
            return zdo == null ? "" : zdo.GetString(NameKey, "");
        }

        // Without a sign at hand, the Sign type's own 50 characters is the limit.
        public static bool IsSignLinks(ZDO zdo)
        {
            return Marked(zdo, 50);
        }

        // A copy is marked on its ZDO.
        public static bool IsCopy(ZDO z)
        {
            return z != null && z.GetInt(SignBuilder.CopyKey, 0) != 0;
        }

        public static bool IsSignLinks(Sign s)
        {
            // A sign in hand uses its own character limit instead of the default 50.
            return s != null && Marked(SignFinder.Zdo(s), s.m_characterLimit);
        }
    }
}
