/*
 * Moves the selected sign by steps from a size ladder, turns it with a slider, and offers Apply,
 * Undo and Reset for those changes. Each of the three draw methods calls Prepare first. Prepare
 * snapshots the pending steps, missing support, pose difference and the offset words once per
 * repaint frame, so all three draw from the same values. Pad presses and slider turns are queued
 * through window.Later and act a frame late, on the sign found again at that time. Apply, Reset
 * and Undo run through window.Act as lambdas that return a message string. Reset keeps a
 * BeforeReset record that Undo replays in up to three parts, each queued by the one before. Keys
 * feeds the arrow keys into the same Move path.
 */
using System;
using System.Collections.Generic;
using CynoVex.Kit;
using SignLink.Pictures;
using SignLink.Signs;
using UnityEngine;

// The panel's moving part: nudging the sign by single steps, or turning it. Steps not yet applied are seen by the user alone until they are applied or undone; the arrow keys press the pad's buttons.
namespace SignLink.UI
{
    /// <summary>
    /// One instance per window holds the step choice, key-repeat timing, per-frame snapshots and
    /// the last Reset's undo record between GUI calls.
    /// </summary>
    internal sealed class MovePanel
    {
        // The step ladder the pad moves by.
        private static readonly float[] MoveSteps = { 0.001f, 0.005f, 0.01f, 0.05f, 0.1f, 0.5f, 1f };
        /// <summary>
        /// Parallel to MoveSteps: moveStep indexes both, so index 3 gives 0.05f and "5 cm".
        /// </summary>
        private static readonly string[] MoveStepNames = { "1 mm", "5 mm", "1 cm", "5 cm", "10 cm", "50 cm", "1 m" };
        /// <summary>
        /// Indexed by the direction codes the pad, Move and Key share: 0 left, 1 right, 2 down, 3
        /// up, 4 towards you, 5 away; {0} takes a length from Length.
        /// </summary>
        private static readonly string[] MoveWords = { "{0} left", "{0} right", "{0} down", "{0} up", "{0} towards you", "{0} away" };
        // The keys that play the pad.
        private static readonly KeyCode[] Arrows = { KeyCode.LeftArrow, KeyCode.RightArrow, KeyCode.UpArrow, KeyCode.DownArrow };
        /// <summary>
        /// The owning window, used to queue work (Later, Act), select signs, show messages and read
        /// the current session.
        /// </summary>
        private readonly SignLinkWindow window;
        /// <summary>
        /// Index into MoveSteps and MoveStepNames, read by Move when a step is pressed.
        /// </summary>
        private int moveStep = 3;   // 5 cm by default
        // The arrow key held down, and when it repeats next.
        private KeyCode held;
        /// <summary>
        /// In unscaled time, so the repeat does not depend on the game's time scale.
        /// </summary>
        private float repeatAt;
        /// <summary>
        /// Description of the sign's offset, turn, tilt and rotation from its built state, rebuilt
        /// by UpdateMoved and appended to move and turn messages.
        /// </summary>
        private string movedText = Lang.T("where it was built");
        /// <summary>
        /// Starting at -1 makes the first Prepare find the reading more than 0.5 s old, so it reads
        /// the sign at once.
        /// </summary>
        private float movedAt = -1;
        // The pad button pressed last, and when.
        private int keyDir = -1;
        /// <summary>
        /// Starting at -100 keeps KeyStyle's 0.15 s highlight off until a key is pressed.
        /// </summary>
        private float keyAt = -100;
        /// <summary>
        /// Set by UpdateMoved: moved when the offset or turn passes its threshold, posed when tilt
        /// or rotation is at least 0.05°.
        /// </summary>
        private bool moved, posed;
        /// <summary>
        /// Snapshot from Prepare, so every draw call in a frame sees the same answer.
        /// </summary>
        private bool pendingNow;
        /// <summary>
        /// Text from SignMove.Unheld describing missing support for the pending steps, null when
        /// none; while set, Apply stays disabled.
        /// </summary>
        private string unheldNow;
        /// <summary>
        /// The sign's total turn as last read by UpdateMoved; the slider shows it.
        /// </summary>
        private float turned;
        /// <summary>
        /// The target that movedText was last read for; compared by reference in Prepare.
        /// </summary>
        private Sign movedOf;
        /// <summary>
        /// Words for the chosen pose while it differs from the held one, empty otherwise.
        /// </summary>
        private string poseText = "";
        // The last Reset, for its Undo.
        private BeforeReset beforeReset;
        // The turn chosen on the slider; NaN while none.
        private float chosenTurn = float.NaN;
        /// <summary>
        /// True when the session's chosen fit and held fit differ in pose per Change.SamePose.
        /// </summary>
        private bool posePending;
        /// <summary>
        /// Problem text from ContentTab.PoseProblem; while set, Apply stays disabled and the text
        /// is shown as a warning.
        /// </summary>
        private string poseWhy;
        /// <summary>
        /// Frame count of the last Prepare; -1 lets the first repaint run it.
        /// </summary>
        private int preparedFrame = -1;

        /// <summary>
        /// Snapshot Reset takes before changing anything, split so UndoReset can restore pose,
        /// applied steps and pending steps separately.
        /// </summary>
        private sealed class BeforeReset
        {
            /// <summary>
            /// Replaced by the remade sign at the end of Reset, so Prepare's root check and
            /// UndoReset work on the sign that exists afterwards.
            /// </summary>
            public Sign Root;
            /// <summary>
            /// Remade is set only when Reset made the signs again; Tipped when tilt or rotation was
            /// at least 0.05°.
            /// </summary>
            public bool Remade, Tipped;
            // The applied and the unapplied steps the reset removed.
            public UnityEngine.Vector3 Applied, Pending;
            public bool Edge;
            public float AppliedTurn, PendingTurn;
            /// <summary>
            /// Tilt and rotation as read by SignPose.Read before the reset, put back by UndoReset
            /// part 0.
            /// </summary>
            public float Tilt, Rotated;
            // The editor's chosen fit before the reset.
            public Fit Chosen;
        }

        /// <summary>
        /// The window is required: every action is queued through it.
        /// </summary>
        public MovePanel(SignLinkWindow w) => window = w;

        /// <summary>
        /// After Close, Undo can no longer bring back the last reset.
        /// </summary>
        public void Close() => beforeReset = null;

        // Steps not yet applied, as read at the start of this frame.
        public bool Pending => pendingNow;

        // Drops the steps not yet applied.
        public void DropPending(Session s)
        {
            // Uses the pendingNow snapshot from Prepare, so it does nothing before the panel has
            // been drawn once.
            if (!pendingNow || !s.HasTarget) return;
            var b = SignFinder.Root(s.Target);
            // Drops the unapplied steps, then re-reads the offset words from the sign's root.
            SignMove.Revert();
            UpdateMoved(b);
        }

        /// <summary>
        /// Per-frame snapshot shared by DrawTurn, Draw and DrawChanges; `can` switches the panel
        /// off as if there were no target.
        /// </summary>
        private void Prepare(Session s, bool can)
        {
            // Runs only on Repaint events and once per frame. Values therefore change between
            // frames, and the Layout and Repaint passes of one frame see the same ones, as Unity's
            // immediate-mode GUI requires.
            if (Event.current.type != EventType.Repaint || preparedFrame == Time.frameCount) return;
            preparedFrame = Time.frameCount;
            bool has = s.HasTarget && can;
            var t = has ? s.Target : null;
            // The cast compares references, bypassing UnityEngine.Object's overloaded equality. A
            // new target refreshes the words at once; otherwise they refresh every 0.5 s.
            if ((object)movedOf != t || Time.unscaledTime - movedAt > 0.5f)
            {
                movedOf = t;
                movedAt = Time.unscaledTime;
                // A stack's base stands for the whole stack; without one the target itself is
                // read.
                UpdateMoved(s.Stack.Count > 0 ? s.Stack[0] : t);
            }
            var first = has ? s.First : null;
            // Pending steps are read from the session's first sign, as is the missing-support
            // text.
            pendingNow = has && SignMove.HasPending(first);
            unheldNow = pendingNow ? SignMove.Unheld(first) : null;
            // SignPose.Describe takes floats, so the fit's tilt and turn are cast from whatever
            // type Fit keeps them in.
            posePending = has && !Change.SamePose(s.Held.Fit, s.Chosen.Fit);
            poseWhy = posePending ? ContentTab.PoseProblem(s) : null;
            poseText = posePending ? SignPose.Describe((float)s.Chosen.Fit.Tilt, (float)s.Chosen.Fit.Turn) : "";
            // A reset made on another sign offers no Undo here.
            if (beforeReset != null && (object)beforeReset.Root != first) beforeReset = null;
        }

        // The turn slider: the sign's turn, shown clockwise.
        public void DrawTurn(Session s, bool can)
        {
            // The slider for the sign's turn; a change queues Turn.
            Prepare(s, can);
            bool has = s.HasTarget && can;
            bool g = GUI.enabled;
            GUI.enabled = g && has;
            // The chosen value while it still matches the sign's turn, so the slider doesn't jump.
            float show = !float.IsNaN(chosenTurn) && Mathf.Abs(Mathf.DeltaAngle(turned, chosenTurn)) < 0.01f ? chosenTurn : turned;
            // The range -180 to 180 matches DeltaAngle's output. Example: the slider was set to 45
            // and the sign reads back 45.004; the difference, 0.004, is under 0.01, so the slider
            // keeps showing 45.
            float t = Widgets.Number("move.turn", Lang.T("Turn (clockwise)"), show, -180, 180, 5, "°", "0.#", 0, null);
            GUI.enabled = g;
            // Only a real move of the slider counts, not float noise from the shown value.
            if (has && Mathf.Abs(t - show) > 0.001f)
            {
                // Remembered even when no turn follows, so the slider keeps the chosen value.
                chosenTurn = t;
                // Compared after wrapping: at a turn of -180, choosing 180 gives DeltaAngle 0 and
                // no turn.
                if (Mathf.Abs(Mathf.DeltaAngle(turned, t)) > 0.01f) Turn(s, s.Target, t);
            }
        }

        /// <summary>
        /// The step ladder and the six-button pad; a press calls Move with the chosen direction.
        /// </summary>
        public void Draw(Session s, bool can)
        {
            Prepare(s, can);
            bool has = s.HasTarget && can;
            var t = has ? s.Target : null;
            bool g = GUI.enabled;
            GUI.enabled = g && has;

            // Stays -1 unless a button was pressed this call.
            int dir = -1;
            using (Widgets.Vertical(Theme.Section))
            {
                // The step ladder, as the other multi-choice settings'.
                int ps = Widgets.Choice(Lang.T("Move by"), moveStep, MoveStepNames, 440);
                // The new index is set through window.Later, so this call still draws with the old
                // one.
                if (ps != moveStep) window.Later(() => moveStep = ps);
                Widgets.Space(4);
                using (Widgets.Horizontal())
                {
                    GUILayout.FlexibleSpace();
                    // Empty labels the size of a button pad the row, so ▲ sits above ▼, with ◄ and
                    // ► beside it.
                    GUILayout.Label("", Theme.ButtonGap, Widgets.W(46), Widgets.H(32));
                    // KeyStyle lights the button while its arrow key plays it.
                    if (Widgets.Button("▲", KeyStyle(3), Widgets.W(46), Widgets.H(32))) dir = 3; // up
                    GUILayout.Label("", Theme.ButtonGap, Widgets.W(46), Widgets.H(32));
                    Widgets.Space(20);
                    if (Widgets.Button(Lang.T("Away"), KeyStyle(5), Widgets.W(132), Widgets.H(32))) dir = 5; // away from you
                    GUILayout.FlexibleSpace();
                }
                using (Widgets.Horizontal())
                {
                    GUILayout.FlexibleSpace();
                    if (Widgets.Button("◄", KeyStyle(0), Widgets.W(46), Widgets.H(32))) dir = 0; // left
                    if (Widgets.Button("▼", KeyStyle(2), Widgets.W(46), Widgets.H(32))) dir = 2; // down
                    if (Widgets.Button("►", KeyStyle(1), Widgets.W(46), Widgets.H(32))) dir = 1; // right
                    Widgets.Space(20);
                    if (Widgets.Button(Lang.T("Towards you"), KeyStyle(4), Widgets.W(132), Widgets.H(32))) dir = 4; // towards you
                    GUILayout.FlexibleSpace();
                }
            }
            GUI.enabled = g;
            // GUI.enabled is restored before the move is queued. Focus is dropped so a text field
            // does not keep the keyboard, which would block Keys.
            if (dir >= 0) { Widgets.DropFocus(); Move(s, t, dir); }
        }

        // The changes to apply, with Apply, Undo and Reset.
        public void DrawChanges(Session s, bool can)
        {
            // Shows the change line and the Apply, Undo and Reset buttons, then queues whichever
            // was pressed.
            Prepare(s, can);
            bool has = s.HasTarget && can;
            var t = has ? s.Target : null;
            bool g = GUI.enabled;
            // Either unapplied steps or a chosen pose that differs from the held one.
            bool unapplied = pendingNow || (has && posePending);   // there's a change to apply
            string stepsText = moved || posed || pendingNow ? movedText : "";
            bool reset, apply, undo;

            Widgets.Space(4);
            using (Widgets.Vertical(Theme.Section))
            {
                using (Widgets.Horizontal())
                {
                    GUILayout.Label(Lang.T("Changes"), Theme.Label, Widgets.W(Widgets.LabelW));
                    // Empty without a target, "none" with nothing changed, otherwise the steps and
                    // any pose; Notice style marks what only this user sees.
                    GUILayout.Label(!has ? "" : !moved && !posed && !unapplied ? Lang.T("none") : ChangesLine(stepsText, unapplied), unapplied ? Theme.Notice : Theme.Label, Widgets.W(Widgets.RestW));
                }
                float unit = Widgets.ContentWidth - 30;
                float buttonWidth = unit * 0.62f;
                // Example: ContentWidth 330 gives unit 300, Apply 186 and Undo 300 - 186 - 14 =
                // 100.
                float undoWidth = unit - buttonWidth - 14;
                using (Widgets.Horizontal())
                {
                    // Apply needs a change, support for it, and no pose problem.
                    GUI.enabled = g && has && unapplied && unheldNow == null && poseWhy == null;
                    apply = Widgets.NextButton(Lang.T("Apply sign coord changes"), 26, buttonWidth);
                    // Undo also serves a stored reset. It does not check `has`, so it stays usable
                    // when there is no target.
                    GUI.enabled = g && (unapplied || beforeReset != null);
                    Widgets.Space(6);
                    undo = Widgets.Button(Lang.T("Undo steps"), Theme.ButtonLess, Widgets.W(undoWidth), Widgets.H(26));
                }
                // The Reset choice: where it was built, as it was built.
                Widgets.Space(4);
                using (Widgets.Horizontal())
                {
                    // Reset is offered once the sign differs from its built state in any way.
                    GUI.enabled = g && has && (moved || posed || pendingNow);
                    reset = Widgets.Button(Lang.T("Reset to default"), Theme.ButtonLess, Widgets.W(180), Widgets.H(26));
                    GUI.enabled = g;
                    GUILayout.Label(Lang.T("as built"), Theme.SideNote, Widgets.H(26));
                }
                if (has && unheldNow != null)
                    GUILayout.Label(Lang.F("No support: {0}", unheldNow), Theme.Warn);
                else if (has && poseWhy != null)
                    GUILayout.Label(poseWhy, Theme.Warn);
            }
            GUI.enabled = g;
            // Any of the three actions keeps the window open while its work runs.
            if (reset | apply | undo) window.KeepOpen();
            if (reset) window.Act(() => Reset(s, t));
            // The target pose is built now, at the click, from the held fit with the chosen tilt,
            // edge and turn. The held recipe is captured the same way.
            var poseTo = s.Held.Fit.Laid(s.Chosen.Fit.Tilt, s.Chosen.Fit.Edge);
            poseTo.Turn = s.Chosen.Fit.Turn;
            var heldRecipe = s.Held.Recipe;
            // A pending pose takes the refit path. Otherwise Apply writes the steps and makes the
            // signs again.
            if (apply && has && posePending) window.Act(() =>
            {
                beforeReset = null;   // an applied pose leaves the last reset nothing to undo
                var before = s.Chosen.Fit;
                // When the chosen fit differs from the target in more than pose, WithPose keeps
                // its other settings and takes only the applied pose.
                bool merge = !before.Same(poseTo);
                var re = SignFit.Refit(t, poseTo, GlowMode.AsMade, out Fit applied);
                // The remade sign is marked with the held recipe as its source, unless the recipe
                // kind is None.
                if (re.Count > 0 && heldRecipe.Kind != RecipeKind.None) SignMarks.SetSource(re[0], heldRecipe.ToString());
                s.Chosen.Fit = merge ? before.WithPose(applied) : applied;
                if (re.Count > 0) { window.Select(re[0]); UpdateMoved(re[0]); }
                return Lang.F("applied: every player sees it {0} now.", SignPose.Describe((float)applied.Tilt, (float)applied.Turn));
            });
            else if (apply) window.Act(() =>
            {
                beforeReset = null;   // applied steps leave the last reset nothing to undo
                var root = SignFinder.Root(t);
                // The steps are written first. If Remake then throws, they stay written, and the
                // message says which players see them.
                SignMove.Write();
                List<Sign> re;
                try
                {
                    re = SignPose.Remake(root);
                }
                catch (InvalidOperationException e)
                {
                    UpdateMoved(root);
                    return Lang.F("applied for SignLink players; players without SignLink see it when they come back (the signs could not be made again: {0}).", e.Message);
                }
                if (re.Count > 0) { window.Select(re[0]); UpdateMoved(re[0]); }
                return Lang.T("applied: every player sees the sign there now.");
            });
            // Undo brings back a reset only when nothing is unapplied; otherwise it reverts those
            // changes and keeps the reset record for a later Undo.
            var onReset = undo && !unapplied ? beforeReset : null;
            if (onReset != null)
            {
                // Cleared before queuing, so a second click cannot replay the same reset.
                beforeReset = null;
                window.Act(() => UndoReset(s, onReset, onReset.Root, 0));
            }
            else if (undo) window.Act(() =>
            {
                var root = SignFinder.Root(t);
                SignMove.Revert();   // forget the steps not applied
                UpdateMoved(root);
                // The chosen fit gets the held tilt, edge and turn. Held.Fit itself is used when
                // they match, so Prepare finds no pose pending.
                var fit = s.Chosen.Fit.Laid(s.Held.Fit.Tilt, s.Held.Fit.Edge);
                fit.Turn = s.Held.Fit.Turn;
                s.Chosen.Fit = fit.Same(s.Held.Fit) ? s.Held.Fit : fit;
                return Lang.T("undone: the sign is back as it was last applied.");
            });
        }

        // Undoes one Reset in parts: the pose first, then the applied steps, then the steps not applied.
        private string UndoReset(Session s, BeforeReset b, Sign root, int part)
        {
            // Part 0 puts the pose back, part 1 the applied steps, part 2 the pending steps. Every
            // part checks first that the sign still exists.
            if (!root || SignFinder.Zdo(root) == null)
                return Lang.T("the reset stays: the sign is gone (unloaded or removed).");
            // The editor's chosen fit is restored in every part, so whichever part ends the chain
            // leaves it as before.
            s.Chosen.Fit = b.Chosen;
            if (part == 0 && b.Remade && b.Tipped)
            {
                // The pose back onto the sign, keeping its source mark.
                string src = SignMarks.Source(root);
                var shown = SignFit.Read(root, out _, out _, out _);
                // Puts back the stored rotation, tilt and edge on the fit read from the sign.
                var re = SignFit.Refit(root, shown.Posed(b.Rotated, b.Tilt, b.Edge), GlowMode.AsMade, out _);
                if (re.Count == 0) return Lang.T("the sign is gone.");
                if (src.Length > 0) SignMarks.SetSource(re[0], src);
                window.Select(re[0]);
                root = re[0];
                // Refit returns new signs, so the next part runs on the first of them.
                window.Act(() => UndoReset(s, b, root, 1));
                return Lang.T("undoing the reset ...");
            }
            // Also reached at part 0 when the sign was remade but not tipped. With no applied
            // steps worth restoring, control falls through to the pending steps.
            if (part <= 1 && b.Remade)
            {
                // Thresholds: squared length 1e-8 is an offset of 0.1 mm; the applied turn needs
                // more than 0.05°.
                if (b.Applied.sqrMagnitude > 1e-8 || Mathf.Abs(b.AppliedTurn) > 0.05f)
                {
                    var stk = SignFinder.Stack(root);
                    if (b.Applied.sqrMagnitude > 1e-8) SignMove.Nudge(stk, b.Applied, root);
                    if (Mathf.Abs(b.AppliedTurn) > 0.05f) SignMove.Turn(stk, b.AppliedTurn, root);
                    // The steps are remade into the signs so every player sees them; part 2 then
                    // runs on the remade sign.
                    var made = SignPose.Remake(root);
                    if (made.Count == 0) return Lang.T("the sign is gone.");
                    window.Select(made[0]);
                    if (b.Pending.sqrMagnitude > 1e-8 || Mathf.Abs(b.PendingTurn) > 0.0001f)
                    {
                        var rt = made[0];
                        window.Act(() => UndoReset(s, b, rt, 2));
                        return Lang.T("undoing the reset ...");
                    }
                    UpdateMoved(made[0]);
                    return Lang.T("the reset is undone: the sign stands where and as it stood before, for everyone.");
                }
            }
            // Pending steps have a finer turn threshold, 0.0001°, than applied ones.
            bool stepsBack = b.Pending.sqrMagnitude > 1e-8 || Mathf.Abs(b.PendingTurn) > 0.0001f;
            if (stepsBack)
            {
                var stk = SignFinder.Stack(root);
                if (b.Pending.sqrMagnitude > 1e-8) SignMove.Nudge(stk, b.Pending, root);
                if (Mathf.Abs(b.PendingTurn) > 0.0001f) SignMove.Turn(stk, b.PendingTurn, root);
            }
            UpdateMoved(root);
            // Without Remade, the reset only dropped pending steps, so bringing them back is the
            // whole undo.
            if (!b.Remade) return Lang.T("the reset is undone: the steps not applied are back (only you see them).");
            return stepsBack
                ? Lang.T("the reset is undone: the sign stands where and as it stood before; the steps not applied are back (only you see them).")
                : Lang.T("the reset is undone: the sign stands where and as it stood before.");
        }

        // The sign back where and as it was built, made again so every player sees it so; the Undo keeps what was removed.
        private string Reset(Session s, Sign target)
        {
            // Throws InvalidOperationException when the walk-back fails or the built position
            // lacks support, after putting the steps back.
            var root = SignFinder.Root(target);
            var stack = SignFinder.Stack(root);
            // Applied is total minus pending: a total of (0.1, 0, 0) with (0.05, 0, 0) pending
            // leaves 0.05 applied, squared 0.0025, well over 1e-8.
            var appliedOff = SignMove.Moved(root) - SignMove.Pending(root);
            // Applied turn is the total turn minus the pending turn, wrapped. For example, a total
            // of 30° with 10° pending is 20° applied, so the sign has applied steps.
            bool hasApplied = appliedOff.sqrMagnitude > 1e-8f || Mathf.Abs(Mathf.DeltaAngle(SignMove.PendingTurn(root), SignMove.Turned(root))) > 0.05f;
            SignPose.Read(root, out var tilt, out var rot, out var edge);
            // The same 0.05° threshold UpdateMoved uses for posed.
            bool tipped = Mathf.Abs(tilt) >= 0.05f || Mathf.Abs(rot) >= 0.05f;
            // Taken before any change, so Undo can restore the editor's fit, the pose and both
            // kinds of steps.
            var back = new BeforeReset { Root = root, Tipped = tipped, Edge = edge, Tilt = tilt, Rotated = rot, Chosen = s.Chosen.Fit, Applied = SignMove.Moved(root) - SignMove.Pending(root), Pending = SignMove.Pending(root), AppliedTurn = Mathf.DeltaAngle(SignMove.PendingTurn(root), SignMove.Turned(root)), PendingTurn = SignMove.PendingTurn(root) };
            // With only pending steps and no pose, no sign needs remaking; the record keeps Remade
            // false.
            if (!hasApplied && !tipped)
            {
                SignMove.Revert();   // only steps not applied: dropping them is the reset
                UpdateMoved(root);
                beforeReset = back;
                return Lang.T("the sign is back where it was built (Undo brings the steps back).");
            }
            // The steps walked back, undone again if the reset can't complete.
            var moved0 = SignMove.Moved(root);
            float turned0 = SignMove.Turned(root);
            bool nudged = false, turnedBack = false;
            // Restores only what succeeded, in reverse order. If that throws too, the steps are
            // reverted instead.
            void Undo()
            {
                try
                {
                    if (turnedBack) SignMove.Turn(stack, turned0, root);
                    if (nudged) SignMove.Nudge(root, moved0);
                }
                catch (InvalidOperationException) { SignMove.Revert(); }
                UpdateMoved(root);
            }
            try
            {
                // The offset is walked back on the sign; the turn is walked back on the whole
                // stack.
                SignMove.Nudge(root, -moved0);
                nudged = true;
                SignMove.Turn(stack, -turned0, root);
                turnedBack = true;
            }
            catch (InvalidOperationException)
            {
                Undo();
                throw;
            }
            // Checked at the built position, after the walk-back; missing support undoes it and
            // reports why.
            var unheld = SignMove.Unheld(root);
            if (unheld != null)
            {
                Undo();
                throw new InvalidOperationException(Lang.F("no support where it was built: {0}", unheld));
            }
            List<Sign> re;
            try
            {
                // A tipped sign is refitted with zero tilt and rotation; an untipped one is only
                // made again.
                if (tipped)
                {
                    // The source mark kept across the remake.
                    string src = SignMarks.Source(root);
                    var fit = SignFit.Read(root, out _, out _, out _);
                    re = SignFit.Refit(root, fit.Posed(0, 0, false), GlowMode.AsMade, out _);
                    if (re.Count > 0 && src.Length > 0) SignMarks.SetSource(re[0], src);
                    // The editor's pose reset too, its edge kept.
                    var ch = s.Chosen.Fit;
                    // Tilt and rotation set to zero, edge kept.
                    s.Chosen.Fit = ch.Posed(0, 0, ch.Edge);
                }
                else re = SignPose.Remake(root);
            }
            catch (Exception e) when (e is InvalidOperationException || e is ArgumentException)
            {
                Undo();
                throw;
            }
            // With no remade sign, the record is not stored, so Undo has no reset to bring back.
            if (re.Count == 0) return Lang.T("the sign is gone.");
            window.Select(re[0]);
            UpdateMoved(re[0]);
            // The undo record now points at the remade sign.
            back.Root = re[0];
            back.Remade = true;
            beforeReset = back;
            return Lang.T("the sign stands where and as it was built: its signs were made again, every player sees it so now (Undo brings it back).");
        }

        // Turns the sign to the given angle, one frame late.
        private void Turn(Session s, Sign target, float to)
        {
            // Queues a turn to an absolute angle, applied as a difference from the sign's current
            // turn.
            window.KeepOpen();
            // The session's stack is used only when the target is still the session's target.
            var stack = s.Stack.Count > 0 && (object)s.Target == target ? s.Stack : null;
            window.Later(() =>
            {
                try
                {
                    // A stack whose base is gone is dropped, and the stack is looked up again from
                    // the root.
                    if (stack != null && (!stack[0] || SignFinder.Zdo(stack[0]) == null))
                        stack = null;
                    // Falls back to the session's current target when the captured one is gone.
                    var t = target && SignFinder.Zdo(target) != null ? target : window.Session.Target;
                    if (!t) return;
                    var root = stack != null ? stack[0] : SignFinder.Root(t);
                    // The shortest way round: from 170 to -170, DeltaAngle gives 20, a 20°
                    // clockwise turn instead of 340° back.
                    float diff = Mathf.DeltaAngle(SignMove.Turned(root), to);
                    if (Mathf.Abs(diff) < 0.01f) return;
                    SignMove.Turn(stack ?? SignFinder.Stack(root), diff, root);   // the whole stack, kept in step with its base
                    UpdateMoved(root);
                    // A positive difference is reported as clockwise, the sign the slider uses.
                    window.Say(Lang.F(diff > 0 ? "turned the sign {0:0.#}° clockwise ({1})." : "turned the sign {0:0.#}° anticlockwise ({1}).", Mathf.Abs(diff), movedText) + NoSupport(root));
                }
                catch (Exception e) { window.Say("error: " + e.Message); }
            });
        }

        // Moves the sign one step in the given direction, one frame late.
        private void Move(Session s, Sign target, int dir)
        {
            // Queues one step of the chosen size in direction `dir`, 0 to 5 as in MoveWords.
            window.KeepOpen();
            // The step size is read at the press, not when the queued move runs.
            float step = MoveSteps[moveStep];
            var stack = s.Stack.Count > 0 && (object)s.Target == target ? s.Stack : null;
            window.Later(() =>
            {
                try
                {
                    if (stack != null && (!stack[0] || SignFinder.Zdo(stack[0]) == null))
                        stack = null;
                    var t = target && SignFinder.Zdo(target) != null ? target : window.Session.Target;
                    if (!t) return;
                    // The whole stack moves with its base.
                    var root = stack != null ? stack[0] : SignFinder.Root(t);
                    // Sideways and away come from the sign's own frame; up and down are world
                    // axes.
                    SignPose.Frame(root, out var sideways, out var away);
                    var dir3 = dir == 0 ? -sideways : dir == 1 ? sideways : dir == 2 ? Vector3.down : dir == 3 ? Vector3.up : dir == 4 ? away : -away;
                    // A stack moves together; a single sign moves alone.
                    if (stack != null) SignMove.Nudge(stack, dir3 * step, null);
                    else SignMove.Nudge(t, dir3 * step);
                    UpdateMoved(root);
                    string way = Lang.F(MoveWords[dir], Length(step));
                    // `moved` is read after UpdateMoved, so a step that cancels the offset reports
                    // "back where it was built".
                    window.Say((moved ? Lang.F("moved the sign {0} ({1} from where it was built).", way, movedText) : Lang.F("moved the sign {0} (back where it was built).", way)) + NoSupport(root));
                }
                catch (Exception e) { window.Say("error: " + e.Message); }
            });
        }

        // The arrow keys play the pad: a pressed key steps once, a held one repeats.
        public void Keys()
        {
            // Not while there's no target, a text field has focus, or the console or chat is open.
            if (!window.HasTarget || GUIUtility.keyboardControl != 0 || Console.IsVisible()
                || (Chat.instance && Chat.instance.HasFocus()))
            {
                // Clearing the held key stops a repeat from resuming when focus comes back.
                held = KeyCode.None;
                return;
            }
            // Shift turns up/down into away/towards.
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // At most one new press is handled per frame, the first in Arrows order.
            foreach (var k in Arrows)
                if (Input.GetKeyDown(k))
                {
                    held = k;
                    // First repeat after 0.4 s, then every 0.08 s: a press at 10.0 steps at 10.0,
                    // 10.4, 10.48 and so on.
                    repeatAt = Time.unscaledTime + 0.4f;
                    Key(k, shift);
                    return;
                }
            if (held == KeyCode.None) return;
            // Letting go of the held key ends the repeat.
            if (!Input.GetKey(held)) { held = KeyCode.None; return; }
            // Shift is read on every repeat, so pressing it mid-hold switches up/down to
            // away/towards.
            if (Time.unscaledTime >= repeatAt) { repeatAt = Time.unscaledTime + 0.08f; Key(held, shift); }
        }

        // One step for the key, lighting the matching pad button.
        private void Key(KeyCode k, bool shift)
        {
            // Left gives 0 and Right 1. Down gives 2, or 4 with shift. Any other key, which here
            // is Up, gives 3, or 5 with shift.
            int dir = k == KeyCode.LeftArrow ? 0 : k == KeyCode.RightArrow ? 1 : k == KeyCode.DownArrow ? (shift ? 4 : 2) : (shift ? 5 : 3);
            keyDir = dir;
            keyAt = Time.unscaledTime;
            // Uses the window's current session and target, like a pad press.
            Move(window.Session, window.Target, dir);
        }

        /// <summary>
        /// Lit while any key is held, or for 0.15 s after the press.
        /// </summary>
        private GUIStyle KeyStyle(int dir) => keyDir == dir && (held != KeyCode.None || Time.unscaledTime - keyAt < 0.15f) ? Theme.ButtonDown : Theme.Button;

        /// <summary>
        /// Empty when the sign has support, otherwise a short note for the end of a message.
        /// </summary>
        private static string NoSupport(Sign root) => SignMove.Unheld(root) != null ? " " + Lang.T("No support.") : "";

        /// <summary>
        /// Example: "5 cm left" with a pose pending gives "5 cm left → " plus the pose words, then
        /// " · only you see it" while waiting.
        /// </summary>
        private string ChangesLine(string stepsText, bool waiting)
        {
            string line = stepsText + (posePending ? (stepsText.Length > 0 ? " → " : "") + poseText : "");
            return waiting ? Lang.F("{0} · only you see it", line) : line;
        }

        // Reads where and how the sign stands against where it was built, into the words shown.
        private void UpdateMoved(Sign root)
        {
            // Without a root, the offset and turn count as zero and the text becomes "where it was
            // built".
            var ofs = root ? SignMove.Moved(root) : Vector3.zero;
            turned = root ? SignMove.Turned(root) : 0f;
            // Squared length 1e-8 is 0.1 mm; the turn must pass 0.05°.
            moved = ofs.sqrMagnitude > 1e-8f || Mathf.Abs(turned) > 0.05f;
            float tilt = 0, rotation = 0;
            if (root) SignPose.Read(root, out tilt, out rotation);
            posed = Mathf.Abs(tilt) >= 0.05f || Mathf.Abs(rotation) >= 0.05f;
            if (!moved && !posed)
            {
                movedText = Lang.T("where it was built");
                return;
            }
            var parts = new List<string>();
            // The offset is split along the sign's own axes, so "left" and "away" are as seen
            // facing it.
            if (ofs.sqrMagnitude > 1e-8f)
            {
                SignPose.Frame(root, out var right, out var away);
                Part(parts, Vector3.Dot(ofs, right), MoveWords[1], MoveWords[0]);   // to either side
                Part(parts, ofs.y, MoveWords[3], MoveWords[2]);                     // up or down
                Part(parts, Vector3.Dot(ofs, away), MoveWords[4], MoveWords[5]);    // far or to you
            }
            if (Mathf.Abs(turned) > 0.05f) parts.Add(Lang.F(turned > 0 ? "turned {0:0.#}° clockwise" : "turned {0:0.#}° anticlockwise", Mathf.Abs(turned)));
            var tiltText = Fit.TiltWords(tilt);
            if (tiltText.Length > 0) parts.Add(tiltText);
            if (Mathf.Abs(rotation) >= 0.05f) parts.Add(Lang.F(rotation > 0 ? "rotated {0:0.#}° clockwise" : "rotated {0:0.#}° anticlockwise", Mathf.Abs(rotation)));
            // Parts can be empty even when moved is set: a 0.3 mm offset passes the 0.1 mm test
            // but each axis falls under Part's 0.5 mm, so the text stays "where it was built".
            movedText = parts.Count > 0 ? string.Join(Lang.Comma, parts.ToArray()) : Lang.T("where it was built");
        }

        private static void Part(List<string> parts, float v, string plus, string minus)
        {
            // Axis components under half a millimetre are not shown.
            if (Mathf.Abs(v) < 0.0005f) return;
            parts.Add(Lang.F(v > 0 ? plus : minus, Length(Mathf.Abs(v))));
        }

        /// <summary>
        /// Below 0.0095 m the length is shown in whole mm, else in cm to one decimal: 0.005 gives
        /// "5 mm", 0.0095 gives "1 cm", 1 gives "100 cm".
        /// </summary>
        private static string Length(float m) => m < 0.0095f ? $"{m * 1000:0} mm" : $"{m * 100:0.#} cm";
    }
}
