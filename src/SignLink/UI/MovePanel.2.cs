using System;
using System.Collections.Generic;
using CynoVex.Kit;
using SignLink.Pictures;
using SignLink.Signs;
using UnityEngine;

namespace SignLink.UI
{
  /// The move panel: arrow steps and the turn scrubber on the targeted
  /// sign, and applying, undoing or resetting what was done to it.
  internal sealed class MovePanel
  {
    /// Step sizes in metres, the millimetres first.
    private static readonly float[] MoveSteps = { 0.001f, 0.005f, 0.01f, 0.05f, 0.1f, 0.5f, 1f };
    /// Step radios: fine enough to square a sign by hand in the game.
    /// Metres up to the top.
    private static readonly string[] MoveStepNames = { "1 mm", "5 mm", "1 cm", "5 cm", "10 cm", "50 cm", "1 m" };
    /// Where each arrow sends a sign (0 left, 1 right, 2 down, 3 up,
    /// 4 towards you, 5 away): on screen, so what builders say.
    private static readonly string[] MoveWords =
    {
      "left", "right", "down", "up", "towards you", "away",
    };

    /// The reset can unmake itself: what it touched, to put it back. The
    /// steps made while the sign sat reset go with the undo back too (never
    /// applied, only the builder saw them).
    private sealed class BeforeReset
    {
      public Sign Root;
      /// The reset re-made the sign: Applied holds the applied nudge and
      /// AppliedTurn the applied turn, Pending and PendingTurn the steps
      /// not yet applied.
      public bool Remade;
      public bool Tipped;
      public bool Edge;
      public Vector3 Applied;
      public Vector3 Pending;
      public float AppliedTurn;
      public float PendingTurn;
      public float Tilt;
      public float Rotated;
      public Fit Chosen;
    }

    private readonly SignLinkWindow window;
    /// Held arrow (key repeat after a short hold, shift moves in depth).
    private KeyCode held = KeyCode.None;
    private float repeatAt;
    private int moveStep = 3; // 5 cm at a time
    private bool moved;
    private bool posed; // tilts or rotates to show
    private float turned;
    private Sign movedOf;
    private float movedAt = -1f;
    private string movedText = "where it was built";
    /// The arrows sending the sign right now: lit, so the move shows in
    /// the picture (a held key and a short time after release).
    private int keyDir = -1;
    private float keyAt = -100f;
    /// The turn scrubber's value while dragging: it sits where the drag
    /// left it instead of snapping to the sign's turn mid-gesture (NaN:
    /// none).
    private float chosenTurn = float.NaN;
    /// What the last reset touched, for its undo (null: nothing to undo).
    private BeforeReset beforeReset;

    public MovePanel(SignLinkWindow w) => window = w;

    /// Dropping the panel: the reset's undo goes too, so a panel that comes
    /// back reads the sign as it stands rather than stepping it back.
    public void Close() => beforeReset = null;

    /// Steps not applied are on the sign: the Changes panel shows the sign
    /// as it will land instead of the hint line.
    public bool Pending => pendingNow;

    /// Quitting the free edit with steps open: the sign and the center
    /// panel are about to be let go, the steps still open go back to the
    /// last applied sign first rather than being written for everyone.
    public void DropPending(Session s)
    {
      if (!pendingNow || !s.HasTarget) return;
      Sign root = SignFinder.Root(s.Target);
      SignMove.Revert();
      UpdateMoved(root);
    }

    /// Per-draw read of whether steps are open on the sign being edited,
    /// for Content (the mode line's amber) and the Changes panel. Read each
    /// repaint.
    private void Prepare(Session s, bool can)
    {
      // Only the first repaint of a frame does the work: DrawTurn, Draw and DrawChanges all call
      // Prepare, and the other event types (layout, input) would otherwise re-read the sign
      // several times a frame.
      if (Event.current.type != EventType.Repaint ||
          preparedFrame == Time.frameCount) return;
      preparedFrame = Time.frameCount;
      bool hasTarget = s.HasTarget && can;
      Sign of = hasTarget ? s.Target : null;
      // A new target is read at once; the same target is re-read at most every half second, so
      // changes made elsewhere still show within about 0.5 s.
      if (!ReferenceEquals(movedOf, of) || Time.unscaledTime - movedAt > 0.5f)
      {
        // Following pose or source changes can replace/reload the root
        // while this target is visible. Refresh its description on that
        // switch even if the local targeted object is still alive.
        movedOf = of;
        movedAt = Time.unscaledTime;
        // The first sign of the stack is read when there is one, so the description matches the
        // sign the moves are measured on.
        UpdateMoved(s.Stack.Count > 0 ? s.Stack[0] : of);
      }
      Sign first = hasTarget ? s.First : null;
      pendingNow = hasTarget && SignMove.HasPending(first);
      unheldNow = pendingNow ? SignMove.Unheld(first) : null;
      // Same comparison the editor's Pending uses: a turn that lands back
      // where the sign is leaves no problem, nothing to check nor to apply.
      posePending = hasTarget && !Change.SamePose(s.Held.Fit, s.Chosen.Fit);
      poseWhy = posePending ? ContentTab.PoseProblem(s) : null;
      poseText = posePending
        ? SignPose.Describe((float)s.Chosen.Fit.Tilt, (float)s.Chosen.Fit.Turn) : "";
      // The undo is kept only while the first sign is the very object the reset made or saw; any
      // other object, even a remade copy, drops it.
      if (beforeReset != null && !ReferenceEquals(beforeReset.Root, first))
        // The sign changed (another edit, a new target): the undo was for
        // the sign it first saw, not this one.
        beforeReset = null;
    }

    private int preparedFrame = -1;

    /// The steps not applied, read with Prepare.
    private bool pendingNow;
    private string unheldNow;
    /// The pose latched on Content and not applied yet, what stops its
    /// apply, and its description.
    private bool posePending;
    private string poseWhy;
    private string poseText = "";

    /// The turn readout and scrubber.
    public void DrawTurn(Session s, bool can)
    {
      Prepare(s, can);
      bool hasTarget = s.HasTarget && can;
      bool saved = GUI.enabled; GUI.enabled = saved && hasTarget;
      // The readout holds the scrubber's own mark while the sign's turn
      // agrees with it.
      float fitTurn = (!float.IsNaN(chosenTurn) &&
                       Mathf.Abs(Mathf.DeltaAngle(turned, chosenTurn)) < 0.01f)
        ? chosenTurn : turned;
      float dragTurn = Widgets.Number("move.turn",
        "Turn (clockwise)", fitTurn, -180f, 180f, 5f, "°");
      GUI.enabled = saved;
      // A change under 0.001° counts as no drag, so float noise from the widget does not start a
      // turn every frame.
      if (hasTarget && Mathf.Abs(dragTurn - fitTurn) > 0.001f)
      {
        chosenTurn = dragTurn;
        // The drag turns the sign; the mark stays where it was left.
        if (Mathf.Abs(Mathf.DeltaAngle(turned, dragTurn)) > 0.01f)
          Turn(s, s.Target, dragTurn);
      }
    }

    public void Draw(Session s, bool can)
    {
      Prepare(s, can);
      bool hasTarget = s.HasTarget && can;
      Sign target = hasTarget ? s.Target : null;
      bool saved = GUI.enabled; GUI.enabled = hasTarget;
      int key = -1;
      using (Widgets.Vertical(Theme.Section))
      {
        int pick = Widgets.Choice("Move by", moveStep, MoveStepNames, 440f);
        // The step is changed after the draw, so the layout and repaint passes of this frame draw
        // the same controls.
        if (pick != moveStep) window.Later(() => moveStep = pick);
        Widgets.Space(4);
        using (Widgets.Horizontal())
        {
          // Away sits above Towards you: the depth pair reads together.
          GUILayout.FlexibleSpace();
          GUILayout.Label("", Theme.ButtonGap, Widgets.W(46f), Widgets.H(32f));
          if (Widgets.Button("▲", KeyStyle(3), Widgets.W(46f), Widgets.H(32f))) key = 3;
          GUILayout.Label("", Theme.ButtonGap, Widgets.W(46f), Widgets.H(32f));
          Widgets.Space(20f);
          if (Widgets.Button("Away", KeyStyle(5), Widgets.W(132f), Widgets.H(32f))) key = 5;
          GUILayout.FlexibleSpace();
        }
        using (Widgets.Horizontal())
        {
          GUILayout.FlexibleSpace();
          if (Widgets.Button("◄", KeyStyle(0), Widgets.W(46f), Widgets.H(32f))) key = 0;
          if (Widgets.Button("▼", KeyStyle(2), Widgets.W(46f), Widgets.H(32f))) key = 2;
          if (Widgets.Button("►", KeyStyle(1), Widgets.W(46f), Widgets.H(32f))) key = 1;
          Widgets.Space(20f);
          if (Widgets.Button("Towards you", KeyStyle(4), Widgets.W(132f), Widgets.H(32f))) key = 4;
          GUILayout.FlexibleSpace();
        }
      }
      GUI.enabled = saved;
      // The panel's controls must not keep the keyboard (the arrows would
      // type into them afterwards).
      if (key >= 0) { Widgets.DropFocus(); Move(s, target, key); }
    }

    /// Changes: what the move panel (and the free edit) have done to the
    /// sign here.
    public void DrawChanges(Session s, bool can)
    {
      Prepare(s, can);
      bool hasTarget = s.HasTarget && can;
      Sign target = hasTarget ? s.Target : null;
      bool saved = GUI.enabled;
      bool reset, applied, stepBack;
      // The apply lands the free edit's steps too (SignMove.Write below).
      bool unapplied = pendingNow || (hasTarget && posePending);
      string done = (moved || posed || pendingNow) ? movedText : "";
      Widgets.Space(4);
      using (Widgets.Vertical(Theme.Section))
      {
        using (Widgets.Horizontal())
        {
          GUILayout.Label("Changes", Theme.Label, Widgets.W(Widgets.LabelW));
          GUILayout.Label(!hasTarget ? ""
            : (!moved && !posed && !unapplied) ? "none"
            : done + (hasTarget && posePending
              ? (done.Length > 0 ? " → " : "") + poseText : "")
              + (unapplied ? " · only you see it" : ""),
            unapplied ? Theme.Notice : Theme.Label, Widgets.W(Widgets.RestW));
        }
        // Apply takes 62% of the row after a 30 px margin and Undo takes the rest less an 8 px
        // gap. For example, 500 px of content gives 291.6 px and 170.4 px.
        float wideW = (Widgets.ContentWidth - 30f) * 0.62f;
        float undoW = Widgets.ContentWidth - 30f - wideW - 8f;
        // The apply: the free edit's steps and the pose latched on Content,
        // one press. Undo steps goes back to the last applied sign (or
        // undoes the last reset), Reset to default goes back to the sign as
        // it was built.
        using (Widgets.Horizontal())
        {
          // Apply stays off while a sign would be left without support or the pose has a problem,
          // so nothing that cannot stand is written for every player.
          GUI.enabled = hasTarget && unapplied && unheldNow == null && poseWhy == null;
          applied = Widgets.NextButton("Apply sign coord changes",
            26f, wideW);
          // Undo is on when there are steps to revert or when there is a reset to unmake.
          GUI.enabled = hasTarget && (unapplied || beforeReset != null);
          stepBack = Widgets.Button("Undo steps", Theme.ButtonLess,
            Widgets.W(undoW), Widgets.H(26f));
        }
        using (Widgets.Horizontal())
        {
          GUI.enabled = hasTarget && (moved || posed || pendingNow);
          reset = Widgets.Button("Reset to default",
            Theme.ButtonLess,
            Widgets.W(180f), Widgets.H(26f));
          GUI.enabled = saved;
          GUILayout.Label("as built", Theme.SideNote, Widgets.H(26f));
        }
        // The blockers before the apply: a sign left hovering, and a pose
        // that cannot be applied.
        if (hasTarget && unheldNow != null)
          GUILayout.Label("No support: " + unheldNow, Theme.Warn);
        else if (hasTarget && poseWhy != null)
          GUILayout.Label(poseWhy, Theme.Warn);
      }
      GUI.enabled = saved;
      // Any of this rearranges steps already open: the menu stays up (the
      // fit panel's apply does the same).
      if (reset || applied || stepBack) window.KeepOpen();
      if (reset) window.Act(() => Reset(s, target));
      // The pose target and the block's plan, taken before either path.
      Fit poseTo = s.Held.Fit.Laid(s.Chosen.Fit.Tilt, s.Chosen.Fit.Edge);
      poseTo.Turn = s.Chosen.Fit.Turn;
      SignRecipe heldRecipe = s.Held.Recipe;
      if (applied && hasTarget && posePending)
      {
        window.Act(() =>
        {
          // Applying makes the pose the truth: no undo reaches past this
          // click.
          beforeReset = null;
          Fit before = s.Chosen.Fit;
          // When the pose being applied differs from the chosen one, only its pose parts are taken
          // from the result and the rest of the chosen fit is kept.
          bool refit = !before.Same(poseTo);
          var made = SignFit.Refit(target, poseTo, GlowMode.AsMade, out Fit setTo);
          // A regular sign needs no source; any other kind gets its plan written back, because the
          // refit makes a new object.
          if (made.Count > 0 && heldRecipe.Kind != SignRecipe.Kinds.None)
            // The block keeps its plan as its source.
            SignMarks.SetSource(made[0], heldRecipe.ToString());
          s.Chosen.Fit = refit ? before.WithPose(setTo) : setTo;
          if (made.Count > 0) { window.Select(made[0], true); UpdateMoved(made[0]); }
          return "applied: every player sees it " + SignPose.Describe((float)setTo.Tilt, (float)setTo.Turn) + " now.";
        });
      }
      else if (applied)
        // The steps on the sign (free edit and Reset both), for every
        // player.
        window.Act(() =>
        {
          beforeReset = null;
          Sign root = SignFinder.Root(target);
          // The steps are written before the signs are made again. If the remake throws, the
          // written steps still stand, and the message says so.
          SignMove.Write();
          List<Sign> made;
          try { made = SignPose.Remake(root); }
          catch (InvalidOperationException e)
          {
            // The signs could not be made again: the steps are written,
            // players without the mod see them when they come back.
            UpdateMoved(root);
            return "applied for SignLink players; players without SignLink see it when they come back (the signs could not be made again: " + e.Message + ").";
          }
          if (made.Count > 0) { window.Select(made[0], true); UpdateMoved(made[0]); }
          return "applied: every player sees the sign there now.";
        });
      // Open steps come first: with steps open, Undo reverts them and leaves the reset's undo for
      // a later press.
      BeforeReset back = stepBack && !unapplied ? beforeReset : null;
      if (back != null)
      {
        // The undo is cleared before it runs, so a second click cannot start it twice.
        beforeReset = null;
        window.Act(() => UndoReset(s, back, back.Root, 0));
      }
      else if (stepBack)
        window.Act(() =>
        {
          // Back to the last applied sign; the pose latched on Content goes
          // back to the held one.
          Sign root = SignFinder.Root(target);
          SignMove.Revert();
          UpdateMoved(root);
          Fit was = s.Chosen.Fit.Laid(s.Held.Fit.Tilt, s.Held.Fit.Edge);
          was.Turn = s.Held.Fit.Turn;
          s.Chosen.Fit = was.Same(s.Held.Fit) ? s.Held.Fit : was;
          return "undone: the sign is back as it was last applied.";
        });
    }

    /// The reset's undo, in parts: the pose made again first, then the
    /// applied steps, then the steps not applied; each next part runs
    /// once the sign the last one made is there.
    private string UndoReset(Session s, BeforeReset b, Sign root, int part)
    {
      // Each part runs after the last one's sign has been made. A sign unloaded or removed in
      // between ends the chain, and the reset stays.
      if (!root || SignFinder.Zdo(root) == null)
        return "the reset stays: the sign is gone (unloaded or removed).";
      // The editing panel's pose too: both are back where they were.
      s.Chosen.Fit = b.Chosen;
      // Part 0 only runs when the reset re-posed the sign. Its refit makes a new object, so the
      // next part runs through window.Act on that new root.
      if (part == 0 && b.Remade && b.Tipped)
      {
        // Pose back: same size again, the made glow, its source kept; the
        // steps come back next.
        string plan = SignMarks.Source(root);
        var back = SignFit.Refit(root, SignFit.Read(root, out _, out _, out _)
          .Posed(b.Rotated, b.Tilt, b.Edge), GlowMode.AsMade, out _);
        if (back.Count == 0) return "the sign is gone.";
        // The refit clears the source, so a non-empty plan is written back onto the new sign.
        if (plan.Length > 0) SignMarks.SetSource(back[0], plan);
        window.Select(back[0], true);
        root = back[0];
        window.Act(() => UndoReset(s, b, root, 1));
        return "undoing the reset ...";
      }
      else if (part <= 1 && b.Remade)
        // Back to where the applied steps put it, turned or nudged, and
        // made again; the moving steps not applied come back after it,
        // only the builder sees them.
        if (b.Applied.sqrMagnitude > 1e-8f || Mathf.Abs(b.AppliedTurn) > 0.05f)
        {
          var stack = SignFinder.Stack(root);
          if (b.Applied.sqrMagnitude > 1e-8f) SignMove.Nudge(stack, b.Applied, root);
          if (Mathf.Abs(b.AppliedTurn) > 0.05f) SignMove.Turn(stack, b.AppliedTurn, root);
          var back = SignPose.Remake(root);
          if (back.Count == 0) return "the sign is gone.";
          window.Select(back[0], true);
          // The steps not applied use a finer 0.0001° limit, so even a small scrubber turn comes
          // back.
          if (b.Pending.sqrMagnitude > 1e-8f || Mathf.Abs(b.PendingTurn) > 0.0001f)
          {
            Sign next = back[0];
            window.Act(() => UndoReset(s, b, next, 2));
            return "undoing the reset ...";
          }
          UpdateMoved(back[0]);
          return "the reset is undone: the sign stands where and as it stood before, for everyone.";
        }
      // This is reached when there was no remake, or when the remake moved nothing applied. Only
      // the steps not applied are put back here, and they are not written.
      bool stepsBack = b.Pending.sqrMagnitude > 1e-8f
        || Mathf.Abs(b.PendingTurn) > 0.0001f;
      if (stepsBack)
      {
        var stack = SignFinder.Stack(root);
        if (b.Pending.sqrMagnitude > 1e-8f) SignMove.Nudge(stack, b.Pending, root);
        if (Mathf.Abs(b.PendingTurn) > 0.0001f) SignMove.Turn(stack, b.PendingTurn, root);
      }
      UpdateMoved(root);
      if (!b.Remade) return "the reset is undone: the steps not applied are back (only you see them).";
      return "the reset is undone: the sign stands where and as it stood before" + (stepsBack ? "; the steps not applied are back (only you see them)." : ".");
    }

    /// Reset: the sign goes back to where it was built. Its applied moves
    /// and pose go too and the signs are made again, for every player.
    private string Reset(Session s, Sign target)
    {
      Sign root = SignFinder.Root(target);
      var stack = SignFinder.Stack(root);
      // Applied steps (moved or turned beyond what is still open) need the
      // signs made again.
      Vector3 appliedOff = SignMove.Moved(root) - SignMove.Pending(root);
      bool hasApplied = appliedOff.sqrMagnitude > 1e-8f
        || Mathf.Abs(Mathf.DeltaAngle(
          SignMove.PendingTurn(root), SignMove.Turned(root))) > 0.05f;
      SignPose.Read(root, out float tilt0, out float rotated0, out bool edge0);
      // A tilt or rotation of 0.05° or more means the sign must be refit flat and not just remade.
      bool tipped = Mathf.Abs(tilt0) >= 0.05f || Mathf.Abs(rotated0) >= 0.05f;
      var b = new BeforeReset
      {
        Root = root, Tipped = tipped,
        Edge = edge0,
        Tilt = tilt0,
        Rotated = rotated0,
        Chosen = s.Chosen.Fit,
        Applied = SignMove.Moved(root) - SignMove.Pending(root),
        Pending = SignMove.Pending(root),
        AppliedTurn = Mathf.DeltaAngle(SignMove.PendingTurn(root), SignMove.Turned(root)),
        PendingTurn = SignMove.PendingTurn(root),
      };
      // With nothing applied and no pose, a revert is enough and nothing is remade. The undo then
      // only carries the pending steps, since Remade stays false.
      if (!hasApplied && !tipped)
      {
        // Nothing applied to move off: the only steps are open.
        SignMove.Revert();
        UpdateMoved(root);
        beforeReset = b;
        return "the sign is back where it was built (Undo brings the steps back).";
      }
      // The steps are set back (nudge and turn), then the signs are made
      // again.
      Vector3 moved0 = SignMove.Moved(root);
      float turned0 = SignMove.Turned(root);
      bool nudged = false;
      bool turnedBack = false;
      // The steps are undone in reverse of how they were made, turn first and then nudge, and only
      // those steps that went through. If undoing throws, a revert to the last applied state is
      // the fallback.
      void Undo()
      {
        // The sign goes back where it stood before the reset started.
        try
        {
          if (turnedBack) SignMove.Turn(stack, turned0, root);
          if (nudged) SignMove.Nudge(root, moved0);
        }
        catch (InvalidOperationException)
        {
          SignMove.Revert();
        }
        UpdateMoved(root);
      }
      try
      {
        // The nudge goes first and the turn second. If the turn throws, only the nudge is undone.
        SignMove.Nudge(root, -moved0);
        nudged = true;
        SignMove.Turn(stack, -turned0, root);
        turnedBack = true;
      }
      catch (InvalidOperationException) { Undo(); throw; }
      // Where it was built has to be able to hold the sign now: a moved
      // base can leave nothing under it, and then the reset stops with
      // the sign as it stood, not stranded.
      string blocked = SignMove.Unheld(root);
      // Support is checked after the sign is back in place and before anything is remade, so a
      // failed check needs only the step undo.
      if (blocked != null)
      {
        Undo();
        throw new InvalidOperationException("no support where it was built: " + blocked);
      }
      List<Sign> made;
      try
      {
        if (tipped)
        {
          // The pose goes back to flat, the source kept (the make resets
          // it), and the chosen pose follows.
          string plan = SignMarks.Source(root);
          made = SignFit.Refit(root, SignFit.Read(root, out _, out _, out _)
            .Posed(0, 0, false), GlowMode.AsMade, out _);
          if (made.Count > 0 && plan.Length > 0) SignMarks.SetSource(made[0], plan);
          var ch = s.Chosen.Fit;
          s.Chosen.Fit = ch.Posed(0, 0, ch.Edge);
        }
        else made = SignPose.Remake(root);
      }
      catch (Exception e) when (e is InvalidOperationException || e is ArgumentException)
      {
        // The reset stops with the sign as it stood.
        Undo();
        throw;
      }
      if (made.Count == 0) return "the sign is gone.";
      window.Select(made[0], true);
      UpdateMoved(made[0]);
      // The undo now points at the remade object; Prepare keeps it only while that object stays
      // the target.
      b.Root = made[0];
      b.Remade = true;
      beforeReset = b;
      return "the sign stands where and as it was built: its signs were made again, every player sees it so now (Undo brings it back).";
    }

    /// Turns the sign to the scrubber's angle; the stack is caught at press
    /// time while the targeted sign still qualifies, otherwise the scan
    /// runs late.
    private void Turn(Session s, Sign target, float to)
    {
      // The menu stays up while the scrubber is dragged.
      window.KeepOpen();
      // The stack is kept only when it belongs to this target at press time; otherwise a new scan
      // runs when the turn does.
      List<Sign> stack = s.Stack.Count > 0 && ReferenceEquals(s.Target, target)
        ? s.Stack : null;
      window.Later(() =>
      {
        try
        {
          // A stack whose first sign is destroyed or has no Zdo is dropped and scanned again from
          // the current target.
          if (stack != null && (!stack[0] || SignFinder.Zdo(stack[0]) == null)) stack = null;
          Sign sign = target && SignFinder.Zdo(target) != null ? target : window.Session.Target;
          if (!sign) return;
          Sign root = stack != null ? stack[0] : SignFinder.Root(sign);
          // The scrubber gives an absolute angle and the sign takes a relative turn. For example,
          // at 30° moving to -20° gives a step of -50°.
          float step = Mathf.DeltaAngle(SignMove.Turned(root), to);
          if (Mathf.Abs(step) < 0.01f) return;
          SignMove.Turn(stack ?? SignFinder.Stack(root), step, root);
          UpdateMoved(root);
          window.Say(string.Format("turned the sign {0:0.#}° {1} ({2}).", Mathf.Abs(step), step > 0 ? "clockwise" : "anticlockwise", movedText) + NoSupport(root));
        }
        catch (Exception e) { window.Say("error: " + e.Message); }
      });
    }

    private void Move(Session s, Sign target, int dir)
    {
      // A move keeps the menu up.
      window.KeepOpen();
      // The chosen step, spoken after the move.
      float step = MoveSteps[moveStep];
      // The stack as it stood at the press: the move is of the whole
      // picture.
      List<Sign> stack = s.Stack.Count > 0 && ReferenceEquals(s.Target, target)
        ? s.Stack : null;
      window.Later(() =>
      {
        try
        {
          if (stack != null && (!stack[0] || SignFinder.Zdo(stack[0]) == null)) stack = null;
          Sign sign = target && SignFinder.Zdo(target) != null ? target : window.Session.Target;
          if (!sign) return;
          Sign root = stack != null ? stack[0] : SignFinder.Root(sign);
          // Directions in the root sign's own frame.
          SignPose.Frame(root, out Vector3 right, out Vector3 forward);
          // Down and up use world vertical; left, right and depth use the root's own frame, so
          // "away" follows the way the sign faces.
          Vector3 dir3 = dir == 0 ? -right : dir == 1 ? right
            : dir == 2 ? Vector3.down : dir == 3 ? Vector3.up
            : dir == 4 ? forward : -forward;
          if (stack != null) SignMove.Nudge(stack, dir3 * step, null);
          else SignMove.Nudge(sign, dir3 * step);
          UpdateMoved(root);
          // The moved flag is read after UpdateMoved, so the message tells whether this step
          // brought the sign back to where it was built.
          window.Say("moved the sign " + Length(step) + " " + MoveWords[dir] + " (" + (moved ? movedText + " from where it was built)." : "back where it was built).") + NoSupport(root));
        }
        catch (Exception e) { window.Say("error: " + e.Message); }
      });
    }

    private static readonly KeyCode[] Arrows =
      { KeyCode.LeftArrow, KeyCode.RightArrow, KeyCode.UpArrow, KeyCode.DownArrow };

    /// Arrow keys on the targeted sign (a step per press, shift turns up
    /// and down into away and towards you), with a little repeat while
    /// held; a text box, the console or the chat keeps the keyboard.
    public void Keys()
    {
      // Any IMGUI control with focus, the console or the chat keeps the arrows. Clearing held then
      // stops a repeat from going on in the background.
      if (!window.HasTarget ||
          GUIUtility.keyboardControl != 0 || Console.IsVisible() ||
          (Chat.instance && Chat.instance.HasFocus()))
      {
        held = KeyCode.None;
        return;
      }
      bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
      foreach (KeyCode k in Arrows) if (Input.GetKeyDown(k))
      {
        // The first repeat comes 0.4 s after the press and then every 0.08 s, about 12 steps a
        // second. Shift is read each time, so pressing it mid-hold switches to depth.
        held = k; repeatAt = Time.unscaledTime + 0.4f;
        // Only one arrow is handled per frame; a second key pressed in the same frame waits for a
        // later one.
        Key(k, shift); return;
      }
      if (held == KeyCode.None) return;
      if (!Input.GetKey(held)) { held = KeyCode.None; return; }
      if (Time.unscaledTime >= repeatAt)
      {
        repeatAt = Time.unscaledTime + 0.08f;
        Key(held, shift);
      }
    }

    private void Key(KeyCode k, bool shift)
    {
      int dir = k == KeyCode.LeftArrow ? 0 : k == KeyCode.RightArrow ? 1
        : k == KeyCode.DownArrow ? (shift ? 4 : 2) : (shift ? 5 : 3);
      // Lit while held (a repeat keeps it).
      keyDir = dir;
      keyAt = Time.unscaledTime;
      Move(window.Session, window.Target, dir);
    }

    /// Lit while held, and for a moment after release.
    private GUIStyle KeyStyle(int dir) =>
      keyDir == dir && (held != KeyCode.None || Time.unscaledTime - keyAt < 0.15f)
        ? Theme.ButtonDown : Theme.Button;

    /// "No support." while the steps leave the sign hanging where it is.
    private static string NoSupport(Sign root) =>
      SignMove.Unheld(root) == null ? "" : " No support.";

    /// Reads what was done to the sign into movedText: moved, turned,
    /// tilted and rotated, or where it was built.
    private void UpdateMoved(Sign root)
    {
      Vector3 off = root ? SignMove.Moved(root) : Vector3.zero;
      turned = root ? SignMove.Turned(root) : 0f;
      // The same limits as the reset decide when the sign counts as moved: over 1e-8 squared
      // metres, or over 0.05° of turn.
      moved = off.sqrMagnitude > 1e-8f || Mathf.Abs(turned) > 0.05f;
      float tilt = 0, turn = 0;
      if (root) SignPose.Read(root, out tilt, out turn);
      posed = Mathf.Abs(tilt) >= 0.05f || Mathf.Abs(turn) >= 0.05f;
      if (!moved && !posed) { movedText = "where it was built"; return; }
      var parts = new List<string>();
      if (off.sqrMagnitude > 1e-8f)
      {
        SignPose.Frame(root, out Vector3 right, out Vector3 fwd);
        Part(parts, Vector3.Dot(off, right), "right", "left");
        Part(parts, off.y, "up", "down");
        Part(parts, Vector3.Dot(off, fwd), "towards you", "away");
      }
      if (Mathf.Abs(turned) > 0.05f)
        parts.Add(string.Format("turned {0:0.#}° {1}", Mathf.Abs(turned),
          turned > 0 ? "clockwise" : "anticlockwise"));
      string tip = Fit.TiltWords(tilt);
      if (tip.Length > 0) parts.Add(tip);
      if (Mathf.Abs(turn) >= 0.05f)
        parts.Add(string.Format("rotated {0:0.#}° {1}", Mathf.Abs(turn),
          turn > 0 ? "clockwise" : "anticlockwise"));
      movedText = parts.Count > 0 ? string.Join(", ", parts.ToArray()) : "where it was built";
    }

    /// One signed component into "N cm right"/"N mm left" parts (below
    /// half a millimetre, nothing).
    private static void Part(List<string> parts, float v, string plus, string minus)
    {
      // A part below 0.5 mm is left out because it would print as "0 mm".
      if (Mathf.Abs(v) < 0.0005f)
        return;
      parts.Add(Length(Mathf.Abs(v)) + " " + (v > 0f ? plus : minus));
    }

    /// A distance in metres in words: mm under a centimetre, cm otherwise.
    private static string Length(float m) =>
      m < 0.0095f ? string.Format("{0:0} mm", m * 1000f)
      : string.Format("{0:0.#} cm", m * 100f);
  }
}
