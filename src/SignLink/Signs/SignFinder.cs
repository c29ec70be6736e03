using System;
using System.Collections.Generic;
using UnityEngine;

namespace SignLink.Signs
{
    internal static class SignFinder
    {
        /// <summary>Sideways distance within which signs count as one stack.</summary>
        public const float StackRadius = 0.02f;

        /// <summary>Farthest a copy may be along the sign's own forward before it counts as a new sign next to it.</summary>
        public const float StackDepth = 0.25f;

        /// <summary>Largest gap along the forward axis between neighbouring faces of one stack.</summary>
        public const float MaxGap = 0.002f;

        /// <summary>How long a stack's faces get to arrive before it counts as loaded.</summary>
        const float ArriveSeconds = 10f;

        public static ZDO Zdo(Sign s)
        {
            ZNetView nv = s ? s.m_nview : null;
            return nv != null && nv.IsValid() ? nv.GetZDO() : null;
        }

        /// <summary>Stable across clients in a session, not across sessions.</summary>
        public static string Id(Sign s)
        {
            ZDO z = Zdo(s);
            return z == null ? null : z.m_uid.ToString();
        }
        // Registry instead of FindObjectsByType on every lookup. Destroyed objects answer false to `s != null`, so a stale
        // entry is caught on every read, and Seed() adds the live ones when the plugin loads in a running world.
        static readonly HashSet<Sign> registry = new HashSet<Sign>();
        static readonly Dictionary<Sign, float> awoke = new Dictionary<Sign, float>();
        static Sign[] loaded = new Sign[0];
        /// <summary>
        /// Seen values compared against Gone tell a cache when it needs pruning.
        /// </summary>
        public static int Gone { get; private set; } // bumps whenever a registered sign is destroyed
        static int loadedFrame = -1;
        static bool dirty;
        static float fallbackGoneAt; // next bump of Gone while the registry patch is off

        public static void Register(Sign s)
        {
            if (!s) return;
            registry.Add(s);
            // Arrival time, for IsLoaded's grace period.
            awoke[s] = Time.unscaledTime;
            dirty = true;
        }

        public static void Seed()
        {
            if (!Plugin.Patched(typeof(Patches.SignRegistryPatch))) return;
            foreach (Sign s in UnityEngine.Object.FindObjectsByType<Sign>(FindObjectsSortMode.None))
                if (s && registry.Add(s))
                {
                    // Signs found by Seed were there before the plugin, so an early time keeps
                    // them out of IsLoaded's grace period.
                    awoke[s] = -1000f;
                    dirty = true;
                }
        }

        public static Sign[] Loaded()
        {
            Sweep();
            // Without the registry patch: full scene scan.
            if (!Plugin.Patched(typeof(Patches.SignRegistryPatch)))
                return UnityEngine.Object.FindObjectsByType<Sign>(FindObjectsSortMode.None);
            return loaded;
        }

        static void Sweep()
        {
            if (!Plugin.Patched(typeof(Patches.SignRegistryPatch)))
            {
                // Without the registry nothing reports removals: bump Gone every 2 s so caches still get pruned.
                if (Time.unscaledTime >= fallbackGoneAt) { fallbackGoneAt = Time.unscaledTime + 2f; Gone++; }
                return;
            }
            // The registry is swept at most once per frame unless a sign was added since.
            if (Time.frameCount == loadedFrame && !dirty) return;
            loadedFrame = Time.frameCount;
            // Unity's overloaded bool test turns false for destroyed signs, so this removes them.
            int removed = registry.RemoveWhere(s => !s);
            if (removed > 0)
            {
                Gone++;
                foreach (Sign s in new List<Sign>(awoke.Keys)) if (!s) awoke.Remove(s);
            }
            // The array is rebuilt only on change, so callers of Loaded share one array between
            // changes.
            if (removed > 0 || dirty || loaded.Length != registry.Count)
            {
                loaded = new Sign[registry.Count];
                registry.CopyTo(loaded);
                dirty = false;
            }
        }

        /// <summary>Keeps a Sign-keyed cache from holding destroyed signs, which otherwise pile up until Clear().</summary>
        public static void Prune<T>(Dictionary<Sign, T> cache, ref int seen)
        {
            Sweep(); // signs destroyed in bulk must bump the counter this prune reads
            // Only walk the cache when some sign was destroyed since the last prune.
            if (seen == Gone) return;
            seen = Gone;
            List<Sign> dead = null;
            foreach (Sign s in cache.Keys) if (!s) (dead ?? (dead = new List<Sign>())).Add(s);
            if (dead != null) foreach (Sign s in dead) cache.Remove(s);
        }

        public static Dictionary<string, Sign> ById()
        {
            Dictionary<string, Sign> map = new Dictionary<string, Sign>();
            // Duplicate ids keep the last sign seen.
            foreach (Sign s in Loaded()) { string id = Id(s); if (id != null) map[id] = s; }
            return map;
        }

        public static Sign Find(string id)
        {
            if (!ById().TryGetValue(id, out Sign s))
                throw new ArgumentException("no loaded sign with id " + id + " (ids change every session: list /signs again)");
            return s;
        }

        /// <summary>The head of the stack the player looks at: the vanilla hover object.</summary>
        public static Sign Hovered()
        {
            Player p = Player.m_localPlayer;
            GameObject hit = p ? p.GetHoverObject() : null;
            Sign s = hit ? hit.GetComponentInParent<Sign>() : null;
            if (!s) return null;
            var stack = Stack(s);
            return stack.Count > 0 ? stack[0] : s;
        }

        public static List<Sign> Stack(Sign s) { return Stack(s, Loaded()); }

        /// <summary>The top copy of s's stack, or s itself when it has none.</summary>
        public static Sign Root(Sign s)
        {
            var st = Stack(s);
            return st.Count > 0 ? st[0] : s;
        }

        /// <summary>
        /// Every stack among signs, each built only from the signs in the neighbouring position cells, so the work stays
        /// with the signs actually standing together. seed picks the anchors (all when null).
        /// </summary>
        public static List<List<Sign>> Stacks(List<Sign> signs, Func<Sign, bool> seed = null)
        {
            var cells = new Dictionary<Vector3Int, List<Sign>>();
            foreach (var s in signs)
            {
                // Cells are 1 m cubes; the 3x3x3 block around a sign covers the 0.25 m depth and
                // 0.02 m radius of a stack.
                Vector3Int cell = Vector3Int.FloorToInt(s.transform.position);
                List<Sign> inCell;
                if (!cells.TryGetValue(cell, out inCell)) cells[cell] = inCell = new List<Sign>();
                inCell.Add(s); // the caller's order survives: each Stack sorts its own list by depth
            }
            var result = new List<List<Sign>>();
            var got = new HashSet<Sign>();
            var near = new List<Sign>();
            foreach (var s in signs)
            {
                // A sign already placed in a stack never anchors another, so each sign lands in
                // one stack.
                if (got.Contains(s)) continue; // one stack per sign
                if (seed != null && !seed(s)) continue;
                near.Clear();
                Vector3Int c = Vector3Int.FloorToInt(s.transform.position);
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            List<Sign> inCell;
                            if (cells.TryGetValue(c + new Vector3Int(dx, dy, dz), out inCell)) near.AddRange(inCell);
                        }
                var stack = Stack(s, near);
                // An anchor without a ZDO still forms a stack of itself.
                if (stack.Count == 0) stack = new List<Sign> { s };
                foreach (var m in stack) got.Add(m);
                result.Add(stack);
            }
            return result;
        }

        /// <summary>
        /// s's stack among the given signs: same prefab and rotation, close enough sideways and along the forward axis,
        /// ordered by depth and chained without larger gaps than MaxGap.
        /// </summary>
        public static List<Sign> Stack(Sign s, IList<Sign> among)
        {
            var stack = new List<Sign>();
            ZDO zdo = Zdo(s);
            if (zdo == null) return stack;
            Transform t = s.transform;
            int prefab = zdo.GetPrefab();
            var byDepth = new List<KeyValuePair<float, Sign>>();
            foreach (Sign other in among)
            {
                ZDO z = other ? Zdo(other) : null;
                if (z == null || z.GetPrefab() != prefab) continue;
                // Faces must be turned less than 1 degree from each other.
                if (Quaternion.Angle(other.transform.rotation, t.rotation) >= 1f) continue;
                Vector3 d = other.transform.position - t.position;
                float depth = Vector3.Dot(d, t.forward);
                if (Mathf.Abs(depth) >= StackDepth) continue;
                if ((d - depth * t.forward).magnitude < StackRadius) byDepth.Add(new KeyValuePair<float, Sign>(depth, other));
            }
            byDepth.Sort((a, b) => a.Key.CompareTo(b.Key));
            int self = byDepth.FindIndex(e => ReferenceEquals(e.Value, s));
            // The anchor itself fails the filters when it lies outside among, so it stands alone.
            if (self < 0) return new List<Sign> { s };
            float[] depths = new float[byDepth.Count];
            for (int i = 0; i < depths.Length; i++) depths[i] = byDepth[i].Key;
            // Chain keeps only faces linked to the anchor by gaps up to MaxGap, so a face 0.1 m
            // off is not part of it.
            foreach (int i in StackMath.Chain(depths, self, MaxGap)) stack.Add(byDepth[i].Value);
            return stack;
        }

        /// <summary>
        /// A sign outside the stack standing at pos with rotation rot: same prefab, same rotation, within the stack's
        /// sideways radius and depth.
        /// </summary>
        public static Sign Intruder(List<Sign> stack, Vector3 pos, Quaternion rot)
        {
            ZDO head = Zdo(stack.Count > 0 ? stack[0] : null);
            if (head == null) return null;
            int prefab = head.GetPrefab();
            Vector3 fwd = rot * Vector3.forward;
            foreach (Sign s in Loaded())
            {
                if (!s || stack.Contains(s)) continue;
                ZDO z = Zdo(s);
                if (z == null || z.GetPrefab() != prefab) continue;
                if (Quaternion.Angle(s.transform.rotation, rot) >= 1f) continue;
                Vector3 d = s.transform.position - pos;
                float depth = Vector3.Dot(d, fwd);
                if (Mathf.Abs(depth) >= StackDepth) continue;
                if ((d - depth * fwd).magnitude < StackRadius) return s;
            }
            return null;
        }

        public static void RequireLoaded(Sign s)
        {
            if (!IsLoaded(s))
                throw new InvalidOperationException("the sign's stack is still loading (its copies arrive one by one): try again in a moment");
        }

        /// <summary>
        /// False while faces of s's stack may still be arriving: a copy stack or a stack short of its saved count that got a
        /// face recently, or a ZDO of the same prefab near the head that has no instance yet.
        /// </summary>
        public static bool IsLoaded(Sign s)
        {
            ZDO zdo = Zdo(s);
            // Without a world or ZDO there is nothing to wait for, so the sign counts as loaded.
            if (zdo == null || ZDOMan.instance == null || !ZNetScene.instance || ZoneSystem.instance == null) return true;
            List<Sign> stack = Stack(s);
            Sign head = stack.Count > 0 ? stack[0] : s;
            ZDO headZdo = Zdo(head);
            int count = headZdo != null ? headZdo.GetInt(CountKey) : 0;
            // A head flagged as a copy suggests the real head has not arrived yet, so wait 10 s
            // after the last face.
            if (headZdo != null && headZdo.GetInt(SignBuilder.CopyKey) != 0)
            {
                float last = 0f;
                foreach (Sign f in stack)
                {
                    float at;
                    if (awoke.TryGetValue(f, out at)) last = Mathf.Max(last, at);
                }
                if (Time.unscaledTime - last < ArriveSeconds) return false;
            }
            // Example: saved count 5 with 3 faces present stays not loaded until 10 s after the
            // newest face arrived.
            if (count > 0 && stack.Count < count)
            {
                float last = 0f;
                foreach (Sign f in stack)
                {
                    float at;
                    if (awoke.TryGetValue(f, out at)) last = Mathf.Max(last, at);
                }
                if (Time.unscaledTime - last < ArriveSeconds) return false;
            }
            // The zones around the head, sampled at four corners.
            Vector3 pos = head.transform.position;
            var zones = new List<Vector2s>(4);
            for (int i = 0; i < 4; i++)
            {
                // Corners 0.3 m away catch heads near a zone border, whose faces may sit in the
                // next zone.
                Vector2s zone = ZoneSystem.GetZone(pos + new Vector3((i & 1) == 0 ? -0.3f : 0.3f, 0f, (i & 2) == 0 ? -0.3f : 0.3f));
                if (!zones.Contains(zone)) zones.Add(zone);
            }
            near.Clear();
            foreach (Vector2s zone in zones)
                ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(0, 0, false), near, null);
            int prefab = zdo.GetPrefab();
            bool ready = true;
            foreach (ZDO z in near)
            {
                if (z.GetPrefab() != prefab) continue;
                // 0.09 is 0.3 squared: only ZDOs within 0.3 m of the head count.
                if ((z.GetPosition() - pos).sqrMagnitude >= 0.09f) continue;
                // A ZDO outside the active area will get no instance, so it is not waited for.
                if (ZNetScene.instance.FindInstance(z) != null || ZNetScene.instance.OutsideActiveArea(z.GetPosition())) continue;
                ready = false;
                break;
            }
            near.Clear();
            return ready;
        }

        /// <summary>The number of faces a stack had when its content was last set, kept on its head's ZDO.</summary>
        public static readonly int CountKey = "signlink_count".GetStableHashCode();

        /// <summary>Reused buffer for IsLoaded's sector lookup.</summary>
        static readonly List<ZDO> near = new List<ZDO>();
    }
}
