using System;
using System.Collections.Generic;
using UnityEngine;

namespace SignLink.Signs
{
    /// <summary>Copies signs into stacks, and sets, reads and removes their content.</summary>
    internal static class SignBuilder
    {
        /// <summary>Forward offset of each copy, in metres.</summary>
        public const float DefaultStep = 0.0005f;
        /// <summary>
        /// The keys are stable string hashes, so every client reads and writes the same ZDO
        /// entries.
        /// </summary>
        public static readonly int CopyKey = "signlink_copy".GetStableHashCode();
        public static readonly int FreeKey = "signlink_free".GetStableHashCode();

        /// <summary>
        /// Makes one copy per text, in front of the sign.
        /// Lying signs use a smaller step.
        /// </summary>
        public static List<Sign> Clone(Sign src, IList<string> texts, float stepM = 0f, bool checkedFirst = false)
        {
            // A zero or negative step means pick one: 0.3 mm when the sign lies tipped, else 0.5
            // mm.
            if (stepM <= 0f) stepM = SignPose.Tipped(src) ? 0.0003f : DefaultStep;
            ZDO zdo = SignFinder.Zdo(src) ?? throw new InvalidOperationException("the sign has no ZDO");
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab()) ?? throw new InvalidOperationException("prefab not found");
            if (Location.IsInsideNoBuildLocation(src.transform.position))
                throw new InvalidOperationException("the game allows no building there");
            // SetContent runs these checks itself before calling.
            if (!checkedFirst)
            {
                SignText.RequireEdit(src);
                SignFinder.RequireLoaded(src);
                foreach (var text in texts) SignText.RequireSendable(text);
            }
            // SignMove.WriteFor runs before any copy is placed, so the new faces are made after
            // it.
            SignMove.WriteFor(src);
            Transform t = src.transform;
            // All faces together may reach 0.25 m from the sign.
            float front = 0f;
            // The stack may already hold copies in front, so new ones start past the frontmost
            // face, not at the sign itself.
            foreach (var s in SignFinder.Stack(src))
                front = Mathf.Max(front, Vector3.Dot(s.transform.position - t.position, t.forward));
            // Example: with 0.5 mm steps and an empty stack, 500 texts reach 0.25 m and are
            // refused, while 499 reach 249.5 mm and pass.
            if (front + stepM * texts.Count >= SignFinder.StackDepth)
                throw new ArgumentException($"too many copies for one sign ({texts.Count} more in front of {front * 1000f:0.#} mm)");
            var created = new List<Sign>();
            for (int i = 0; i < texts.Count; i++)
            {
                // Copy i stands at front plus (i + 1) steps, so the first copy already sits one
                // step clear of the frontmost face.
                var go = UnityEngine.Object.Instantiate(prefab, t.position + t.forward * (front + stepM * (i + 1)), t.rotation);
                Sign s = go.GetComponent<Sign>();
                ZDO z = SignFinder.Zdo(s);
                // The rotation is taken from the source ZDO as well as the transform, so the saved
                // rotation matches too.
                z.m_rotation = zdo.m_rotation;
                z.Set(CopyKey, 1); // flags the copies on disk
                z.Set(FreeKey, 1);
                z.Set(ZDOVars.s_text, texts[i]);
                SignText.StampAuthor(z);
                // The revision is set to the maximum so it can never equal the ZDO's revision and
                // the text is always re-read.
                s.m_lastRevision = uint.MaxValue; // forces UpdateText to re-read the ZDO
                // A failing redraw is only logged: the text is already in the ZDO and the copy is
                // still kept and returned.
                try { s.UpdateText(); } catch (Exception e) { Plugin.Log.LogWarning("a new copy shows its text later: " + e.Message); }
                created.Add(s);
            }
            return created;
        }

        /// <summary>Throws when this many copies would reach 0.25 m from the sign: same check as Clone.</summary>
        public static void RequireDepth(Sign root, int n)
        {
            // A lying sign steps 0.3 mm
            float step = SignPose.Tipped(root) ? 0.0003f : DefaultStep;
            // Unlike Clone this counts from the head and ignores copies already in front, so n
            // alone must stay under 0.25 m.
            if (n * step >= SignFinder.StackDepth) throw new ArgumentException($"too many copies for one sign ({n})");
        }

        /// <summary>Removes the signs the player may edit; returns how many were removed.</summary>
        public static int Delete(IEnumerable<Sign> signs)
        {
            // The input is copied into a list first, since it is walked twice and may be a lazy
            // sequence.
            List<Sign> all = new List<Sign>(signs);
            SignMove.Drop(all);
            int done = 0;
            foreach (Sign s in all)
            {
                // Signs already destroyed, without a ZDO or not editable by the player are skipped
                // and not counted.
                if (s && SignFinder.Zdo(s) != null && SignText.CanEdit(s))
                {
                    Plugin.Text.StopFor(s);
                    Plugin.Screens.Stop(s, true);
                    // Ownership is claimed before Destroy so this client owns the ZDO it destroys.
                    s.m_nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(s.gameObject);
                    done++;
                }
            }
            return done;
        }

        /// <summary>Like Sign.SetText, but spreads the texts over the stack, adding or removing copies as needed.</summary>
        public static List<Sign> SetContent(Sign sign, IList<string> texts, string name = null)
        {
            // Null or empty input becomes one empty text, so the head is always kept and cleared.
            if (texts == null || texts.Count == 0) texts = new[] { "" };
            if (!sign || SignFinder.Zdo(sign) == null)
                throw new InvalidOperationException("the sign is gone (unloaded or removed)");
            List<Sign> stack = SignFinder.Stack(sign);
            // All checks and writes go through the head, whichever face of the stack was passed
            // in.
            Sign head = stack.Count > 0 ? stack[0] : sign;
            SignText.RequireEdit(head);
            SignFinder.RequireLoaded(head);
            // The length check, for all copies too.
            foreach (var text in texts) SignText.RequireSendable(text);
            // The size and depth checks run before anything changes, so a refused call leaves the
            // stack as it was.
            SignText.RequireRoom(head, SignLink.Pictures.SaveCost.Bytes(texts, 0), "this content");
            RequireDepth(head, texts.Count);
            // Where nothing may be removed, surplus faces stay and get emptied.
            if (texts.Count < stack.Count && Location.IsInsideNoBuildLocation(head.transform.position))
            {
                var kept = new List<string>(texts);
                while (kept.Count < stack.Count) kept.Add("");
                texts = kept;
            }
            // This is reached only when more faces are needed where building is not allowed; fewer
            // were padded above.
            if (texts.Count != stack.Count && Location.IsInsideNoBuildLocation(head.transform.position))
                throw new InvalidOperationException($"the game allows no building or removing there, so the sign keeps its {stack.Count} " +
                    $"sign(s) and this content needs {texts.Count}");
            // The remaining faces keep their depth order, so the nearest copies are reused first.
            List<Sign> surplus = stack.FindAll(s => s != head);
            int keep = texts.Count - 1;
            // Existing copies get reused, missing ones are created, the rest are removed.
            SignMove.WriteFor(head);
            // Running text and screens on every face are stopped before any text is rewritten.
            foreach (var s in stack) { Plugin.Text.StopFor(s); Plugin.Screens.Stop(s, true); }
            SignText.Apply(head, texts[0], false);
            bool bare = true;
            foreach (var t in texts) bare &= string.IsNullOrEmpty(t);
            var headZdo = SignFinder.Zdo(head);
            // The head is marked as holding content only when at least one text is non-empty.
            SignMarks.Mark(headZdo, !bare, name);
            // The head may have been a copy before, so its copy flag, fit and centre are reset.
            headZdo?.Set(CopyKey, 0); // the head is no copy
            headZdo?.Set(SignFit.FitKey, Vector3.zero);
            headZdo?.Set(SignFit.CentreKey, Vector3.zero);
            List<Sign> result = new List<Sign> { head };
            int reused = Math.Min(keep, surplus.Count);
            for (int i = 0; i < reused; i++)
            {
                SignText.Apply(surplus[i], texts[i + 1], false);
                // A reused copy that had a creator loses it and is flagged as a copy.
                ZDO z = SignFinder.Zdo(surplus[i]);
                if (z != null && z.GetLong(ZDOVars.s_creator) != 0L)
                {
                    z.Set(ZDOVars.s_creator, 0L);
                    z.Set(CopyKey, 1);
                }
                result.Add(surplus[i]);
            }
            if (keep > reused)
            {
                var rest = new List<string>();
                for (int i = reused + 1; i < texts.Count; i++) rest.Add(texts[i]);
                // checkedFirst skips the edit, loading and length checks already made above for
                // all texts.
                result.AddRange(Clone(head, rest, checkedFirst: true));
            }
            // Copies beyond those reused are deleted; Delete skips any the player may not edit.
            List<Sign> extra = surplus.GetRange(reused, surplus.Count - reused);
            if (extra.Count > 0) Delete(extra);
            // The number of faces, kept on the head so others can tell when the stack has fully loaded.
            headZdo?.Set(SignFinder.CountKey, result.Count);
            return result;
        }

        public static List<string> Content(Sign sign)
        {
            var list = new List<string>();
            // Taken from the ZDO, not the screen.
            foreach (var s in SignFinder.Stack(sign)) list.Add(SignText.SavedText(s));
            while (list.Count > 1 && list[list.Count - 1].Length == 0) list.RemoveAt(list.Count - 1);
            return list;
        }

        /// <summary>Every sign command needs a world: in the menu there is no ZNet and the ZDO managers are null.</summary>
        public static void Guard()
        {
            // Unity's overloaded bool test treats destroyed objects as missing, not only null
            // ones.
            if (!ZNet.instance || !Player.m_localPlayer)
                throw new InvalidOperationException("not in a world");
        }
    }
}
