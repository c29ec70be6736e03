/*
 * Previews a new pose for the target sign while the chosen pose differs from the held one: a
 * mesh-only copy of the target's board is placed at the pending pose, and the renderers of every
 * board in the stack are switched off. Follow is called repeatedly. It rebuilds the copy only when
 * the stack changes or the copy has been destroyed, and otherwise just moves it. End turns back on
 * exactly the renderers this class turned off and destroys the copy.
 */
using System.Collections.Generic;
using SignLink.Signs;
using UnityEngine;

namespace SignLink.UI
{
    internal sealed class BoardDouble
    {
        /// <summary>
        /// Only renderers this class disabled itself, so End never enables one that was already
        /// off.
        /// </summary>
        private readonly List<Renderer> hidden = new List<Renderer>();
        /// <summary>
        /// The stack the current copy and the hidden renderers belong to; null when nothing is
        /// shown.
        /// </summary>
        private List<Sign> hiddenFor;
        private GameObject copy;

        // while the chosen pose differs from the held one, a copy of the board
        // shows it and the stack's own boards (the first is the target) hide
        public void Follow(Session s, bool busy)
        {
            // While busy, the current state stays as it is, including any copy already shown.
            if (busy)
            {
                return;
            }

            Sign sign = s.HasTarget ? s.Target : null;

            if (!sign || Change.SamePose(s.Held.Fit, s.Chosen.Fit))
            {
                End();
                return;
            }

            // With an empty stack, the target alone is hidden.
            List<Sign> stack = s.Stack.Count > 0 ? s.Stack : new List<Sign> { sign };

            // The !copy check also catches a copy destroyed elsewhere, which forces a rebuild.
            if (hiddenFor == null || !Same(hiddenFor, stack) || !copy)
            {
                End();
                hiddenFor = new List<Sign>(stack);
                copy = MakeCopy(sign);

                foreach (Sign o in hiddenFor)
                {
                    foreach (Renderer r in BoardRenderers(o))
                    {
                        if (r.enabled)
                        {
                            r.enabled = false;
                            hidden.Add(r);
                        }
                    }
                }
            }

            // The copy is moved on every call, even when nothing was rebuilt, so it follows
            // changes to the chosen fit.
            s.PendingPose(sign, s.Chosen.Fit, out Vector3 place, out Quaternion rotation);
            copy.transform.SetPositionAndRotation(place, rotation);
        }

        public void End()
        {
            foreach (Renderer r in hidden)
            {
                // Renderers destroyed since they were hidden are skipped.
                if (r)
                {
                    r.enabled = true;
                }
            }

            hidden.Clear();
            hiddenFor = null;

            if (copy)
            {
                Object.Destroy(copy);
            }

            copy = null;
        }

        private static IEnumerable<Renderer> BoardRenderers(Sign o)
        {
            if (!o)
            {
                yield break;
            }

            Transform text = TextRoot(o);

            foreach (Renderer r in o.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers under the text's root are left out, so the text keeps drawing. Without
                // a text root, every renderer counts as board.
                if (!text || !r.transform.IsChildOf(text))
                {
                    yield return r;
                }
            }
        }

        private static Transform TextRoot(Sign o)
        {
            Transform top = o.m_textWidget ? o.m_textWidget.transform : null;

            // Climbs from the text widget to the child directly under the sign. For Sign > Canvas
            // > Text, it returns Canvas, and everything below that child counts as text. If the
            // widget is not under the sign, it returns null.
            while (top && top.parent && top.parent != o.transform)
            {
                top = top.parent;
            }

            return top && top.parent == o.transform ? top : null;
        }

        // a copy of the board's meshes alone, in the sign's own space: the text's
        // subtree left out, no colliders
        private static GameObject MakeCopy(Sign o)
        {
            var holder = new GameObject("SignLinkBoardDouble");
            Transform root = o.transform;
            // The holder takes the sign's position, rotation and world scale, so parts placed in
            // the sign's local space land where the originals are.
            holder.transform.SetPositionAndRotation(root.position, root.rotation);
            holder.transform.localScale = root.lossyScale;

            // LOD0 only: the other levels' meshes would draw over it
            LODGroup lodGroup = o.GetComponentInChildren<LODGroup>();
            LOD[] lods = lodGroup ? lodGroup.GetLODs() : null;
            var lod0 = lods != null && lods.Length > 0 ? new HashSet<Renderer>(lods[0].renderers) : null;

            foreach (Renderer r in BoardRenderers(o))
            {
                // Within the LOD group, only LOD0's renderers are kept; renderers outside the
                // group are kept as they are.
                if (lod0 != null && lodGroup && r.transform.IsChildOf(lodGroup.transform) && !lod0.Contains(r))
                {
                    continue;
                }

                MeshFilter mf = r.GetComponent<MeshFilter>();

                // Only enabled MeshRenderers on active objects with a mesh are copied; other
                // renderer kinds are skipped.
                if (!(r is MeshRenderer) || !mf || !mf.sharedMesh || !r.enabled || !r.gameObject.activeInHierarchy)
                {
                    continue;
                }

                var go = new GameObject(r.name);
                go.transform.SetParent(holder.transform, false);
                go.transform.localPosition = root.InverseTransformPoint(r.transform.position);
                go.transform.localRotation = Quaternion.Inverse(root.rotation) * r.transform.rotation;
                Vector3 partScale = r.transform.lossyScale;
                Vector3 signScale = root.lossyScale;
                // The part's world scale divided by the sign's gives its local scale under the
                // holder: a part at 2 on a sign at 0.5 gets 4, and 4 times 0.5 is 2 again. Safe
                // keeps a near-zero axis from dividing by zero.
                go.transform.localScale = new Vector3(partScale.x / Safe(signScale.x), partScale.y / Safe(signScale.y), partScale.z / Safe(signScale.z));
                go.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                var mr = go.AddComponent<MeshRenderer>();
                // The originals' materials are shared, not copied.
                mr.sharedMaterials = r.sharedMaterials;
                mr.shadowCastingMode = r.shadowCastingMode;
                mr.receiveShadows = r.receiveShadows;
            }

            return holder;
        }

        /// <summary>
        /// Magnitudes below 0.000001 become 1.
        /// </summary>
        private static float Safe(float v) => Mathf.Abs(v) < 0.000001f ? 1f : v;

        private static bool Same(List<Sign> a, List<Sign> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }

            for (int i = 0; i < a.Count; i++)
            {
                // Order matters: the same signs in another order count as a different stack.
                if (a[i] != b[i])
                {
                    return false;
                }
            }

            return true;
        }
    }
}
