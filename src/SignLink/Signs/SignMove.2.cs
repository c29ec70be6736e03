using System;
using System.Collections.Generic;
using HarmonyLib;
using SignLink.Patches;
using UnityEngine;

namespace SignLink.Signs
{
    /// <summary>
    /// Moving a sign. The sign owns its nudge: a total shift from its build
    /// spot (clamped like the other tools), stored on it as two keys, so a
    /// moved sign stays moved for everyone and after a restart. A sign may
    /// carry more than one identical sign joined across it; they move as one,
    /// and a text on one of them follows. The ownership model, copies joined
    /// into one, the clamp and the between-stroke handling are common with the
    /// others; see <see cref="SignBuilder"/>. A shift that would leave the
    /// boards without support is refused the way they behave there, counted by
    /// the game's own rules.
    /// </summary>
    internal static class SignMove
    {
        /// <summary>How far a sign may be shifted from its build spot.</summary>
        public const float MaxM = 5f;

        /// <summary>
        /// Follow, and the weighing in Step, run at most twice a second.
        /// </summary>
        private const float FollowEvery = 0.5f;

        /// <summary>The key the nudge of this sign and its copies is stored under.</summary>
        public static readonly int NudgeKey = "signlink_nudge".GetStableHashCode();

        /// <summary>The key of the angle a sign is turned from its build angle, in degrees.</summary>
        public static readonly int TurnKey = "signlink_turned".GetStableHashCode();

        private static List<Sign> pending;
        private static Vector3 pendingDelta;
        private static float pendingTurn;
        private static float nextFollow;
        private static float nextScan;
        private static string unheld;
        private static int seenGone;

        /// <summary>
        /// The nudge a sign has: its build spot, shifted by what has been
        /// written since, including the open stroke. Turned in
        /// <see cref="Turned"/>.
        /// </summary>
        public static Vector3 Moved(Sign root)
        {
            ZDO zdo = SignFinder.Zdo(root);
            Vector3 saved = zdo != null ? zdo.GetVec3(NudgeKey, Vector3.zero) : Vector3.zero;
            // The open stroke's delta counts only for the stack it belongs to. Any other sign gets
            // its saved nudge alone, so two stacks never share one stroke's change.
            return pending != null && pending.Contains(root) ? saved + pendingDelta : saved;
        }

        /// <summary>The change of the open stroke alone; zero when there is none.</summary>
        public static Vector3 Pending(Sign root)
        {
            return pending != null && pending.Contains(root) ? pendingDelta : Vector3.zero;
        }

        /// <summary>The change of angle of the open stroke, in degrees; zero when there is none.</summary>
        public static float PendingTurn(Sign root)
        {
            return pending != null && pending.Contains(root) ? pendingTurn : 0f;
        }

        /// <summary>The angle a sign is turned from its build angle, in degrees.</summary>
        public static float Turned(Sign root)
        {
            ZDO zdo = SignFinder.Zdo(root);
            float saved = zdo != null ? zdo.GetFloat(TurnKey, 0f) : 0f;
            if (pending != null && pending.Contains(root)) saved += pendingTurn;
            // DeltaAngle keeps the sum in (-180, 180]. For example, a saved 350 plus a pending 20
            // reads as 10, and a saved 350 alone reads as -10.
            return Mathf.DeltaAngle(0f, saved);
        }

        /// <summary>
        /// Turns the sign and all its copies about the vertical at the spot
        /// they were built at. Gathers into the open stroke with every other
        /// change of angle, so the whole change of the move lands as one
        /// angle. Throws a message if the sign is gone.
        /// </summary>
        public static void Turn(List<Sign> stack, float degrees, Sign any = null)
        {
            Sign root = stack.Count > 0 ? stack[0] : any;
            if (root == null || SignFinder.Zdo(root) == null) throw new InvalidOperationException("the sign is gone (unloaded or removed)");
            // A near-zero turn returns before the open stroke of another stack is written, so it
            // never forces a write.
            if (Mathf.Abs(degrees) < 0.0001f) return;
            // A turn of another stack first writes the open stroke of the current one. That write
            // may throw, and then nothing of this turn happens.
            if (pending != null && !Same(pending, stack)) Write();
            SignText.RequireEdit(root);
            SignBuilder.Guard();
            SignFinder.RequireLoaded(root);
            var q = Quaternion.AngleAxis(degrees, Vector3.up);
            string why;
            // When the step-wear patch paces the stroke, support is not checked before the step.
            // Weigh reads it afterwards, and Write refuses the stroke if it is unheld.
            if (!Paces && !Holds(root, stack, Vector3.zero, q, out why))
                throw new InvalidOperationException(why);
            // The spot is checked at the same position with the new rotation, because a turn
            // happens about the root and does not move the root itself.
            RequireSpot(stack, root.transform.position, q * root.transform.rotation);
            Vector3 at = root.transform.position;
            foreach (Sign s in stack)
            {
                if (!s) continue;
                // Each copy's offset from the root is turned with it, so the stack stays in the
                // same arrangement around the root.
                s.transform.position = at + q * (s.transform.position - at);
                s.transform.rotation = q * s.transform.rotation;
                Moving(s);
            }
            Begin(stack);
            pendingTurn += degrees;
            Weigh(root, stack);
        }

        /// <summary>
        /// Whether the step-wear patch is applied and switched on: then the
        /// support is weighed along the stroke and checked when it is written,
        /// instead of before each step.
        /// </summary>
        private static bool Paces { get { return Plugin.Patched(typeof(StepWearPatch)) && !StepWearPatch.Off; } }

        /// <summary>Marks a sign as translated this stroke and stops the game settling it back.</summary>
        private static void Moving(Sign s)
        {
            // Every translated sign is recorded, so Stopped can release its settling pause when
            // the stroke ends.
            moving.Add(s);
            WearNTear wear = s.GetComponent<WearNTear>();
            if (wear) paused.Add(wear);
        }

        /// <summary>Clears the translated marks, the support intercepts and the held note.</summary>
        private static void Stopped() { moving.Clear(); paused.Clear(); unheld = null; }

        /// <summary>A sign whose settling is paused for the stroke that has it in hand.</summary>
        public static bool Paused(WearNTear wear) { return paused.Count > 0 && paused.Contains(wear); }

        /// <summary>The reason the open stroke holds nothing, for this sign's stroke; null when it is held.</summary>
        public static string Unheld(Sign root) { return pending != null && root && pending.Contains(root) ? unheld : null; }

        /// <summary>Whether the open stroke holds nothing.</summary>
        public static bool AnyUnheld { get { return pending != null && unheld != null; } }

        /// <summary>
        /// Reads whether the stroke keeps up. Remembers the reason when it
        /// doesn't; the patched settling prop carries the stroke meanwhile.
        /// </summary>
        private static void Weigh(Sign root, List<Sign> stack)
        {
            // The reason is cleared first, so a stroke that has stopped being paced or measured
            // reads as held.
            unheld = null;
            if (!Paces) return;
            WearNTear wear = root.GetComponent<WearNTear>();
            ZDO zdo = SignFinder.Zdo(root);
            // A piece without support wear is never refused here, and any earlier reason has
            // already been cleared.
            if (!wear || !wear.m_noSupportWear || zdo == null) return;
            try
            {
                var own = new HashSet<Collider>();
                foreach (Sign s in stack) if (s) own.UnionWith(s.GetComponentsInChildren<Collider>(true));
                Transform tr = root.transform;
                float least = wear.GetMinSupport();
                // This is the support at the written pose. The shift and turn back from where the
                // root now stands to where its document says it stands give the "before" side of
                // the comparison.
                float before = SupportAt(root, wear, own, zdo.GetPosition() - tr.position, zdo.GetRotation() * Quaternion.Inverse(tr.rotation), false);
                float after = SupportAt(root, wear, own, Vector3.zero, Quaternion.identity, false);
                if (SupportMath.Refuse(before, after, least)) unheld = Weak(after, least);
            }
            catch (Exception e) { unheld = "it could not be weighed: " + e.Message; }
        }

        /// <summary>Says whether what holds the signs holds none at all, or holds them less than they need.</summary>
        private static string Weak(float after, float least)
        {
            return after <= 0f ? "nothing holds it there"
                : string.Format("too weak there ({0:0} of {1:0})", after, least);
        }

        /// <summary>True when the message says the hold did not keep up (as opposed to another refusal of the game).</summary>
        public static bool WeakReason(string why)
        {
            return why != null && (why.StartsWith("nothing holds it", StringComparison.Ordinal)
                || why.StartsWith("too weak there", StringComparison.Ordinal));
        }

        private static void Begin(List<Sign> stack)
        {
            // A stroke already open keeps its totals. Only the first step of a stroke starts from
            // zero.
            if (pending != null) return;
            pending = stack;
            pendingDelta = Vector3.zero;
            pendingTurn = 0f;
        }

        /// <summary>
        /// Shifts the sign and all its copies by this much, clamped to
        /// <see cref="MaxM"/> metres from where they were built. Throws a
        /// message if the sign is gone, another sign joins where it is going,
        /// the ward denies it, or the game allows building there no more. If
        /// the stack is not the one already moving, the move of that one is
        /// written first.
        /// </summary>
        public static void Nudge(Sign any, Vector3 delta)
        {
            Nudge(SignFinder.Stack(any), delta, any);
        }

        /// <summary>
        /// Shifts a stack of signs by this much, in steps that make one move.
        /// The clamp, the support, the ward and the spot are checked before
        /// anything moves.
        /// </summary>
        public static void Nudge(List<Sign> stack, Vector3 delta, Sign any = null)
        {
            Sign root = stack.Count > 0 ? stack[0] : any;
            if (root == null || SignFinder.Zdo(root) == null) throw new InvalidOperationException("the sign is gone (unloaded or removed)");
            if (pending != null && !Same(pending, stack)) Write();
            SignText.RequireEdit(root);
            SignBuilder.Guard();
            SignFinder.RequireLoaded(root);
            Vector3 saved = Moved(root);
            Vector3 next = saved + delta;
            // No step may walk a sign further out beyond the clamp: a sign
            // already beyond it may still step back toward its build spot.
            if (next.magnitude > MaxM + 0.0001f && next.magnitude > saved.magnitude + 0.0001f)
                throw new InvalidOperationException(string.Format("at most {0:0} m from where it was built", MaxM));
            string why;
            if (!Paces && !Holds(root, stack, delta, Quaternion.identity, out why))
                throw new InvalidOperationException(why);
            // Only the root's new position is checked against wards, not each copy's.
            if (!PrivateArea.CheckAccess(root.transform.position + delta, 0f, false, false))
                throw new InvalidOperationException("a ward you have no access to protects that spot");
            RequireSpot(stack, root.transform.position + delta, root.transform.rotation);
            foreach (Sign s in stack)
            {
                if (!s) continue;
                s.transform.position += delta;
                Moving(s);
            }
            Begin(stack);
            pendingDelta += delta;
            Weigh(root, stack);
        }

        /// <summary>
        /// Where the stack's members would stand together at the given spot and
        /// turn: the game treats them as one sign, so they may not share one
        /// with another sign, and may not go where the build mode allows no
        /// building.
        /// </summary>
        internal static void RequireSpot(List<Sign> stack, Vector3 pos, Quaternion rot)
        {
            if (Location.IsInsideNoBuildLocation(pos))
                throw new InvalidOperationException("the game allows no building there");
            if (SignFinder.Intruder(stack, pos, rot))
                throw new InvalidOperationException("another sign stands there: it would join this sign's copies (move it a little further)");
        }

        /// <summary>
        /// Whether a sign standing by what has been written before the open
        /// stroke, at the position <paramref name="delta"/> away from it, at the
        /// angle <paramref name="q"/>, would still carry its game support: this
        /// one and its copies as one (between them, underneath the others'),
        /// with the boards' supports, the ground's and the seam's, counted by
        /// the game's own rules: fresh values for a sign waiting to be applied,
        /// theirs for the ones already applied.
        /// </summary>
        internal static bool Holds(Sign root, List<Sign> stack, Vector3 delta, Quaternion q, out string why, bool remade = false)
        {
            why = null;
            WearNTear wear = root.GetComponent<WearNTear>();
            if (!wear || !wear.m_noSupportWear) return true;
            var own = new HashSet<Collider>();
            foreach (Sign s in stack) if (s) own.UnionWith(s.GetComponentsInChildren<Collider>(true));
            float least = wear.GetMinSupport();
            float before = SupportAt(root, wear, own, Vector3.zero, Quaternion.identity, false);
            float after = SupportAt(root, wear, own, delta, q, false);
            if (SupportMath.Refuse(before, after, least))
            {
                why = Weak(after, least);
                return false;
            }
            // The remade flag skips this second reading for signs whose shell has already been
            // rebuilt.
            if (wear.m_bounds != null && !remade)
            {
                // Until the change is written and the shell remade, the
                // other translated signs still stand at their built spot,
                // read by the game's own measure: what they will stand
                // at instead adds to the load, so a change that would
                // break them is refused before anything is written.
                float holdsNow = SupportAt(root, wear, own, Vector3.zero, Quaternion.identity, true);
                float afterNow = SupportAt(root, wear, own, delta, q, true);
                if (SupportMath.Refuse(holdsNow, afterNow, least))
                {
                    why = string.Format("too weakly held there until the move is applied ({0:0} of the {1:0} it needs, as the game counts it): ", afterNow, least)
                        + "apply the steps so far first";
                    return false;
                }
            }
            return true;
        }

        // What holds the signs at the place they would be at, shifted by the
        // delta and turned by the angle given about their spot: the boxes of
        // the shell (as the game recorded them when seen, else the signs' own
        // colliders grown as a rebuilt shell grows them) are overlapped against
        // the support layers. The ground, or a piece that does not wear, holds
        // fully; supporting pieces are counted by the game's own rules.
        private static float SupportAt(Sign root, WearNTear wear, HashSet<Collider> own, Vector3 delta, Quaternion q, bool seen)
        {
            Vector3 at = root.transform.position;
            var boxes = new List<KeyValuePair<Vector3, Vector3>>();
            var rotations = new List<Quaternion>();
            if (seen)
            {
                foreach (WearNTear.BoundData b in wear.m_bounds)
                {
                    boxes.Add(new KeyValuePair<Vector3, Vector3>(b.m_pos, b.m_size));
                    rotations.Add(b.m_rot);
                }
            }
            else
            {
                foreach (Collider col in root.GetComponentsInChildren<Collider>(true))
                {
                    // Trigger and rigidbody colliders are left out, the same as on the supporter
                    // side.
                    if (col.isTrigger || col.attachedRigidbody != null) continue;
                    Quaternion cq;
                    Vector3 ctr, full;
                    if (col is BoxCollider box)
                    {
                        cq = box.transform.rotation;
                        ctr = box.transform.position + box.transform.TransformVector(box.center);
                        full = Vector3.Scale(box.transform.lossyScale, box.size);
                    }
                    else
                    {
                        cq = Quaternion.identity;
                        ctr = col.bounds.center;
                        full = col.bounds.size;
                    }
                    // The rebuilt shell grows the box by 0.3, and its value is
                    // counted at that size.
                    boxes.Add(new KeyValuePair<Vector3, Vector3>(at + q * (ctr - at) + delta, (full + Vector3.one * 0.3f) * 0.5f));
                    rotations.Add(q * cq);
                }
            }
            // The centre of mass moves the same way as the boxes, so distances are measured from
            // where the sign would be.
            Vector3 center = at + q * (wear.GetCOM() - at) + delta;
            {
            float maxSupport, horizontalLoss, verticalLoss;
            wear.GetMaterialProperties(out maxSupport, out _, out horizontalLoss, out verticalLoss);
            // The game supports only what stands on these layers.
            if (supportMask == 0) supportMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
            // The game's own ray mask is used once it is set. Until then, the same layers are
            // named here.
            int mask = WearNTear.s_rayMask != 0 ? WearNTear.s_rayMask : supportMask;
            int terrain = LayerMask.NameToLayer("terrain");
            var supporters = new List<SupportMath.Supporter>();
            for (int i = 0; i < boxes.Count; i++)
            {
                int n = Physics.OverlapBoxNonAlloc(boxes[i].Key, boxes[i].Value, supportHits, rotations[i], mask);
                for (int j = 0; j < n; j++)
                {
                    Collider hit = supportHits[j];
                    if (!hit.attachedRigidbody && !hit.isTrigger && !own.Contains(hit))
                    {
                        // Ground, or any collider without a WearNTear, ends the count at once with
                        // full support, whatever else overlaps.
                        if (hit.gameObject.layer == terrain) return maxSupport;
                        WearNTear hitWear = hit.GetComponentInParent<WearNTear>();
                        if (hitWear == null) return maxSupport;
                        if (hitWear.m_supports)
                        {
                            // Adding 0.1 keeps the distance above zero when both centres coincide.
                            float dist = Vector3.Distance(center, hitWear.GetCOM()) + 0.1f;
                            float dist2 = Vector3.Distance(center, hitWear.transform.position) + 0.1f;
                            // The nearer of the supporter's centre of mass and its pivot is used,
                            // unless the sign forces the centre-of-mass reading.
                            if (dist2 < dist && !wear.m_forceCorrectCOMCalculation) dist = dist2;
                            Vector3 supP = WearNTear.FindSupportPoint(center, hitWear, hit) - center;
                            supporters.Add(new SupportMath.Supporter { Support = hitWear.GetSupport(), Distance = dist, Px = supP.x, Py = supP.y, Pz = supP.z });
                        }
                    }
                }
            }
            return (float)SupportMath.Support(supporters, maxSupport, horizontalLoss, verticalLoss);
            }
        }
        // Room for the hits of one box query.
        private static readonly Collider[] supportHits = new Collider[256];
        private static int supportMask;

        /// <summary>
        /// Runs every half second: checks what was written a moment ago,
        /// weighs the open stroke, and shifts the known signs whose ZDO says
        /// they have been moved onto their new spot (the last skipped
        /// single-player).
        /// </summary>
        public static void Step(float now)
        {
            // Verify runs before the half-second throttle, so it fires on the first call after its
            // two seconds are up.
            if (verify != null && now >= verifyAt) Verify();
            if (now < nextFollow) return;
            nextFollow = now + FollowEvery;
            // Reads the open change again: what holds it may have changed
            // since it was allowed. A stroke whose signs are gone is put back.
            if (pending != null && pending.Count > 0 && pending[0] && SignFinder.Zdo(pending[0]) != null)
            {
                try { Weigh(pending[0], pending); }
                catch (Exception e) { Plugin.Log.LogDebug("weighing the steps not applied: " + e.Message); }
            }
            else if (pending != null && (pending.Count == 0 || !pending[0])) Revert();
            Follow(now);
        }

        // What was written is checked a moment later against a writer that
        // beat it with another position or angle: while this client still owns
        // the document, the written pose is claimed and written again.
        private const float VerifyAfter = 2f;
        private static List<KeyValuePair<Sign, Pose>> verify;
        private static float verifyAt;

        private static void Verify()
        {
            var checks = verify;
            // The list is taken and cleared first, so each write is verified once, and a Write
            // made during this loop starts a fresh list.
            verify = null;
            int lost = 0;
            foreach (KeyValuePair<Sign, Pose> check in checks)
            {
                Sign root = check.Key;
                ZDO zdo = root ? SignFinder.Zdo(root) : null;
                if (zdo == null) continue;
                // A squared distance of 1e-8 means positions count as differing beyond 0.0001 m.
                bool position = (zdo.GetPosition() - check.Value.position).sqrMagnitude > 1e-8f;
                bool rotation = Quaternion.Angle(zdo.GetRotation(), check.Value.rotation) > 0.05f;
                if (!position && !rotation) continue;
                // A pose beaten by another writer is only restored while this client still owns
                // the document, so it never takes back ownership it has already lost.
                if (!zdo.IsOwner()) continue;
                root.m_nview.ClaimOwnership();
                zdo.SetPosition(check.Value.position);
                // The rotation is set only when it differs, but the transform always takes the
                // full written pose.
                if (rotation) zdo.SetRotation(check.Value.rotation);
                root.transform.SetPositionAndRotation(check.Value.position, check.Value.rotation);
                lost++;
            }
            if (lost > 0) Plugin.Log.LogDebug(string.Format("{0} sign(s) lost their move to another writer: written again", lost));
        }

        /// <summary>
        /// Carries the open move into the documents of the stack and the
        /// nudge and turn keys of its first sign, then ends it. Without an
        /// open one, nothing happens. Throws a message if the signs would no
        /// longer be held where they stand.
        /// </summary>
        public static void Write()
        {
            if (pending == null) return;
            // The open move is weighed once more: what holds it may have
            // changed since the last reading.
            if (Paces && pending.Count > 0 && pending[0]) Weigh(pending[0], pending);
            // A refusal throws before any state is cleared, so the stroke stays open and can still
            // be adjusted or reverted.
            if (unheld != null) throw new InvalidOperationException("no support: " + unheld);
            List<Sign> stack = pending;
            Vector3 delta = pendingDelta;
            float turn = pendingTurn;
            // The open state is cleared before the documents are written, so Moved and Turned read
            // only saved values afterwards.
            pending = null;
            pendingDelta = Vector3.zero;
            pendingTurn = 0f;
            // The paused signs settle again from here on, against the boxes remade below.
            Stopped();
            verify = new List<KeyValuePair<Sign, Pose>>(stack.Count);
            // Verification uses unscaled time, so a paused or slowed game still checks two seconds
            // later.
            verifyAt = Time.unscaledTime + VerifyAfter;
            foreach (Sign s in stack)
            {
                ZDO zdo = SignFinder.Zdo(s);
                if (zdo == null) continue;
                s.m_nview.ClaimOwnership();
                zdo.SetPosition(s.transform.position);
                // The rotation is written only for a stroke that turned, so a pure shift leaves
                // each saved rotation untouched.
                if (Mathf.Abs(turn) > 0.0001f) zdo.SetRotation(s.transform.rotation);
                verify.Add(new KeyValuePair<Sign, Pose>(s, new Pose(s.transform.position, s.transform.rotation)));
            }
            // The collider boxes are remade, so what the game checks later
            // are the boxes where the signs now stand.
            Rebox(stack);
            Sign head = stack.Count > 0 ? stack[0] : null;
            ZDO headZdo = SignFinder.Zdo(head);
            if (headZdo == null) return;
            // The nudge and turn totals live only on the first sign of the stack. For example, a
            // saved (1,0,0) plus a stroke of (0.5,0,0) is stored as (1.5,0,0).
            headZdo.Set(NudgeKey, headZdo.GetVec3(NudgeKey, Vector3.zero) + delta);
            // The stored turn is kept in (-180, 180] as well. For example, a saved 170 plus a turn
            // of 30 is stored as -160.
            if (Mathf.Abs(turn) > 0.0001f) headZdo.Set(TurnKey, Mathf.DeltaAngle(0f, headZdo.GetFloat(TurnKey, 0f) + turn));
            SignPose.MoveBase(head, delta, turn);
        }

        /// <summary>True while the open stroke is of these signs.</summary>
        public static bool HasPending(Sign root)
        {
            return pending != null && root && pending.Contains(root);
        }

        /// <summary>Clears the open move, puts every sign of it back where its document says and remakes the collider boxes.</summary>
        public static void Revert()
        {
            if (pending == null) return;
            List<Sign> stack = pending;
            pending = null;
            pendingDelta = Vector3.zero;
            pendingTurn = 0f;
            Stopped();
            foreach (Sign s in stack)
            {
                ZDO zdo = s ? SignFinder.Zdo(s) : null;
                if (zdo != null) s.transform.SetPositionAndRotation(zdo.GetPosition(), zdo.GetRotation());
            }
            Rebox(stack);
        }

        /// <summary>Remakes the collider boxes of a stack, so they are counted where the signs stand.</summary>
        private static void Rebox(List<Sign> stack)
        {
            foreach (Sign s in stack) Rebox(s);
        }

        /// <summary>Remakes the collider boxes of a sign, so they are counted where the sign stands.</summary>
        private static void Rebox(Sign s)
        {
            WearNTear wear = s ? s.GetComponent<WearNTear>() : null;
            // Clearing the collider list makes the game gather the boxes again where the sign now
            // stands.
            if (wear) wear.m_colliders = null;
        }

        /// <summary>Carries an open move of the stack the sign stands in into the documents first, so a text after a move belongs to the signs where they stand.</summary>
        public static void WriteFor(Sign any)
        {
            if (pending == null || !any) return;
            if (pending.Contains(any) || pending.Contains(SignFinder.Root(any))) Write();
        }

        /// <summary>
        /// Puts back an open move if it holds any of the given signs: done
        /// before the signs go.
        /// </summary>
        public static void Drop(ICollection<Sign> signs)
        {
            if (pending == null || signs == null) return;
            foreach (Sign s in signs) if (pending.Contains(s)) { Revert(); return; }
        }

        /// <summary>
        /// Puts the open move back when the sign is not one of its stack (the
        /// sign looked at instead): a move written under another sign would land
        /// on a stack the rest have left.
        /// </summary>
        public static void RevertUnless(Sign any)
        {
            // A null or destroyed sign always reverts the open stroke.
            if (pending == null || (any && (pending.Contains(any) || pending.Contains(SignFinder.Root(any))))) return;
            Revert();
        }

        private static bool Moved(ZDO zdo)
        {
            // A NaN default tells a missing key apart from a stored zero, so a sign moved back to
            // its build spot still counts as moved.
            return !float.IsNaN(zdo.GetVec3(NudgeKey, NaNVector).x) || !float.IsNaN(zdo.GetFloat(TurnKey, float.NaN));
        }

        private static bool Same(List<Sign> a, List<Sign> b)
        {
            if (a.Count != b.Count) return false;
            // Stacks match only when they hold the same signs in the same order, so a reordered
            // stack counts as a different one and writes the open stroke first.
            for (int i = 0; i < a.Count; i++) if (!ReferenceEquals(a[i], b[i])) return false;
            return true;
        }

        /// <summary>
        /// Keeps the known signs that carry a mark or a move at the positions
        /// and angles their documents say, remaking their collider boxes when
        /// they change. Only while other peers are connected.
        /// </summary>
        private static void Follow(float now)
        {
            // With no peers, there is no other writer to follow, so single-player skips this step.
            if (!ZNet.instance || ZNet.instance.GetPeers().Count == 0) return;
            if (now >= nextScan)
            {
                // The loaded signs are listed again only every two seconds. Between scans, the
                // cached array is walked.
                nextScan = now + 2f;
                known = SignFinder.Loaded();
                // Entries of destroyed signs clear here too.
                SignFinder.Prune(seen, ref seenGone);
                // Past 4000 entries the revision cache is emptied, so every sign is read again on
                // the next pass.
                if (seen.Count > 4000) seen.Clear();
            }
            foreach (Sign s in known)
            {
                if (!s) continue;
                // A sign moved locally in the open stroke is skipped, so its document's older pose
                // does not pull it back.
                if (moving.Contains(s)) continue;
                ZDO zdo = SignFinder.Zdo(s);
                if (zdo == null) continue;
                if (!SignMarks.IsSignLinks(zdo) && !Moved(zdo)) continue;
                uint key;
                // An unchanged data revision means nothing new was written, so the pose is not
                // compared again.
                if (seen.TryGetValue(s, out key) && key == zdo.DataRevision) continue;
                seen[s] = zdo.DataRevision;
                bool changed = false;
                Vector3 pos = zdo.GetPosition();
                // The same 0.0001 m and 0.05 degree thresholds as Verify keep tiny float
                // differences from triggering a rebuild of the boxes.
                if ((pos - s.transform.position).sqrMagnitude > 1e-8f)
                {
                    s.transform.position = pos;
                    changed = true;
                }
                Quaternion rot = zdo.GetRotation();
                if (Quaternion.Angle(rot, s.transform.rotation) > 0.05f)
                {
                    s.transform.rotation = rot;
                    changed = true;
                }
                // The collider boxes are remade where the document says it stands.
                if (changed) Rebox(s);
            }
        }

        private static readonly Vector3 NaNVector = new Vector3(float.NaN, 0f, 0f);

        // Translated this stroke, and paused from settling. Only translated
        // ones are paused, so nothing of it remains once the stroke is done,
        // applied or ended.
        private static readonly HashSet<Sign> moving = new HashSet<Sign>();
        private static readonly HashSet<WearNTear> paused = new HashSet<WearNTear>();
        private static Sign[] known = new Sign[0];
        private static readonly Dictionary<Sign, uint> seen = new Dictionary<Sign, uint>();
    }
}
