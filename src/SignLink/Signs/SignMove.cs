using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using SignLink.Patches;
using CynoVex.Kit;
using UnityEngine;

namespace SignLink.Signs;

//moves and turns a block of signs in steps, written to the world together
internal static class SignMove
{
  public static readonly int NudgeKey = "signlink_nudge".GetStableHashCode();
  public static readonly int TurnKey = "signlink_turned".GetStableHashCode();//how far it has been turned from facing the way the game laid it

  //the furthest a sign may be moved from where it was built
  public const float MaxM = 5f;

  //how long between following the moved signs in the world
  private const float FollowEvery = 0.5f;

  //how long after writing a move it is checked again
  private const float VerifyAfter = 2f;

  //the block whose steps are not written yet
  private static List<Sign> pending;
  private static Vector3 pendingDelta;
  private static float pendingTurn;//how far the pending steps turn it, degrees about up
  private static float nextFollow;
  private static float nextScan;

  //the signs being moved, so following their zdo does not fight the steps not written yet
  private static readonly HashSet<Sign> moving = new HashSet<Sign>();

  //and their wear, paused while they move
  private static readonly HashSet<WearNTear> paused = new HashSet<WearNTear>();

  //what has been written a little ago, written again after a while if another writer still wrote the old spot
  private static float verifyAt;
  private static List<KeyValuePair<Sign, Pose>> verify;

  //why the sign cannot hold where it is, null when it holds
  private static string unheld;
  private static Sign[] known = Array.Empty<Sign>();
  private static readonly Dictionary<Sign, uint> seen = new Dictionary<Sign, uint>();
  private static int seenGone;
  private static readonly Collider[] supportHits = new Collider[256];
  private static int supportMask;
  private static readonly Vector3 NaNVector = new Vector3(float.NaN, 0f, 0f);

  public static Vector3 Moved(Sign root)
  {
    ZDO zdo = SignFinder.Zdo(root);
    Vector3 moved = zdo != null ? zdo.GetVec3(NudgeKey, Vector3.zero) : Vector3.zero;
    // the pending steps count only for signs of the pending block
    if (pending != null && pending.Contains(root))
      moved += pendingDelta;
    return moved;
  }

  public static Vector3 Pending(Sign root) => pending != null && pending.Contains(root) ? pendingDelta : Vector3.zero;

  public static float PendingTurn(Sign root) => pending != null && pending.Contains(root) ? pendingTurn : 0f;

  //how far the sign has been turned, pending steps included, degrees from the way it faced
  public static float Turned(Sign root)
  {
    ZDO zdo = SignFinder.Zdo(root);
    float turned = zdo != null ? zdo.GetFloat(TurnKey) : 0f;
    if (pending != null && pending.Contains(root))
      turned += pendingTurn;
    // kept within -180..180, so 350 degrees reads as -10
    return Mathf.DeltaAngle(0f, turned);
  }

  //turns the block about up around its first sign, written later together with the steps
  public static void Turn(List<Sign> stack, float degrees, Sign any = null)
  {
    Sign first = stack.Count > 0 ? stack[0] : any;
    if (!first || SignFinder.Zdo(first) == null)
      throw new InvalidOperationException(Lang.T("the sign is gone (unloaded or removed)"));
    if (Mathf.Abs(degrees) < 0.0001f)
      return;
    // steps on another block first write the pending ones; Same compares by reference and order
    if (pending != null && !Same(pending, stack))
      Write();

    SignText.RequireEdit(first);
    SignBuilder.Guard();
    SignFinder.RequireLoaded(first);
    Quaternion q = Quaternion.AngleAxis(degrees, Vector3.up);
    string reason;
    if (!Paces && !Holds(first, stack, Vector3.zero, q, out reason))//without the patch, whether it holds is checked before anything is turned
      throw new InvalidOperationException(reason);
    // the spot is checked at the first sign's place with the turned rotation
    RequireSpot(stack, first.transform.position, q * first.transform.rotation);
    Vector3 pivot = first.transform.position;
    foreach (Sign s in stack)
    {
      if (!s)//a sign that is gone is skipped
        continue;
      s.transform.position = pivot + q * (s.transform.position - pivot);//each turned about the first sign, only in the transform for now
      s.transform.rotation = q * s.transform.rotation;
      Moving(s);
    }
    Begin(stack);//written together later
    // the turns add up like the steps until they are written
    pendingTurn += degrees;
    // only with the patch does this fill unheld; without it the check above has already thrown
    Weigh(first, stack);
  }

  //whether the patch that pauses the wear of moving signs is active
  private static bool Paces => Plugin.Patched(typeof(StepWearPatch)) && !StepWearPatch.Off;

  private static void Moving(Sign s)
  {
    moving.Add(s);
    WearNTear wear = s.GetComponent<WearNTear>();
    if (wear)
      paused.Add(wear);
  }

  private static void Stopped()
  {
    moving.Clear();
    paused.Clear();
    unheld = null;
  }

  public static bool Paused(WearNTear w) => paused.Count > 0 && paused.Contains(w);

  //why a pending sign cannot hold where it is, null when it holds
  public static string Unheld(Sign root)
  {
    return pending != null && root && pending.Contains(root) ? unheld : null;
  }

  //whether the pending block cannot hold where it is
  public static bool AnyUnheld => pending != null && unheld != null;

  private static void Weigh(Sign root, List<Sign> stack)
  {
    unheld = null;
    if (!Paces)
      return;
    WearNTear wear = root.GetComponent<WearNTear>();
    ZDO zdo = SignFinder.Zdo(root);
    if (!wear || !wear.m_noSupportWear || zdo == null)
      return;
    try
    {
      HashSet<Collider> own = new HashSet<Collider>();
      foreach (Sign s in stack)
      {
        if (!s)
          continue;
        own.UnionWith(s.GetComponentsInChildren<Collider>(true));
      }
      Transform root2 = root.transform;
      float least = wear.GetMinSupport();
      // the transform has already moved, so the offset and rotation back to the zdo's pose give
      // the support where the sign was written
      float now = SupportAt(root, wear, own, zdo.GetPosition() - root2.position, zdo.GetRotation() * Quaternion.Inverse(root2.rotation), false);
      float after = SupportAt(root, wear, own, Vector3.zero, Quaternion.identity, false);
      if (SupportMath.Refuse(now, after, least))
        unheld = Weak(after, least);
    }
    catch (Exception e)
    {
      // a failure to weigh counts as not held, so Write refuses the steps
      unheld = Lang.F("it could not be weighed: {0}", e.Message);
    }
  }

  private static string Weak(float after, float least) => after <= 0f ? Lang.T("nothing holds it there") : Lang.F("too weak there ({0:0} of {1:0})", after, least);

  //whether a reason says the sign is too weak where it would stand
  public static bool WeakReason(string why)
  {
    // both messages are matched in their translated form, since that is how Weak makes them
    return why != null && (why.StartsWith(Lang.T("nothing holds it there"), StringComparison.Ordinal) || FromFormat(why, Lang.T("too weak there ({0:0} of {1:0})")));
  }

  private static bool FromFormat(string text, string format)
  {
    // only the text before the first '{' and after the last '}' is compared, e.g. "too weak there
    // (" and ")"; a format without placeholders must match whole
    int at = format.IndexOf('{');
    int close = format.LastIndexOf('}');
    if (at < 0 || close < at)
      return text == format;
    string prefix = format.Substring(0, at);
    string suffix = format.Substring(close + 1);
    // a format that is all placeholder has no prefix or suffix and matches nothing, not everything
    return prefix.Length + suffix.Length > 0 && text.Length >= prefix.Length + suffix.Length && text.StartsWith(prefix, StringComparison.Ordinal) && text.EndsWith(suffix, StringComparison.Ordinal);
  }

  private static void Begin(List<Sign> stack)
  {
    // only the first step starts the block; later steps add to pendingDelta and pendingTurn
    if (pending != null)
      return;
    pending = stack;
    pendingDelta = Vector3.zero;
    pendingTurn = 0f;
  }

  public static void Nudge(Sign any, Vector3 delta) => Nudge(SignFinder.Stack(any), delta, any);//when the stack is not at hand

  public static void Nudge(List<Sign> stack, Vector3 delta, Sign any = null)
  {
    Sign first = stack.Count > 0 ? stack[0] : any;
    if (!first || SignFinder.Zdo(first) == null)
      throw new InvalidOperationException(Lang.T("the sign is gone (unloaded or removed)"));
    if (pending != null && !Same(pending, stack))
      Write();

    SignText.RequireEdit(first);
    SignBuilder.Guard();
    SignFinder.RequireLoaded(first);
    Vector3 moved = Moved(first);
    Vector3 next = moved + delta;
    // e.g. 4.8 m out, a 0.5 m step away gives 5.3 m and is refused; from 5.3 m a step back to 4.8
    // m is smaller and allowed
    if (next.magnitude > MaxM + 0.0001f && next.magnitude > moved.magnitude + 0.0001f)
      throw new InvalidOperationException(Lang.F("at most {0:0} m from where it was built", MaxM));//only counted while it still gets farther, so walking it back in is always allowed
    string reason;
    if (!Paces && !Holds(first, stack, delta, Quaternion.identity, out reason))//without the patch, whether it holds is checked before anything is moved
      throw new InvalidOperationException(reason);
    // the ward is checked at the first sign's new place only
    if (!PrivateArea.CheckAccess(first.transform.position + delta, 0f, false, false))
      throw new InvalidOperationException(Lang.T("a ward you have no access to protects that spot"));
    RequireSpot(stack, first.transform.position + delta, first.transform.rotation);
    foreach (Sign s in stack)
    {
      if (!s)//a sign that is gone is skipped
        continue;
      s.transform.position += delta;//the whole block moves, so the signs do not come apart
      Moving(s);
    }
    Begin(stack);//written together later
    pendingDelta += delta;//the steps add up until they are written
    Weigh(first, stack);
  }

  internal static void RequireSpot(List<Sign> stack, Vector3 pos, Quaternion rot)//a place where the block may stand
  {
    if (Location.IsInsideNoBuildLocation(pos))
      throw new InvalidOperationException(Lang.T("the game allows no building there"));
    if (SignFinder.Intruder(stack, pos, rot))//at the new spot another sign would join the block as one of its copies
      throw new InvalidOperationException(Lang.T("another sign stands there: it would join this sign's copies (move it a little further)"));
  }

  //whether the sign still has the support it needs when moved by delta and turned by q, counted the way the game counts support
  internal static bool Holds(Sign root, List<Sign> stack, Vector3 delta, Quaternion q, out string why, bool remade = false)
  {
    why = null;
    WearNTear wear = root.GetComponent<WearNTear>();
    if (!wear || !wear.m_noSupportWear)//a piece that does not wear without support holds anywhere
      return true;
    HashSet<Collider> own = new HashSet<Collider>();
    foreach (Sign s in stack)
    {
      if (!s)
        continue;
      own.UnionWith(s.GetComponentsInChildren<Collider>(true));
    }
    float least = wear.GetMinSupport();
    float before = SupportAt(root, wear, own, Vector3.zero, Quaternion.identity, false);//the support where the sign sits now
    float after = SupportAt(root, wear, own, delta, q, false);
    if (SupportMath.Refuse(before, after, least))
    {
      why = Weak(after, least);
      return false;
    }
    //the same with the bounds the game took for the sign
    if (wear.m_bounds != null && !remade)
    {
      float beforeSeen = SupportAt(root, wear, own, Vector3.zero, Quaternion.identity, true);
      float afterSeen = SupportAt(root, wear, own, delta, q, true);
      if (SupportMath.Refuse(beforeSeen, afterSeen, least))
      {
        why = Lang.F("too weakly held there until the move is applied ({0:0} of the {1:0} it needs, as the game counts it): apply the steps so far first", afterSeen, least);
        return false;
      }
    }
    return true;
  }

  private static float SupportAt(Sign root, WearNTear wear, HashSet<Collider> own, Vector3 delta, Quaternion q, bool seen)
  {
    Vector3 base0 = root.transform.position;
    List<KeyValuePair<Vector3, Vector3>> boxes = new List<KeyValuePair<Vector3, Vector3>>();
    List<Quaternion> rotations = new List<Quaternion>();
    if (seen)//the bounds the game took for the sign
    {
      foreach (WearNTear.BoundData d in wear.m_bounds)
      {
        boxes.Add(new KeyValuePair<Vector3, Vector3>(d.m_pos, d.m_size));
        rotations.Add(d.m_rot);
      }
    }
    else
    {
      foreach (Collider col in root.GetComponentsInChildren<Collider>(true))//what the sign takes up now, from its colliders: no triggers and nothing on a rigidbody
      {
        if (col.isTrigger || col.attachedRigidbody != null)
          continue;
        Vector3 p;
        Vector3 extents;
        Quaternion boxRot;
        if (col is BoxCollider bc)
        {
          boxRot = bc.transform.rotation;
          p = bc.transform.position + bc.transform.TransformVector(bc.center);
          extents = Vector3.Scale(bc.transform.lossyScale, bc.size);
        }
        else
        {
          boxRot = Quaternion.identity;
          p = col.bounds.center;
          extents = col.bounds.size;
        }
        // each box is turned about the first sign and then shifted; its half size gets 0.15 more
        // on each axis, e.g. a 1 m side gives 0.65
        boxes.Add(new KeyValuePair<Vector3, Vector3>(base0 + q * (p - base0) + delta, (extents + Vector3.one * 0.3f) * 0.5f));
        rotations.Add(q * boxRot);
      }
    }
    // the centre of mass is moved the same way as the boxes
    Vector3 com = base0 + q * (wear.GetCOM() - base0) + delta;
    wear.GetMaterialProperties(out float maxSupport, out _, out float horizontalLoss, out float verticalLoss);
    // looked up once and kept for later calls
    if (supportMask == 0)
      supportMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
    int mask = WearNTear.s_rayMask != 0 ? WearNTear.s_rayMask : supportMask;//the game's own mask once it has one
    int terrainLayer = LayerMask.NameToLayer("terrain");
    List<SupportMath.Supporter> supporters = new List<SupportMath.Supporter>();
    for (int i = 0; i < boxes.Count; i++)
    {
      // supportHits holds 256, so at most 256 overlaps are counted per box
      int n = Physics.OverlapBoxNonAlloc(boxes[i].Key, boxes[i].Value, supportHits, rotations[i], mask);
      for (int j = 0; j < n; j++)
      {
        Collider col = supportHits[j];
        if (col.attachedRigidbody != null || col.isTrigger || own.Contains(col))
          continue;
        // the first ground or non-piece hit ends the count with the full support
        if (col.gameObject.layer == terrainLayer)//ground supports fully
          return maxSupport;
        WearNTear sup = col.GetComponentInParent<WearNTear>();//what is not a piece holds like ground
        if (sup == null)
          return maxSupport;
        if (!sup.m_supports)
          continue;
        //the distance to the supporter's COM, or to its position when that is nearer
        float dist = Vector3.Distance(com, sup.GetCOM()) + 0.1f;
        float dist2 = Vector3.Distance(com, sup.transform.position) + 0.1f;
        if (dist2 < dist && !wear.m_forceCorrectCOMCalculation)
          dist = dist2;
        Vector3 p = WearNTear.FindSupportPoint(com, sup, col) - com;
        supporters.Add(new SupportMath.Supporter { Support = sup.GetSupport(), Distance = dist, Px = p.x, Py = p.y, Pz = p.z });
      }
    }
    return (float) SupportMath.Support(supporters, maxSupport, horizontalLoss, verticalLoss);//the support counted like WearNTear.UpdateSupport
  }

  //called every frame
  public static void Step(float now)
  {
    // checked every frame, before the follow interval below
    if (verify != null && now >= verifyAt)
      Verify();
    if (now < nextFollow)
      return;
    nextFollow = now + FollowEvery;
    if (pending != null && pending.Count > 0 && pending[0] && SignFinder.Zdo(pending[0]) != null)
    {
      try
      {
        Weigh(pending[0], pending);//whether the waiting block holds is watched while it waits
      }
      catch (Exception e)
      {
        Plugin.Log.LogDebug("weighing the steps not applied: " + e.Message);
      }
    }
    else if (pending != null)
    {
      // a first sign that is gone ends the block: the steps are reverted, not written
      if (pending.Count == 0 || !pending[0])//the block went away while steps were still pending
        Revert();
    }
    Follow(now);
  }

  //a sign written a little ago that shows another place now is written back where it was written
  private static void Verify()
  {
    List<KeyValuePair<Sign, Pose>> written = verify;
    // cleared first, so each write is checked once
    verify = null;
    int snapped = 0;
    foreach (KeyValuePair<Sign, Pose> kv in written)
    {
      Sign s = kv.Key;
      ZDO zdo = s ? SignFinder.Zdo(s) : null;
      if (zdo == null)
        continue;
      // more than 1 cm away or more than 0.05 degrees turned counts as changed
      bool shifted = (zdo.GetPosition() - kv.Value.position).sqrMagnitude > 1e-8f;
      bool turned = Quaternion.Angle(zdo.GetRotation(), kv.Value.rotation) > 0.05f;
      if (!shifted && !turned)
        continue;
      //another client owns the zdo now, writing it here would only be undone
      if (!zdo.IsOwner())
        continue;
      //back on the place and rotation it had when it was written
      s.m_nview.ClaimOwnership();
      zdo.SetPosition(kv.Value.position);
      if (turned)
        zdo.SetRotation(kv.Value.rotation);
      s.transform.SetPositionAndRotation(kv.Value.position, kv.Value.rotation);
      snapped++;
    }
    if (snapped > 0)
      Plugin.Log.LogDebug($"{snapped} sign(s) lost their move to another writer: written again");
  }

  //writes the pending steps of the block to the world together
  public static void Write()
  {
    if (pending == null)
      return;
    //with the patch the block is weighed again before it is written
    if (Paces && pending.Count > 0 && pending[0])
      Weigh(pending[0], pending);
    // thrown before anything is cleared, so the steps stay pending and can still be reverted
    if (unheld != null)
      throw new InvalidOperationException(Lang.F("no support: {0}", unheld));
    List<Sign> stack = pending;
    Vector3 delta = pendingDelta;
    float turned = pendingTurn;
    // the pending state is cleared before the zdos are written, so a later step starts a new block
    pending = null;
    pendingDelta = Vector3.zero;
    pendingTurn = 0f;
    Stopped();
    verify = new List<KeyValuePair<Sign, Pose>>(stack.Count);
    verifyAt = Time.unscaledTime + VerifyAfter;
    foreach (Sign s in stack)
    {
      ZDO zdo = SignFinder.Zdo(s);
      if (zdo == null)
        continue;
      s.m_nview.ClaimOwnership();
      zdo.SetPosition(s.transform.position);
      // a pure move leaves the zdo rotation as it was
      if (Mathf.Abs(turned) > 0.0001f)
        zdo.SetRotation(s.transform.rotation);
      // what was written, for Verify to compare after VerifyAfter seconds
      verify.Add(new KeyValuePair<Sign, Pose>(s, new Pose(s.transform.position, s.transform.rotation)));
    }
    // the wear gathers colliders again at the new place
    Rebox(stack);
    Sign first = stack.Count > 0 ? stack[0] : null;
    ZDO rootZdo = SignFinder.Zdo(first);
    if (rootZdo == null)
      return;
    // the total offset and turn are kept only on the first sign's zdo and add up over writes
    rootZdo.Set(NudgeKey, rootZdo.GetVec3(NudgeKey, Vector3.zero) + delta);//shared by all players like everything else here
    if (Mathf.Abs(turned) > 0.0001f)
      rootZdo.Set(TurnKey, Mathf.DeltaAngle(0f, rootZdo.GetFloat(TurnKey, 0f) + turned));
    SignPose.MoveBase(first, delta, turned);
  }

  public static bool HasPending(Sign root) => pending != null && root && pending.Contains(root);

  //puts the block back where its zdos say
  public static void Revert()
  {
    if (pending == null)
      return;
    List<Sign> stack = pending;
    pending = null;
    pendingDelta = Vector3.zero;
    pendingTurn = 0f;
    Stopped();
    foreach (Sign s in stack)
    {
      ZDO zdo = s ? SignFinder.Zdo(s) : null;
      if (zdo != null)
        s.transform.SetPositionAndRotation(zdo.GetPosition(), zdo.GetRotation());
    }
    Rebox(stack);
  }

  //the wear forgets the colliders it gathered, so it gathers them again where the sign stands
  private static void Rebox(List<Sign> stack)
  {
    foreach (Sign s in stack)
      Rebox(s);
  }

  private static void Rebox(Sign s)
  {
    WearNTear wear = s ? s.GetComponent<WearNTear>() : null;
    if (wear)
      wear.m_colliders = null;
  }

  //writes the pending steps when their block is used or built with
  public static void WriteFor(Sign any)
  {
    if (pending == null || !any)
      return;
    if (pending.Contains(any) || pending.Contains(SignFinder.Root(any)))
      Write();
  }

  //the pending steps of signs that are dropped are reverted
  public static void Drop(ICollection<Sign> signs)
  {
    if (pending == null || signs == null)
      return;
    foreach (Sign s in signs)
    {
      if (pending.Contains(s))
      {
        Revert();
        break;
      }
    }
  }

  //reverts the pending steps unless they belong to this sign's block
  public static void RevertUnless(Sign any)
  {
    // a sign that is gone or null never keeps the steps: they are reverted
    if (pending == null || any && (pending.Contains(any) || pending.Contains(SignFinder.Root(any))))
      return;
    Revert();
  }

  /// <summary>
  /// NaN as the default tells never set from set to zero, so a sign moved back to where it was
  /// built still counts as moved
  /// </summary>
  private static bool Moved(ZDO zdo) => !float.IsNaN(zdo.GetVec3(NudgeKey, NaNVector).x) || !float.IsNaN(zdo.GetFloat(TurnKey, float.NaN));

  private static bool Same(List<Sign> a, List<Sign> b)
  {
    if (a.Count != b.Count)
      return false;
    for (int i = 0; i < a.Count; i++)
    {
      if ((object) a[i] != (object) b[i])
        return false;
    }
    return true;
  }

  //the moved signs found in the world follow their zdo, so everyone sees the block where it was written
  private static void Follow(float now)
  {
    if (!ZNet.instance || ZNet.instance.GetPeers().Count == 0)//only with peers to follow
      return;
    if (now >= nextScan)
    {
      nextScan = now + 2f;//the loaded signs are looked up again every two seconds
      known = SignFinder.Loaded();
      // the seen revisions are pruned and cleared past 4000, so they do not grow without end
      SignFinder.Prune(seen, ref seenGone);
      if (seen.Count > 4000)
        seen.Clear();
    }
    foreach (Sign s in known)
    {
      // a sign with steps not yet written keeps its transform
      if (!s || moving.Contains(s))
        continue;
      ZDO zdo = SignFinder.Zdo(s);
      if (zdo == null)
        continue;
      if (!SignMarks.IsSignLinks(zdo) && !Moved(zdo))//only signs of this mod or moved ones
        continue;
      // a zdo not changed since it was last followed is skipped
      if (seen.TryGetValue(s, out uint seenRevision) && seenRevision == zdo.DataRevision)
        continue;
      // recorded before the transform is set, so each revision is followed once
      seen[s] = zdo.DataRevision;
      bool snapped = false;
      Vector3 wantPos = zdo.GetPosition();
      if ((wantPos - s.transform.position).sqrMagnitude > 1e-8f)
      {
        s.transform.position = wantPos;
        snapped = true;
      }
      Quaternion wantRot = zdo.GetRotation();
      if (Quaternion.Angle(wantRot, s.transform.rotation) > 0.05f)
      {
        s.transform.rotation = wantRot;
        snapped = true;
      }
      if (snapped)//the wear gathers its colliders again where the sign stands
        Rebox(s);
    }
  }
}
