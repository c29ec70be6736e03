using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using TMPro;
using UnityEngine;

namespace SignLink.Signs
{
    // Reading, writing and checking a sign's text.
    internal static class SignText
    {
        // Bytes of UTF-8 a sign's text may hold in a shared world.
        public const int NetworkLimit = 512 * 1024;

        // The text the sign's ZDO holds.
        public static string SavedText(Sign s)
        {
            // A sign without a ZDO, or a ZDO without text, reads as "".
            return SignFinder.Zdo(s)?.GetString(ZDOVars.s_text, "") ?? "";
        }

        // Bytes of UTF-8, memoised per ZDO revision.
        private static readonly Dictionary<Sign, KeyValuePair<uint, int>> bytes = new Dictionary<Sign, KeyValuePair<uint, int>>();
        /// <summary>
        /// Sign objects Prune has removed, counted across calls. It is passed by ref to Prune.
        /// </summary>
        private static int bytesGone;

        public static int TextBytes(Sign s)
        {
            var z = SignFinder.Zdo(s);
            if (z == null) return 0;
            KeyValuePair<uint, int> hit;
            // The cached count is reused only while the ZDO's DataRevision is unchanged. Any write
            // to the ZDO makes the next call count again.
            if (bytes.TryGetValue(s, out hit) && hit.Key == z.DataRevision) return hit.Value;
            SignFinder.Prune(bytes, ref bytesGone);
            // A hard cap: past 2000 entries after pruning, the whole cache is dropped rather than
            // letting it grow.
            if (bytes.Count > 2000) bytes.Clear();
            int n = Encoding.UTF8.GetByteCount(z.GetString(ZDOVars.s_text, ""));
            bytes[s] = new KeyValuePair<uint, int>(z.DataRevision, n);
            return n;
        }

        // Whether the player has access at the sign's position.
        public static bool CanEdit(Sign s)
        {
            // The Unity bool test fails for a null or destroyed sign, so such a sign is never
            // editable.
            return s && PrivateArea.CheckAccess(s.transform.position, 0f, false, false);
        }

        public static void RequireEdit(Sign s)
        {
            if (!CanEdit(s)) throw new System.InvalidOperationException("a ward you have no access to protects this sign");
        }

        // Shared world: a client, an open server, or a host with at least one peer connected.
        public static bool Shared()
        {
            return ZNet.instance && (!ZNet.instance.IsServer() || ZNet.IsOpenServer()
                || ZNet.instance.GetPeers().Count > 0);
        }

        // In a shared world, refuses newBytes when the save budget cannot hold them beside what the stack
        // and the signs around it already store (see SaveCost.Allowed).
        public static void RequireRoom(Sign any, long newBytes, string what = null)
        {
            if (!Shared()) return;        // single player stays uncapped
            var stack = any ? SignFinder.Stack(any) : new List<Sign>();
            // The bottom of the stack is the one that stores the stack's cost. A sign outside any
            // stack stands for itself.
            var bottom = stack.Count > 0 ? stack[0] : any;
            long own = bottom ? SignPose.Stored(bottom) : 0, neighbours;
            // Signs of this stack are passed so the area count does not count them a second time
            // as neighbours.
            neighbours = bottom ? SignArea.Others(bottom.transform.position, stack, out _) : 0;
            string why;
            if (!SignLink.Pictures.SaveCost.Allowed(newBytes, own, neighbours, true, out why))
                throw new System.InvalidOperationException((what != null ? what + ": " : "") + why
                    + " (single player has no limit)");
        }

        // The network ceiling, checked in a shared world only.
        public static void RequireSendable(string text)
        {
            if (Shared() && Encoding.UTF8.GetByteCount(text ?? "") > NetworkLimit)
                throw new System.InvalidOperationException(
                    "a sign would hold over 512 KB: more than other players can receive"
                    + " (only single player allows that)");
        }

        // Local only shows the text; otherwise it goes through SetText, which saves it.
        // Returns the milliseconds taken.
        public static double Apply(Sign s, string text, bool local)
        {
            var watch = Stopwatch.StartNew();
            if (local)
            {
                // Local only: nothing is checked or saved, so the shown text can differ from the
                // ZDO until Restore.
                s.m_currentText = text;
                s.m_textWidget.text = text;
            }
            else
            {
                // The size check comes before the ward check and the write, so an oversize text
                // changes nothing.
                RequireSendable(text);
                RequireEdit(s);
                try { s.SetText(text); }
                catch (System.InvalidOperationException) when (SavedText(s) == text)
                {
                    s.m_currentText = text;      // saved already, so show it
                    s.m_textWidget.text = text;
                }
                // Any saved text replaces the stored animation for this sign.
                SignLink.Animation.StoredAnims.ClearBlob(s);
            }
            s.m_textWidget.ForceMeshUpdate();
            return watch.Elapsed.TotalMilliseconds;
        }

        // Marks the ZDO as written by the local user.
        public static void StampAuthor(ZDO zdo)
        {
            string id, shown;
            Author(out id, out shown);
            zdo.Set(ZDOVars.s_author, id);
            // With no assigned display name, the existing display-name field is left as it was.
            if (shown != null) zdo.Set(ZDOVars.s_authorDisplayName, shown);
        }

        // The local user's platform id ("host" when not signed in), and the display name the server
        // assigned to it — null when there is none.
        public static void Author(out string id, out string shown)
        {
            var me = global::Splatform.PlatformManager.DistributionPlatform.LocalUser;
            id = me.IsSignedIn ? me.PlatformUserID.ToString() : "host";
            string name;
            shown = global::ZNet.TryGetServerAssignedDisplayName(me.PlatformUserID, out name) ? name : null;
        }

        // Bring the sign back to the text it has saved: forcing a revision mismatch makes UpdateText
        // read it again.
        public static void Restore(Sign s)
        {
            if (!s || SignFinder.Zdo(s) == null) return;
            // UpdateText compares against m_lastRevision; uint.MaxValue makes it differ from the
            // real revision.
            s.m_lastRevision = uint.MaxValue;
            try { s.UpdateText(); }
            catch (System.Exception x) { Plugin.Log.LogWarning("a sign shows its saved text later: " + x.Message); }
        }
    }
}
