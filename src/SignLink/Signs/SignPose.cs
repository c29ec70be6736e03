using System;
using System.Collections.Generic;
using UnityEngine;

namespace SignLink.Signs
{
    /// <summary>
    /// Poses a sign by tilt, turn and shift about a stored base. The base,
    /// the pose and the pivot kind are kept in the sign's ZDO so the pose
    /// survives a reload.
    /// </summary>
    internal static class SignPose
    {
        private static readonly int BaseP = "signlink_base_p".GetStableHashCode();
        private static readonly int BaseR = "signlink_base_r".GetStableHashCode();
        private static readonly int PoseKey = "signlink_pose".GetStableHashCode();
        private const int EdgePivot = 1;
        private const int BoardPivot = 2;
        private const int FacePivot = 3;
        private static readonly int PivotKey = "signlink_pivot".GetStableHashCode();
        private static int mask;
        private const float MaxReach = 6f;

        /// <summary>A stored pivot kind, reading old signs as the foot pivot.</summary>
        private static int PivotOf(ZDO zdo)
        {
            // Unknown or missing pivot values fall back to the foot pivot, so older records
            // without a pivot keep their previous behaviour.
            int k = zdo?.GetInt(PivotKey, EdgePivot) ?? EdgePivot;
            return k == BoardPivot || k == FacePivot ? k : EdgePivot;
        }

        /// <summary>True where the pivot is the foot.</summary>
        private static bool Pivot(ZDO zdo) => PivotOf(zdo) == EdgePivot;

        /// <summary>The pivot a new pose gets: the foot for an edge hang, the board
        /// pivot while the sign still holds its stored board pose, else the face.</summary>
        private static int PivotFor(Sign root, float tilt, float turn, bool edge)
        {
            if (edge) return EdgePivot;
            ZDO zdo = SignFinder.Zdo(root);
            Vector3 pose;
            // A board pivot survives only while the requested tilt and turn match the stored pose
            // within 0.05 degrees; any real change switches to the face pivot.
            return PivotOf(zdo) == BoardPivot && Kept(zdo, out pose)
                && Mathf.Abs(pose.x - tilt) < 0.05f
                && Mathf.Abs(Mathf.DeltaAngle(pose.y, turn)) < 0.05f
                ? BoardPivot : FacePivot;
        }


        /// <summary>The layers a sign rests on.</summary>
        public static int Mask
        {
            get
            {
                // Zero doubles as "not yet computed"; the mask is built once, on first use, and
                // cached.
                if (mask == 0)
                    return mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
                return mask;
            }
        }

        /// <summary>Whether a sign lies flat.</summary>
        public static bool Flat(Sign s) =>
            s != null && Mathf.Abs(s.transform.forward.y) > 0.9f;

        /// <summary>Whether a sign has any lean at all.</summary>
        public static bool Tipped(Sign s) =>
            s != null && Mathf.Abs(s.transform.forward.y) > 0.0008f;

        /// <summary>The sign's current tilt and turn.</summary>
        public static void Read(Sign s, out float tilt, out float turn)
        { Read(s, out tilt, out turn, out _); }

        /// <summary>The sign's current tilt and turn relative to its base, plus
        /// whether it hangs from its edge. A stored pose close to the read one
        /// wins, so the values come back exactly as they were set.</summary>
        public static void Read(Sign s, out float tilt, out float turn, out bool edge)
        {
            tilt = turn = 0f;
            edge = false;
            if (s == null) return;
            ZDO zdo = SignFinder.Zdo(s);
            Base(s, out _, out Quaternion frame);
            Quaternion un = Quaternion.Inverse(frame) * s.transform.rotation;
            Vector3 fwd = un * Vector3.forward;
            tilt = Normalize(Mathf.Atan2(fwd.y, fwd.z) * Mathf.Rad2Deg);
            Quaternion body = Quaternion.Inverse(Tip(tilt)) * un;
            turn = Normalize(body.eulerAngles.z);
            // Without a stored base, any tilt beyond 0.05 degrees is read as an edge hang, which
            // is how an unrecorded leaning sign would have been posed.
            edge = StoredBase(zdo, Vector3.zero, out _, out _)
                ? Pivot(zdo)
                : Mathf.Abs(tilt) > 0.05f;
            // The stored pose replaces the measured angles when they agree within 0.75 degrees, so
            // euler rounding on the half-degree grid does not drift the values a user typed.
            if (Kept(zdo, out Vector3 pose)
                && Mathf.Abs(pose.x - tilt) < 0.75f
                && Mathf.Abs(Mathf.DeltaAngle(pose.y, turn)) < 0.75f)
            {
                tilt = pose.x;
                turn = pose.y;
            }
        }

        public static string Describe(float tilt, float turn)
        {
            string words = SignLink.Pictures.Fit.TiltWords(tilt);
            return (words.Length > 0 ? words : "standing")
                + (Mathf.Abs(turn) > 0.05f ? $", rotated {turn:0.#}\u00b0" : "");
        }

        /// <summary>The lean about the sign's local X axis.</summary>
        private static Quaternion Tip(float tilt) => Quaternion.Euler(-tilt, 0f, 0f);

        /// <summary>Folds an angle into (-180,180], snapped to the hundredth.</summary>
        private static float Normalize(float deg)
        {
            // The C# remainder keeps the sign of deg, so negative inputs need the second fold:
            // -190 becomes 170, -180 becomes 180.
            deg %= 360f;
            if (deg > 180f) deg -= 360f;
            if (deg <= -180f) deg += 360f;
            deg = Mathf.Round(deg * 100f) / 100f;
            // Rounding can produce -0; it is returned as 0 so comparisons and formatting see a
            // single zero.
            return deg == 0f ? 0f : deg;
        }

        private static Vector3 Level(Vector3 v)
        {
            v.y = 0f;
            // A vector that is nearly vertical has no level direction, so plain forward stands in
            // for it rather than normalizing near zero.
            return v.sqrMagnitude < 1e-6f ? Vector3.forward : v.normalized;
        }

        /// <summary>A kept pose only while it passes the sanity test.</summary>
        private static bool Kept(ZDO zdo, out Vector3 pose)
        {
            // NaN in x marks "no pose", because any real number could be a valid tilt.
            Vector3 none = new Vector3(float.NaN, 0f, 0f);
            pose = zdo != null ? zdo.GetVec3(PoseKey, none) : none;
            if (!float.IsNaN(pose.x) && StackMath.SanePose(pose.x, pose.y, pose.z, MaxReach))
                return true;
            pose = none;
            return false;
        }

        /// <summary>
        /// The stored base when there is a sane one, measured against the
        /// ZDO's position less <paramref name="ahead"/>; otherwise false with
        /// <paramref name="here"/> as the position.
        /// </summary>
        private static bool StoredBase(ZDO zdo, Vector3 here, out Vector3 pos,
            out Quaternion rot, Vector3 ahead = default)
        {
            // An all-zero quaternion is not a valid rotation, so it serves as the "no base stored"
            // value; Keep writes it to clear a record.
            Quaternion none = new Quaternion(0f, 0f, 0f, 0f);
            rot = zdo != null ? zdo.GetQuaternion(BaseR, none) : none;
            pos = zdo != null ? zdo.GetVec3(BaseP, here) : here;
            if (rot.x == 0f && rot.y == 0f && rot.z == 0f && rot.w == 0f) return false;
            // The base must lie within MaxReach of the sign's position; ahead lets MoveBase test
            // against where the sign is about to be, not where it is.
            Vector3 step = pos - (zdo.GetPosition() - ahead);
            if (StackMath.SaneBase(step.x, step.y, step.z, rot.x, rot.y, rot.z, rot.w,
                    MaxReach))
                return true;
            rot = none;
            pos = here;
            return false;
        }

        /// <summary>
        /// The sign's base: the stored one with any pending move folded in, or
        /// re-derived from the body when the stored pose no longer explains it;
        /// without a record, solved from the standing transform.
        /// </summary>
        private static void Base(Sign s, out Vector3 pos, out Quaternion rot)
        {
            ZDO zdo = SignFinder.Zdo(s);
            Transform t = s.transform;
            if (StoredBase(zdo, t.position, out pos, out rot))
            {
                Pending(s, ref pos, ref rot);
                // With a base but no sane pose, the stored base is used as it is.
                if (!Kept(zdo, out Vector3 lean))
                    return;
                int pivot = PivotOf(zdo);
                Place(s, pos, rot, lean.x, lean.y, lean.z, pivot,
                    out Vector3 here, out Vector3 euler);
                // The stored base stands when it still places the body where it is, within 0.05
                // and 1 degree, or explains it up to a slide along the facing.
                bool holds = Vector3.Distance(here, t.position) < 0.05f
                    && Quaternion.Angle(Quaternion.Euler(euler), t.rotation) < 1f;
                if (holds || Explains(s, pos, rot, pivot))
                    return;
                // Otherwise the body has moved by other means: the base is solved back from the
                // current transform using the kept lean, so later poses start from where the sign
                // really is.
                rot = t.rotation * Quaternion.Inverse(
                    Tip(lean.x) * Quaternion.Euler(0f, 0f, lean.y));
                pos = Unplace(s, t.position, rot, lean.x, lean.z, pivot);
                return;
            }

            Vector3 forward = t.forward;
            // A sign standing upright is its own base; a rolled one keeps its position with a
            // level facing.
            if (Mathf.Abs(forward.y) < 0.0001f)
            {
                pos = t.position;
                rot = Vector3.Dot(t.up, Vector3.up) > 0.9999f
                    ? t.rotation
                    : Quaternion.LookRotation(Level(forward), Vector3.up);
                return;
            }

            // When it lies almost flat, its forward has no usable level part, so the facing comes
            // from its up vector instead, flipped for a face-up sign.
            rot = Quaternion.LookRotation(
                Mathf.Abs(forward.y) < 0.999f
                    ? Level(forward)
                    : Level(forward.y > 0f ? -t.up : t.up),
                Vector3.up);
            // The tilt is recovered from the forward's height: forward.y of 0.5 gives 30 degrees,
            // solved about the foot pivot.
            pos = Unplace(s, t.position, rot,
                Mathf.Asin(Mathf.Clamp(forward.y, -1f, 1f)) * Mathf.Rad2Deg, 0f,
                EdgePivot);
        }

        /// <summary>
        /// Folds a pending hand move and turn into the base; the turn is
        /// applied about the root's current position.
        /// </summary>
        private static void Pending(Sign root, ref Vector3 bp, ref Quaternion br)
        {
            bp += SignMove.Pending(root);
            float turn = SignMove.PendingTurn(root);
            if (Mathf.Abs(turn) < 0.0001f) return;
            Quaternion deltaRot = Quaternion.AngleAxis(turn, Vector3.up);
            Vector3 centre = root.transform.position;
            bp = centre + deltaRot * (bp - centre);
            br = deltaRot * br;
        }

        /// <summary>
        /// Whether the body rests as the base would place it with this pivot,
        /// allowing a slide along the board's facing.
        /// </summary>
        private static bool Explains(Sign s, Vector3 bp, Quaternion br, int pivot)
        {
            Transform t = s.transform;
            Quaternion un = Quaternion.Inverse(br) * t.rotation;
            Vector3 fwd = un * Vector3.forward;
            float tilt = Mathf.Clamp(Normalize(Mathf.Atan2(fwd.y, fwd.z) * Mathf.Rad2Deg), -90f, 90f);
            float turn = Normalize((Quaternion.Inverse(Tip(tilt)) * un).eulerAngles.z);
            Place(s, bp, br, tilt, turn, 0f, pivot, out Vector3 pos, out Vector3 euler);
            Vector3 board = br * Tip(tilt) * Vector3.forward;
            Vector3 slide = t.position - pos;
            // Only the offset across the facing counts; movement along the board direction is
            // accepted as a slide.
            return (slide - Vector3.Dot(slide, board) * board).magnitude < 0.05f
                && Quaternion.Angle(Quaternion.Euler(euler), t.rotation) < 1f;
        }

        /// <summary>The level facing of the sign's base and the level direction
        /// to its right.</summary>
        public static void Frame(Sign s, out Vector3 right, out Vector3 towards)
        {
            Base(s, out _, out Quaternion base_);
            towards = Level(base_ * Vector3.forward);
            right = Vector3.Cross(towards, Vector3.up);
        }

        /// <summary>The position and rotation the sign would take for this tilt
        /// and turn, without moving it.</summary>
        public static void Preview(Sign root, float tilt, float turn, bool edge, out Vector3 pos,
            out Quaternion rot)
        {
            tilt = Mathf.Clamp(Normalize(tilt), -90f, 90f);
            turn = Normalize(turn);
            Base(root, out Vector3 bp, out Quaternion br);
            Place(root, bp, br, tilt, turn, 0f, PivotFor(root, tilt, turn, edge), out pos, out Vector3 euler);
            rot = Quaternion.Euler(euler);
        }

        /// <summary>Moves the stored base by a world delta and optionally turns it
        /// about a vertical axis through the sign's own position.</summary>
        public static void MoveBase(Sign root, Vector3 d, float turnDeg)
        {
            ZDO zdo = SignFinder.Zdo(root);
            if (zdo == null || !StoredBase(zdo, root.transform.position, out var bp, out var br, d))
                return;
            bp += d;
            if (Mathf.Abs(turnDeg) > 0.0001f)
            {
                Quaternion deltaRot = Quaternion.AngleAxis(turnDeg, Vector3.up);
                Vector3 centre = root.transform.position;
                bp = centre + deltaRot * (bp - centre);
                zdo.Set(BaseR, deltaRot * br);
            }
            zdo.Set(BaseP, bp);
        }

        /// <summary>Inverse of <see cref="Place"/> for the same pivot.</summary>
        private static Vector3 Unplace(Sign s, Vector3 here, Quaternion br, float tilt, float shift,
            int pivot)
        {
            Vector3 pos = here - br * Tip(tilt) * Vector3.forward * shift;
            // Below 0.005 degrees, and always for the board pivot, there is no lift to remove,
            // matching Place exactly.
            return Mathf.Abs(tilt) < 0.005f || pivot == BoardPivot
                ? pos : pos - br * Lift(s, tilt, pivot);
        }

        /// <summary>The body's offset from its base for a tilt about the face or
        /// foot pivot, in the base's frame.</summary>
        private static Vector3 Lift(Sign s, float tilt, int pivot)
        {
            Measure(s, out float foot, out _, out float textZ);
            double along, up;
            if (pivot == FacePivot)
                FloorPlan.FaceTip(tilt, textZ, out along, out up);
            else
                FloorPlan.Tip(tilt, foot, textZ, out along, out up);
            return new Vector3(0f, (float)up, (float)along);
        }

        /// <summary>Measured foot, head and text depth per prefab.</summary>
        private static readonly Dictionary<int, Vector3> measured = new Dictionary<int, Vector3>();

        /// <summary>The extents of the sign's solid box colliders below and above
        /// its origin along its local up, and the text's depth in the sign's own
        /// frame. Cached per prefab.</summary>
        private static void Measure(Sign s, out float foot, out float head, out float textZ)
        {
            ZDO zdo = SignFinder.Zdo(s);
            int prefab = zdo?.GetPrefab() ?? 0;
            if (prefab != 0 && measured.TryGetValue(prefab, out Vector3 hit))
            {
                foot = hit.x;
                head = hit.y;
                textZ = hit.z;
                return;
            }

            Transform us = s.transform;
            // Text depth is measured before the loop, in the sign's own frame, so it does not
            // depend on where the sign stands.
            textZ = us.InverseTransformPoint(s.m_textWidget.transform.position).z;
            foot = head = 0f;
            foreach (BoxCollider c in s.GetComponentsInChildren<BoxCollider>(true))
            {
                if (c.isTrigger) continue;
                Vector3 h = c.size / 2f;
                // Each of a box's eight corners is taken through the collider's transform into the
                // sign's frame, so scaled or rotated child colliders count.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3(
                        (i & 1) == 0 ? -h.x : h.x,
                        (i & 2) == 0 ? -h.y : h.y,
                        (i & 4) == 0 ? -h.z : h.z);
                    float y = us.InverseTransformPoint(
                        c.transform.TransformPoint(c.center + corner)).y;
                    foot = Mathf.Max(foot, -y);
                    head = Mathf.Max(head, y);
                }
            }

            // A sign with no solid box below or above its origin takes 0.275 as the default half
            // height.
            if (foot <= 0f) foot = 0.275f;
            if (head <= 0f) head = 0.275f;
            // A prefab id of 0 is never cached, so unidentified signs are measured every time.
            if (prefab != 0) measured[prefab] = new Vector3(foot, head, textZ);
        }


        /// <summary>
        /// Where the body goes for a base, tilt, turn and shift about a pivot,
        /// with the rotation returned as a savable euler.
        /// </summary>
        private static void Place(Sign s, Vector3 bp, Quaternion br, float tilt, float turn,
            float shift, int pivot, out Vector3 pos, out Vector3 euler)
        {
            Quaternion lean = br * Tip(tilt);
            euler = Savable(lean * Quaternion.Euler(0f, 0f, turn));
            pos = bp + lean * Vector3.forward * shift;
            if (Mathf.Abs(tilt) < 0.005f || pivot == BoardPivot) return;
            pos += br * Lift(s, tilt, pivot);
        }

        /// <summary>The rotation as euler angles on a half-degree grid, the way
        /// it is stored.</summary>
        public static Vector3 Savable(Quaternion q)
        {
            Vector3 a = q.eulerAngles;
            float x = Grid(a.x), y = Grid(a.y), z = Grid(a.z);
            // When both x and z are within half a degree of zero, they are snapped to exactly zero
            // so an upright sign stores a pure yaw.
            if ((x <= 0.5f || x >= 359.5f) && (z <= 0.5f || z >= 359.5f))
                x = z = 0f;
            // Each angle is nudged by 0.001 above its grid value; a stored angle is then always
            // off the half-degree boundary and rounds back to the same grid point.
            return new Vector3(x + 0.001f, y + 0.001f, z + 0.001f);
        }

        /// <summary>An angle to the half-degree, folded into [0,360).</summary>
        private static float Grid(float deg)
        {
            deg = Mathf.Round(deg * 2f) / 2f % 360f;
            return deg < 0f ? deg + 360f : deg;
        }

        /// <summary>
        /// Whether the pose needs a move, after checking it is allowed: false
        /// when the sign already stands there; throws when the sign is gone,
        /// not editable, warded or the move does not hold.
        /// </summary>
        public static bool Check(Sign any, float tilt, float turn, float shift, bool edge = true)
        {
            tilt = Mathf.Clamp(Normalize(tilt), -90f, 90f);
            turn = Normalize(turn);
            Sign root = SignFinder.Root(any);
            if (root == null || SignFinder.Zdo(root) == null)
                throw new InvalidOperationException(
                    "the sign is gone (unloaded or removed)");
            SignText.RequireEdit(root);
            Base(root, out Vector3 bp, out Quaternion br);
            Place(root, bp, br, tilt, turn, shift, PivotFor(root, tilt, turn, edge),
                out Vector3 wantPos, out Vector3 eul);
            Transform t = root.transform;
            bool kept = Kept(SignFinder.Zdo(root), out _);
            // A kept pose is trusted tightly, within 0.002 and 0.05 degrees; without one the read
            // angles are rough, so 0.01 and 0.75 degrees count as already there.
            float near = kept ? 0.002f : 0.01f;
            float close = kept ? 0.05f : 0.75f;
            if (Vector3.Distance(t.position, wantPos) < near
                && Quaternion.Angle(t.rotation, Quaternion.Euler(eul)) < close)
                return false;
            SignBuilder.Guard();
            SignFinder.RequireLoaded(root);
            // The ward check uses the target spot, not the current one, so a sign cannot be pushed
            // into a protected area.
            if (!PrivateArea.CheckAccess(wantPos, 0f, false, false))
                throw new InvalidOperationException(
                    "a ward you have no access to protects that spot");
            List<Sign> all = SignFinder.Stack(root);
            Quaternion want = Quaternion.Euler(eul);
            // The move is tested as a delta in position and rotation from the current body, across
            // the whole stack.
            if (!SignMove.Holds(root, all, wantPos - t.position,
                    want * Quaternion.Inverse(t.rotation), out string refusal, true))
                throw new InvalidOperationException(refusal);
            SignMove.RequireSpot(all, wantPos, want);
            return true;
        }

        /// <summary>
        /// Poses every sign of the stack about their shared base by replacing
        /// them with new bodies, optionally with new texts and a name. An
        /// unchanged pose only keeps the pose record (and replaces the content
        /// when texts are given).
        /// </summary>
        public static List<Sign> Set(Sign any, float tilt, float turn, float shift,
            bool edge = true, IList<string> texts = null, string name = null)
        {
            tilt = Mathf.Clamp(Normalize(tilt), -90f, 90f);
            turn = Normalize(turn);
            List<Sign> stack = SignFinder.Stack(any);
            Sign root = stack.Count > 0 ? stack[0] : any;
            // Check both validates and tells whether a move is needed; when the sign already
            // stands in this pose, only the record and, with texts, the content change.
            if (!Check(root, tilt, turn, shift, edge))
            {
                List<Sign> same = texts != null ? SignBuilder.SetContent(root, texts, name) : stack;
                Keep(same.Count > 0 ? same[0] : root, tilt, turn, shift, edge);
                return same;
            }
            SignText.RequireRoom(root,
                texts != null ? SignLink.Pictures.SaveCost.Bytes(texts, 0L) : Stored(root),
                texts != null ? "this content" : "this sign");
            // Copies are spaced by a pitch along the board's facing; the check keeps the whole
            // stack within 0.25 of depth. With a tilt the pitch is 0.0003, so 834 texts give
            // 0.2502 and are refused; standing, the pitch is 0.0005 and 500 texts already reach
            // the limit.
            if (texts != null && texts.Count * (Mathf.Abs(tilt) > 0.05f ? 0.0003f : SignBuilder.DefaultStep)
                >= SignFinder.StackDepth)
                throw new ArgumentException(
                    $"too many copies for one sign ({texts.Count})");
            int pivot = PivotFor(root, tilt, turn, edge);
            // WriteFor runs before Base so that Base reads whatever pending move state WriteFor
            // leaves; the base used here must match the one Check tested.
            SignMove.WriteFor(root);
            Base(root, out Vector3 bp, out Quaternion br);
            Place(root, bp, br, tilt, turn, shift, pivot, out Vector3 firstPos, out Vector3 eul);
            Quaternion rot = Quaternion.Euler(eul);
            float pitch = Mathf.Abs(tilt) > 0.05f ? 0.0003f : SignBuilder.DefaultStep;
            bool natural = Mathf.Abs(tilt) < 0.05f && Mathf.Abs(turn) < 0.05f
                && Mathf.Abs(shift) < 0.0005f;
            List<SignPose.Data> datas = new List<SignPose.Data>();
            foreach (Sign x in stack) datas.Add(new SignPose.Data(SignFinder.Zdo(x)));
            int want = texts != null ? Math.Max(1, texts.Count) : datas.Count;
            // Extra copies start as clones of the first sign's data, so with more texts than signs
            // every new copy inherits the root's prefab and fields until the loop below strips
            // them.
            for (int j = datas.Count; j < want; j++) datas.Add(datas[0].Copy());
            string author = null, display = null;
            if (texts != null) SignText.Author(out author, out display);
            for (int j = 0; j < want; j++)
            {
                if (texts != null)
                {
                    datas[j].Strings[ZDOVars.s_text] = j < texts.Count ? texts[j] : "";
                    // The stored animations refer to the old text, so they go with it.
                    datas[j].Bytes.Remove(SignLink.Animation.StoredAnims.Key);
                    datas[j].Strings[ZDOVars.s_author] = author;
                    if (display != null) datas[j].Strings[ZDOVars.s_authorDisplayName] = display;
                }
                if (j == 0)
                {
                    // The first sign must not read as a copy and records how many signs the stack
                    // has, including itself.
                    datas[j].Ints.Remove(SignBuilder.CopyKey);
                    datas[j].Ints[SignFinder.CountKey] = want;
                }
                else
                {
                    // Copies carry no base, pose, pivot, nudge, count, marks, fit, animations or
                    // creator; only the first sign of a stack holds the record, and each copy is
                    // flagged with CopyKey and FreeKey.
                    datas[j].Forget(BaseP, BaseR);
                    datas[j].Vecs.Remove(PoseKey);
                    datas[j].Ints.Remove(PivotKey);
                    datas[j].Vecs.Remove(SignMove.NudgeKey);
                    datas[j].Floats.Remove(SignMove.TurnKey);
                    datas[j].Ints.Remove(SignFinder.CountKey);
                    datas[j].Longs.Remove(SignMarks.MadeKey);
                    datas[j].Strings.Remove(SignMarks.NameKey);
                    datas[j].Strings.Remove(SignMarks.VersionKey);
                    datas[j].Strings.Remove(SignMarks.SourceKey);
                    datas[j].Vecs.Remove(SignFit.FitKey);
                    datas[j].Vecs.Remove(SignFit.CentreKey);
                    datas[j].Floats.Remove(SignFit.OutKey);
                    datas[j].Bytes.Remove(SignLink.Animation.StoredAnims.Key);
                    datas[j].Longs.Remove(ZDOVars.s_creator);
                    datas[j].Ints.Remove(ZDOVars.s_creatorIndex);
                    datas[j].Strings.Remove(ZDOVars.s_creatorName);
                    datas[j].Ints[SignBuilder.CopyKey] = 1;
                    datas[j].Ints[SignBuilder.FreeKey] = 1;
                }
            }
            // A standing pose with no shift stores no record at all, so the sign reads as an
            // ordinary unposed sign after a reload.
            if (natural)
            {
                datas[0].Forget(BaseP, BaseR);
                datas[0].Vecs.Remove(PoseKey);
                datas[0].Ints.Remove(PivotKey);
            }
            else
            {
                datas[0].Vecs[BaseP] = bp;
                datas[0].Quats[BaseR] = br;
                datas[0].Vecs[PoseKey] = new Vector3(tilt, turn, shift);
                datas[0].Ints[PivotKey] = pivot;
            }
            if (texts != null) datas[0].Strings.Remove(SignMarks.SourceKey);
            datas[0].Longs[SignMarks.MadeKey] = DateTime.UtcNow.Ticks;
            datas[0].Strings[SignMarks.VersionKey] = "1.0.3";
            if (texts != null) datas[0].Strings[SignMarks.NameKey] = name ?? "";
            List<Sign> made = new List<Sign>();
            try
            {
                for (int j = 0; j < want; j++)
                    made.Add(Create(datas[j].Prefab, firstPos + rot * Vector3.forward * (pitch * j), eul, datas[j]));
            }
            catch
            {
                SignBuilder.Delete(made);
                throw;
            }
            // Deleted only after the replacement stood: a creation that fails
            // must not have taken the set with it.
            SignBuilder.Delete(stack);
            return made;
        }

        /// <summary>The bytes the stack's signs and stored animations take up.</summary>
        public static long Stored(Sign root)
        {
            // Each sign counts 100 bytes of overhead plus its text; stored animations add their
            // length and 8 more.
            long sum = 0;
            foreach (Sign x in SignFinder.Stack(root))
                sum += SignLink.Pictures.SaveCost.PerSign + SignText.TextBytes(x);
            byte[] blob = SignLink.Animation.StoredAnims.Blob(root);
            return sum + (blob != null && blob.Length > 0 ? blob.Length + 8 : 0);
        }

        /// <summary>Replaces every sign of the stack with a new body in the same
        /// place, rotation and data.</summary>
        public static List<Sign> Remake(Sign any)
        {
            List<Sign> stack = SignFinder.Stack(any);
            Sign root = stack.Count > 0 ? stack[0] : any;
            if (root == null || SignFinder.Zdo(root) == null)
                throw new InvalidOperationException(
                    "the sign is gone (unloaded or removed)");
            SignText.RequireEdit(root);
            SignBuilder.Guard();
            SignFinder.RequireLoaded(root);
            SignText.RequireRoom(root, Stored(root), "this sign");
            SignMove.WriteFor(root);
            List<Sign> made = new List<Sign>();
            try
            {
                foreach (Sign x in stack)
                {
                    ZDO z = SignFinder.Zdo(x);
                    if (z != null)
                        made.Add(Create(z.GetPrefab(), x.transform.position,
                            z.m_rotation, new SignPose.Data(z)));
                }
            }
            catch
            {
                SignBuilder.Delete(made);
                throw;
            }
            SignBuilder.Delete(stack);
            return made;
        }

        private static void Keep(Sign root, float tilt, float turn, float shift, bool edge)
        {
            ZDO zdo = SignFinder.Zdo(root);
            if (zdo == null) return;
            Vector3 pose = new Vector3(tilt, turn, shift);
            // Presence is tested with a zero position fallback; only the rotation decides whether
            // a base exists.
            bool had = StoredBase(zdo, Vector3.zero, out _, out _);
            if (pose.sqrMagnitude < 1e-6f)
            {
                if (!had) return;
                // A standing pose clears the record.
                root.m_nview.ClaimOwnership();
                // Clearing writes the "none" values read by StoredBase and Kept, since the
                // record's fields are overwritten rather than removed.
                zdo.Set(BaseR, new Quaternion(0f, 0f, 0f, 0f));
                zdo.Set(PoseKey, new Vector3(float.NaN, 0f, 0f));
                zdo.Set(PivotKey, 0, false);
                return;
            }
            int pivot = PivotFor(root, tilt, turn, edge);
            // Nothing to write when the recorded pose and pivot already match.
            if (Kept(zdo, out Vector3 kept))
            {
                Vector3 step = pose - kept;
                if (step.sqrMagnitude < 1e-6f
                    && PivotOf(zdo) == pivot)
                    return;
            }
            root.m_nview.ClaimOwnership();
            if (!had)
            {
                // A sign posed before it ever wrote its base records the one
                // solved from its standing transform.
                Base(root, out Vector3 uBp, out Quaternion uBr);
                zdo.Set(BaseP, uBp);
                zdo.Set(BaseR, uBr);
            }
            zdo.Set(PoseKey, pose);
            zdo.Set(PivotKey, pivot, false);
        }

        /// <summary>Creates a sign of the prefab with its data already written,
        /// in the given pose, and shows its text. Returns the new sign.</summary>
        private static Sign Create(int prefab, Vector3 pos, Vector3 euler, SignPose.Data d)
        {
            GameObject asset = ZNetScene.instance.GetPrefab(prefab)
                ?? throw new InvalidOperationException("prefab not found");
            ZNetView view = asset.GetComponent<ZNetView>();
            ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, prefab);
            Sign made = null;
            try
            {
                zdo.Persistent = view.m_persistent;
                zdo.Type = view.m_type;
                zdo.Distant = view.m_distant;
                zdo.SetPrefab(prefab);
                zdo.m_rotation = euler;
                d.Write(zdo);
                // The init ZDO hands the prepared data to the body as it is instantiated; it is
                // reset in finally so a throwing Instantiate cannot leave it set for the next
                // object.
                ZNetView.m_useInitZDO = true;
                ZNetView.m_initZDO = zdo;
                try { made = UnityEngine.Object.Instantiate(asset, pos, Quaternion.Euler(euler)).GetComponent<Sign>(); }
                finally
                {
                    ZNetView.m_initZDO = null;
                    ZNetView.m_useInitZDO = false;
                }
                // The sentinel makes the first text comparison always differ,
                // so the new body builds its text.
                made.m_lastRevision = uint.MaxValue;
                // A text failure is only logged; the sign already exists with its data, so it is
                // kept rather than rolled back.
                try { made.UpdateText(); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning(
                        "a remade sign shows its text later: " + e.Message);
                }
                return made;
            }
            catch
            {
                // The body and its ZDO go together.
                if (made != null) ZNetScene.instance.Destroy(made.gameObject);
                else ZDOMan.instance.DestroyZDO(zdo);
                throw;
            }
        }

        /// <summary>The sign the camera looks at: the nearest flat sign to where
        /// the view ray hits, then the first of its stack.</summary>
        public static Sign Looked()
        {
            Transform cam = GameCamera.instance ? GameCamera.instance.transform : null;
            return cam ? Looked(cam.position, cam.forward) : null;
        }

        /// <summary>
        /// The sign looked at along any ray: the nearest flat sign to the hit
        /// point, then the first of its stack.
        /// </summary>
        public static Sign Looked(Vector3 origin, Vector3 direction)
        {
            if (!Physics.Raycast(origin, direction, out RaycastHit hit, 60f, Mask,
                    QueryTriggerInteraction.Ignore))
                return null;
            Sign near = null;
            // Only signs within 1.5 horizontally and 0.4 vertically of the hit point are
            // candidates; the nearest wins.
            float best = 1.5f;
            foreach (Sign s in SignFinder.Loaded())
            {
                if (!Flat(s) || SignFinder.Zdo(s) == null) continue;
                Vector3 off = s.transform.position - hit.point;
                if (Mathf.Abs(off.y) > 0.4f) continue;
                off.y = 0f;
                if (off.magnitude < best) { best = off.magnitude; near = s; }
            }
            if (near == null) return null;
            List<Sign> stack = SignFinder.Stack(near);
            return stack.Count > 0 ? stack[0] : near;
        }

        private sealed class Data
        {
            public int Prefab;

            public Dictionary<int, float> Floats = new Dictionary<int, float>();

            public Dictionary<int, Vector3> Vecs = new Dictionary<int, Vector3>();

            public Dictionary<int, Quaternion> Quats = new Dictionary<int, Quaternion>();

            public Dictionary<int, int> Ints = new Dictionary<int, int>();

            public Dictionary<int, long> Longs = new Dictionary<int, long>();

            public Dictionary<int, string> Strings = new Dictionary<int, string>();

            public Dictionary<int, byte[]> Bytes = new Dictionary<int, byte[]>();

            private Data() { }

            public Data(ZDO z)
            {
                Prefab = z.GetPrefab();
                // All typed data of the ZDO is copied into fresh dictionaries so changes here
                // never touch the live ZDO.
                ZDOExtraData.GetData(z.m_uid, out var fs, out var vs, out var qs,
                    out var ins, out var ls, out var ss, out var bs, out _);
                if (fs != null)
                    foreach (var p in fs) Floats[p.Key] = p.Value;
                if (vs != null)
                    foreach (var p in vs) Vecs[p.Key] = p.Value;
                if (qs != null)
                    foreach (var p in qs) Quats[p.Key] = p.Value;
                if (ins != null)
                    foreach (var p in ins) Ints[p.Key] = p.Value;
                if (ls != null)
                    foreach (var p in ls) Longs[p.Key] = p.Value;
                if (ss != null)
                    foreach (var p in ss) Strings[p.Key] = p.Value;
                if (bs != null)
                    foreach (var p in bs) Bytes[p.Key] = p.Value;
            }

            public Data Copy() => new Data
            {
                Prefab = Prefab,
                Floats = new Dictionary<int, float>(Floats),
                Vecs = new Dictionary<int, Vector3>(Vecs),
                Quats = new Dictionary<int, Quaternion>(Quats),
                Ints = new Dictionary<int, int>(Ints),
                Longs = new Dictionary<int, long>(Longs),
                Strings = new Dictionary<int, string>(Strings),
                Bytes = new Dictionary<int, byte[]>(Bytes)
            };

            /// <summary>Removes a vector and a quaternion field.</summary>
            public void Forget(int vec, int quat)
            {
                Vecs.Remove(vec);
                Quats.Remove(quat);
            }

            public void Write(ZDO z)
            {
                foreach (var p in Floats) z.Set(p.Key, p.Value);
                foreach (var p in Vecs) z.Set(p.Key, p.Value);
                foreach (var p in Quats) z.Set(p.Key, p.Value);
                // Ints are written with the same false flag used by the pivot writes elsewhere.
                foreach (var p in Ints) z.Set(p.Key, p.Value, false);
                foreach (var p in Longs) z.Set(p.Key, p.Value);
                foreach (var p in Strings) z.Set(p.Key, p.Value);
                foreach (var p in Bytes) z.Set(p.Key, p.Value);
            }
        }
    }
}
