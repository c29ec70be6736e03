using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using CynoVex.Kit;
using SignLink.Signs;
using UnityEngine;

namespace SignLink.UI {

    /// <summary>A percentage slider for the chosen fit's scale. The fit's scale
    /// is taken over only when it moved since it was last seen.</summary>
    internal sealed class SizeRows {
        readonly string key;
        float pct = 100f, seenPct = 100f;

        public SizeRows(string key) { this.key = key; }

        public void Draw(Session s, Vector2 naturalM, bool movable,
            string hint, Func<double, double> scale = null) {
            // The panel takes the kept scale and writes back only on Layout, so both passes of one
            // frame draw the same value.
            bool fresh = Event.current.type == EventType.Layout;
            float keptScale = (float)(s.Chosen.Fit.Scale * 100.0);
            // The kept scale wins only when something else moved it since the last write, so a
            // drag in progress is not overwritten; 1.25 becomes 125 per cent.
            if (fresh && Math.Abs(keptScale - seenPct) > 0.001f) pct = seenPct = keptScale;

            bool was = GUI.enabled;
            using (Widgets.Vertical(Theme.Section)) {
                // An immovable fit greys the slider, and the previous enabled state is restored
                // afterwards.
                GUI.enabled = was && movable;
                pct = Widgets.SizeRows(key, pct, naturalM, scale);
                GUI.enabled = was;
            }
            if (hint != null) Widgets.Hint(hint);

            // The slider's percentage goes back to the fit as a factor, so 80 becomes 0.8; seenPct
            // keeps the next frame from treating its own write as an outside change.
            if (fresh) { s.Chosen.Fit.Scale = pct / 100.0; seenPct = pct; }
        }
    }

    /// <summary>
    /// Remembers which source page was last left outside editing, so a newly
    /// chosen slot returns to it.
    /// </summary>
    internal sealed class SourceFollow {
        object shownFor;

        /// <summary>The page last shown outside editing.</summary>
        public int OwnAt { get; private set; }

        /// <summary>Marks the page left; while editing it is not kept.</summary>
        public void Leaving(bool editing, int at) {
            // A page visited while editing is never remembered as the own page.
            if (!editing) OwnAt = at;
        }

        /// <summary>Chooses the page to show, and keeps the page's own.</summary>
        public int Follow(object chosen, bool editing, int at) {
            // The same slot as before keeps its page; only outside editing does that page become
            // the one to return to.
            if (chosen == shownFor) {
                if (!editing) OwnAt = at;
                return at;
            }
            shownFor = chosen;
            // A newly chosen slot returns to the remembered page, but while editing it stays where
            // it is.
            return editing ? at : OwnAt;
        }
    }

    /// <summary>
    /// One tab of the window: its title, and its body and footer.
    /// </summary>
    internal abstract class Tab {
        protected readonly SignLinkWindow Window;

        public abstract string Title { get; }

        protected Tab(SignLinkWindow window) { Window = window; }

        /// <summary>Whether the tab works on the picked sign.</summary>
        public virtual bool UsesTarget { get { return false; } }

        /// <summary>Called when the window opens.</summary>
        public virtual void OnOpen() { }

        /// <summary>Called when the window closes.</summary>
        public virtual void OnClose() { }

        /// <summary>Releases what the tab and its children hold.</summary>
        public virtual void OnDestroy() { }

        /// <summary>The body.</summary>
        public abstract void Body();

        /// <summary>A tab's footer, from its area's bottom.</summary>
        public virtual void Footer() { }

        /// <summary>A tab's part which is pinned above the scroll.</summary>
        public virtual void Pinned() { }
    }

    /// <summary>
    /// The Content tab: the content kinds, one page each.
    /// </summary>
    internal sealed class ContentTab : Tab {
        readonly Sources.Source[] sources;
        /// <summary>The kinds' names, made once for the toolbar.</summary>
        string[] names;
        int at;                          // the source on the page

        /// <summary>The held up or down arrow, and when it next repeats.</summary>
        KeyCode arrowHeld;
        float arrowAt;

        /// <summary>Whether any source is still working.</summary>
        public static bool SourcesBusy;

        /// <summary>The last pose check, against what it was taken of.</summary>
        static string poseKey, poseWhy;
        static float poseAt;

        /// <summary>Whether the pose is refused on a weak reason or for lack of support.</summary>
        internal static bool PoseUnheld;
        static bool poseWeak;

        static bool calculatingSaid;

        readonly SourceFollow follow = new SourceFollow();

        public ContentTab(SignLinkWindow w) : base(w) {
            sources = new Sources.Source[] {
                new Sources.ArtSource(),
                new Sources.PictureSource(),
                new Sources.TextSource()
            };
            // A recipe is loaded by the source of its kind, which then becomes the page.
            w.Session.LoadInto = (r, into) => {
                // Only the first source whose kind matches is tried; a failed load returns false
                // and keeps the current page.
                for (int i = 0; i < sources.Length; i++) {
                    if (sources[i].Kind != r.Kind) continue;
                    if (!sources[i].Load(r, into, w.Session)) return false;
                    // The page being left is remembered before the page changes.
                    follow.Leaving(w.Session.Editing, at);
                    // OnLeave runs only on a real change of page, never when the same source loads
                    // again.
                    if (at != i) sources[at].OnLeave();
                    at = i;
                    return true;
                }
                return false;
            };
        }

        public override string Title { get { return "2 Content"; } }
        public override bool UsesTarget { get { return true; } }

        public override void OnOpen() {
            foreach (var s in sources) s.OnOpen();
        }

        public override void OnClose() {
            foreach (var s in sources) s.OnClose();
        }

        public Sources.Source Current { get { return sources[at]; } }

        /// <summary>Left and right fold the current source; up and down step
        /// through it, repeating while held. Nothing happens while typing, in
        /// the console or chat, or before the source is ready.</summary>
        public void Keys(Session s) {
            // Keyboard focus in a text field, the console, chat or an unready source ends any held
            // repeat, so keys typed there never step the source.
            if (GUIUtility.keyboardControl != 0 || Console.IsVisible()
                || (Chat.instance && Chat.instance.HasFocus()) || !Sources.Source.Ready(s)) {
                arrowHeld = KeyCode.None;
                return;
            }
            if (Input.GetKeyDown(KeyCode.LeftArrow)) sources[at].Fold(s, false);
            else if (Input.GetKeyDown(KeyCode.RightArrow)) sources[at].Fold(s, true);

            var key = Input.GetKeyDown(KeyCode.UpArrow) ? KeyCode.UpArrow
                : Input.GetKeyDown(KeyCode.DownArrow) ? KeyCode.DownArrow : KeyCode.None;
            if (key != KeyCode.None) {
                arrowHeld = key;
                // A fresh press steps once, then waits 0.4 s before repeating.
                arrowAt = Time.unscaledTime + 0.4f;
            }
            else if (arrowHeld != KeyCode.None && Input.GetKey(arrowHeld)
                && Time.unscaledTime >= arrowAt) {
                key = arrowHeld;
                // While the key is held, it repeats every 0.12 s after the first delay.
                arrowAt = Time.unscaledTime + 0.12f;
            }
            else if (arrowHeld != KeyCode.None && !Input.GetKey(arrowHeld)) {
                arrowHeld = KeyCode.None;
            }
            if (key != KeyCode.None) sources[at].Step(s, key == KeyCode.UpArrow ? -1 : 1);
        }

        public override void Pinned() {
            var w = Window;
            var s = w.Session;
            // The names are built once from the sources' titles, which are taken to stay the same.
            if (names == null) names = Array.ConvertAll(sources, x => x.Title);
            int pick = Widgets.Toolbar(at, names, Theme.Tab, Widgets.W(Widgets.ContentWidth - 30f));
            if (pick == at) return;
            // The page changes after the frame, because IMGUI must see the same controls in Layout
            // and Repaint.
            w.Later(delegate {
                Current.OnLeave();
                at = pick;
                // A new kind begins with no recipe of its own.
                s.Chosen.Recipe = SignRecipe.None;
                // A held item of the same kind keeps its light; other kinds start with none set.
                s.Chosen.Light = s.Editing && sources[pick].Kind == s.Held.Recipe.Kind
                    ? Change.LightOf(s.Held) : default(Pictures.GlowMode);
                w.ScrollToTop();
            });
        }

        public override void OnDestroy() {
            foreach (var s in sources) s.Dispose();
        }

        public override void Body() {
            var s = Window.Session;
            // Follow and Tick run only on Layout, so a page can change only between frames and
            // never between the two passes.
            if (Event.current.type == EventType.Layout) {
                Follow(s);
                Current.Tick(s, Time.unscaledTime);
            }
            Current.Draw(s, Window, Time.unscaledTime);
        }

        /// <summary>Updates whether any source is busy, and moves to the page the
        /// chosen slot follows.</summary>
        public void Follow(Session s) {
            // Every source is checked, not just the current one, so work started on another page
            // still counts as busy.
            SourcesBusy = Array.Exists(sources, delegate (Sources.Source x) { return x.Busy; });
            int next = follow.Follow(s.Chosen, s.Editing, at);
            if (next == at) return;
            Current.OnLeave();
            at = next;
        }

        public override void Footer() {
            var s = Window.Session;
            var src = Current;
            var verb = s.Verb;
            bool has = s.HasTarget;
            // Placing, putting and updating weigh the content; other verbs only the session's reason.
            bool weighs = verb == Verb.Place || verb == Verb.Put || verb == Verb.Update;
            // The first reason found wins: the source's problem, then its limit, then the
            // session's reason.
            string problem = has ? (weighs ? (src.Problem(s) ?? src.Limit(s) ?? s.Reason)
                : s.Reason) : null;
            GUI.enabled = has && problem == null;
            if (Widgets.NextButton(!has ? "Select a sign first"
                : problem != null && src.Calculating(s) ? "Calculating ..." : "Next ▸", 36f)) {
                Window.Later(delegate { Window.ShowTab("3 Place"); });
            }
            GUI.enabled = true;
            AreaMeter.Draw(s, Change.AreaBytes(verb, src.Bytes(s)), true);
            if (has && problem != null) Widgets.Hint(problem);
            else if (has && Plugin.Preview.Showing) Widgets.Hint("Preview: only you");
        }

        /// <summary>The button's words: whether the sign's pose, the content, or both change.</summary>
        static string VerbLabel(Session s, Verb v) {
            var f = s.Chosen.Fit;
            // More than 0.05 away from the sign's own tilt or turn means the sign itself moves;
            // DeltaAngle makes 359 and 1 only 2 apart.
            bool onSign = Math.Abs(f.Tilt - s.SignTilt) > 0.05
                || Math.Abs(Mathf.DeltaAngle((float)f.Turn, s.SignTurn)) > 0.05;
            bool onContent = v == Verb.Place || v == Verb.Put || v == Verb.Update
                || Change.SizeChanged(s.Held, s.Chosen)
                || Change.PlaceChanged(s.Held, s.Chosen)
                || Change.LightChanged(s.Held, s.Chosen);
            if (onSign && onContent) return "Update sign and content";
            return onContent ? "Update content" : "Update sign";
        }

        /// <summary>The page's action button, with its confirmation and its reasons.</summary>
        public static void DrawVerbButton(SignLinkWindow w, Sources.Source src, Confirm confirm) {
            var s = w.Session;
            var v = s.Verb;
            string problem = src.Problem(s) ?? src.Limit(s) ?? s.Reason;
            // What a confirmation is armed for.
            string pending = s.Chosen.Recipe + "|" + s.Chosen.Fit.Describe(s.Chosen.Light);
            var poseProblem = PoseProblem(s);
            if (!s.HasTarget) Grey("Select a sign first", null);
            else if (v == Verb.None) Grey("As it is",
                s.Chosen.Recipe.Kind == SignRecipe.Kinds.None ? null : problem);
            else if (v == Verb.Apply || v == Verb.Refit) {
                // Apply and Refit skip the weight check, but still wait for the session's reason,
                // the pose and any busy work.
                GUI.enabled = s.Reason == null && poseProblem == null && !w.Busy && !SourcesBusy;
                var apply = VerbLabel(s, v);
                if (Widgets.NextButton(w.Busy ? "Working ..." : apply, 36f)) {
                    // CloseAfterPut is set before the act starts, so the window closes when the
                    // act ends.
                    w.CloseAfterPut();
                    Perform(w, src, v);
                }
                GUI.enabled = true;
                if (s.Reason != null) Widgets.Hint(s.Reason);
                else if (poseProblem != null)
                    GUILayout.Label(poseProblem, Theme.Warn);
            }
            else if (!src.Busy && confirm.Armed(pending)) {
                if (confirm.Ask(w, "Put it on anyway", problem)) {
                    // A confirmation can keep the window open instead of closing it after the put.
                    if (confirm.KeepsOpen) w.KeepOpen(); else w.CloseAfterPut();
                    src.Act(s, w, v);
                }
            }
            else {
                bool busy = src.Busy || w.Busy || SourcesBusy;
                GUI.enabled = problem == null && poseProblem == null && !busy;
                bool calculating = (problem != null || busy) && src.Calculating(s);
                Stuck(calculating, problem);
                if (Widgets.NextButton(calculating ? "Calculating ..."
                    : busy ? "Working ..." : VerbLabel(s, v), 36f)) {
                    double loadSeconds; long saveBytes, largest;
                    // A heavy content arms a confirmation and is not put yet; a light one is put
                    // at once.
                    if (src.Heavy(s, out loadSeconds, out saveBytes, out largest))
                        confirm.Arm(w, pending, src.What(s), loadSeconds, saveBytes, largest,
                            src.Lighter(s), false);
                    else {
                        w.CloseAfterPut();
                        src.Act(s, w, v);
                    }
                }
                GUI.enabled = true;
                if (problem != null && !busy) Widgets.Hint(problem);
                else if (poseProblem != null)
                    GUILayout.Label(poseProblem, Theme.Warn);
            }
        }

        /// <summary>
        /// Why the picked sign cannot take the chosen pose, or null. A missing
        /// support is named first. A passed check is kept for the same pose and
        /// sign; a refusal is checked again after a second.
        /// </summary>
        /// <param name="s">The tab's own state, which only follows the picked sign.</param>
        internal static string PoseProblem(Session s) {
            // The flag is cleared first, so every early null return also reports the pose as held.
            PoseUnheld = false;
            if (!s.HasTarget) return null;
            // A missing support is reported before any pose check and is not cached.
            var loose = SignMove.AnyUnheld ? SignMove.Unheld(s.First) : null;
            if (loose != null) { PoseUnheld = true; return "No support: " + loose; }
            var kept = s.Chosen.Fit;
            // At the sign's own pose there is nothing to check.
            if (Math.Abs(kept.Tilt - s.SignTilt) <= 0.05
                && Math.Abs(Mathf.DeltaAngle((float)kept.Turn, s.SignTurn)) <= 0.05)
                return null;
            var target = s.Target;
            if (!target) return null;
            // The key holds the sign id, the pose, and the sign's position and rotation, so moving
            // the sign invalidates the cached check.
            var key = string.Format("{0}|{1}|{2}|{3}|{4}|{5}", SignFinder.Id(target),
                kept.Tilt, kept.Turn, kept.Edge, target.transform.position.ToString("F4"),
                target.transform.rotation.ToString("F5"));
            // A pass is kept while the key stays the same; a refusal is checked again after one
            // second.
            if (key == poseKey && (poseWhy == null
                || Time.unscaledTime - poseAt < 1f)) {
                PoseUnheld = poseWeak; return poseWhy;
            }
            // The time is stamped before the check, so a refusal that throws also waits a second.
            poseKey = key; poseAt = Time.unscaledTime;
            try {
                SignPose.Check(target, (float)kept.Tilt, (float)kept.Turn, 0f, kept.Edge);
                poseWhy = null; poseWeak = false;
            }
            catch (Exception e) {
                poseWhy = "The sign cannot take this pose: " + e.Message + ".";
                // The flag tells a weak reason apart from a plain refusal.
                poseWeak = SignMove.WeakReason(e.Message);
            }
            PoseUnheld = poseWeak;
            return poseWhy;
        }

        static void Grey(string label, string hint) {
            GUI.enabled = false;
            Widgets.Button(label, Theme.Button, Widgets.Wide(36f));
            GUI.enabled = true;
            if (hint != null) Widgets.Hint(hint);
        }

        /// <summary>Logs once when the button has said Calculating for 20 seconds.</summary>
        static void Stuck(bool calculating, string problem) {
            // Only Repaint counts, so Layout and input events in the same frame do not move the
            // timer.
            if (Event.current.type != EventType.Repaint) return;
            float now = Time.unscaledTime;
            if (!calculating) { calculatingSince = -1f; calculatingSaid = false; return; }
            if (calculatingSince < 0f) calculatingSince = now;
            // The warning is written once per stretch of "Calculating"; leaving that state re-arms
            // it.
            if (calculatingSaid || now - calculatingSince < 20f) return;
            calculatingSaid = true;
            Plugin.Log.LogWarning("the button has said Calculating for 20 s: "
                + (problem ?? "a press waits for its count"));
        }

        static float calculatingSince = -1f;

        /// <summary>Applying a content to the picked sign, under the same Working lock
        /// as everything else.</summary>
        public static void Perform(SignLinkWindow w, Sources.Source src, Verb v) {
            var s = w.Session;
            // Content verbs and an art refit go to the source; a refit of art becomes an Update.
            if (v == Verb.Place || v == Verb.Put || v == Verb.Update
                || v == Verb.Refit && s.Chosen.Recipe.Kind == SignRecipe.Kinds.Art) {
                src.Act(s, w, v == Verb.Refit ? Verb.Update : v);
                return;
            }
            // Refit works on the sign itself: the new fit is applied, and the
            // recipe is marked again with the chosen light.
            var fit = s.Chosen.Fit;
            var light = s.Chosen.Light;
            // Refit marks the chosen recipe again; other verbs keep the held one, or nothing when
            // the sign holds none.
            var recipe = v == Verb.Refit ? s.Chosen.Recipe.Copy()
                : s.Held.Recipe.Kind != SignRecipe.Kinds.None ? s.Held.Recipe.Copy() : null;
            var near = s.Target;
            w.Act(delegate {
                List<Sign> all;
                Pictures.Fit used;
                all = SignFit.Refit(near, fit, light, out used);
                // With no refitted signs, nothing is marked or selected.
                if (recipe != null && all.Count > 0) {
                    // The default light leaves the recipe's own light as it was.
                    if (recipe.Kind == SignRecipe.Kinds.Picture && light != default(Pictures.GlowMode))
                        recipe.Glow = light == Pictures.GlowMode.Glowing;
                    if (recipe.Kind == SignRecipe.Kinds.Art && light != default(Pictures.GlowMode)) recipe.Light = light;
                    // Only the first refitted sign takes the mark.
                    SignMarks.SetSource(all[0], recipe.ToString());
                }
                s.Chosen.Fit = used;
                if (all.Count > 0) w.Select(all[0], true);
                string after = used.Describe(light);
                // Describe is taken to start with a two-character separator, which is cut off
                // here; an empty description reads as back as made.
                return after.Length > 0 ? "now " + after.Substring(2) + "." : "back as made.";
            });
        }
    }

    /// <summary>
    /// The Place tab: planting the held one, or correcting the picked sign.
    /// </summary>
    internal sealed class PlaceTab : Tab {
        readonly MovePanel move;
        readonly ContentTab content;

        /// <summary>The slot the panel was last given.</summary>
        Choice slot;
        readonly FitPanel panel = new FitPanel("place");

        /// <summary>What the panel was last given, for telling a load from a wheel.</summary>
        Pictures.Fit seen = Pictures.Fit.AsMade;

        readonly Confirm confirm = new Confirm();

        public PlaceTab(SignLinkWindow w, ContentTab content) : base(w) {
            this.content = content;
            move = new MovePanel(w);
        }

        public override string Title { get { return "3 Place"; } }
        public override bool UsesTarget { get { return true; } }

        public override void OnClose() {
            confirm.Disarm();
            move.Close();
        }

        /// <summary>The move panel's keys.</summary>
        public void Keys() { move.Keys(); }

        public override void Body() {
            var s = Window.Session;
            var src = content.Current;
            float now = Time.unscaledTime;
            bool has = s.HasTarget;
            if (Event.current.type == EventType.Layout) {
                // The kind first, so its ranges are settled before the panel's fit is set.
                src.Tick(s, now);
                bool picked = s.Chosen.Recipe.Kind != SignRecipe.Kinds.None;
                Vector2 natural;
                // A failed Size of a chosen kind gives zero.
                panel.NaturalM = picked ? (src.Size(s, out natural) ? natural : Vector2.zero)
                    : s.NaturalM;
                // A new slot, or a fit changed from outside, such as a load, is handed to the
                // panel; otherwise the panel keeps its own edits.
                if (!ReferenceEquals(slot, s.Chosen) || !s.Chosen.Fit.Same(seen))
                    panel.Fit = s.Chosen.Fit;
            }
            bool building = s.Chosen.Recipe.Kind != SignRecipe.Kinds.None;
            bool placing = building || !s.Held.Empty;
            bool can = has && s.Reason == null;
            bool movable = building ? src.Movable(s) : s.Held.Movable;
            bool live = can && placing && movable;
            if (Widgets.Foldout("place.content", "Content", true, live)) {
                GUI.enabled = can && placing;
                Widgets.SubHeader("Positioning", true, "Shift+wheel");
                panel.DrawContent(movable);
                Widgets.SubHeader("Size", false, "Shift+wheel");
                if (building) src.DrawSize(s, Window); else panel.DrawSize(movable);
                GUI.enabled = true;
            }
            // When building, the size drawn by the source is copied into the panel after it is
            // drawn.
            if (Event.current.type == EventType.Layout && building)
                panel.SizePct = (float)(s.Chosen.Fit.Scale * 100.0);

            DrawContentChanges(s, src, can, placing, movable, building);

            Widgets.Space(6f);
            Widgets.Rule();
            Widgets.Space(4f);
            if (Widgets.Foldout("place.signs", "Sign", true, true)) {
                GUI.enabled = can;
                Widgets.SubHeader("Rotations", true, "Shift+wheel");
                panel.DrawRotations(Window, delegate { move.DrawTurn(s, can); });
                GUI.enabled = true;
                Widgets.SubHeader("Positioning fine-tune", false, "← → ↑ ↓", "Shift+↑ ↓");
                move.Draw(s, can);
            }
            move.DrawChanges(s, can);

            if (Event.current.type == EventType.Layout) {
                // The panel's fit becomes the slot's fit at the end of Layout; seen is taken after
                // it, so the next frame treats it as not changed.
                s.Chosen.Fit = panel.Fit;
                slot = s.Chosen;
                seen = panel.Fit;                      // after the panel may have given it back
            }

            // Why the page moves nothing.
            string fixedness = !has ? "No sign" : building
                ? (src.Movable(s) ? null : "Fixed place")
                : !s.Held.Empty && !s.Held.Movable ? "Fixed size and place" : null;
            if (fixedness != null) Widgets.Hint(fixedness);
        }

        /// <summary>
        /// The pending content changes of the picked sign, with buttons to apply
        /// them, undo them, or put the content back to the middle.
        /// </summary>
        void DrawContentChanges(Session s, Sources.Source src,
            bool can, bool holds, bool movable, bool building) {
            var v = s.Verb;
            var f = s.Chosen.Fit;
            var held = s.Held.Fit;
            bool size = Change.SizeChanged(s.Held, s.Chosen) || src.SizeDiffers(s, s.Held.Recipe);
            bool place = Change.PlaceChanged(s.Held, s.Chosen);
            bool light = Change.LightChanged(s.Held, s.Chosen);
            // Settings count only at Update.
            bool settings = v == Verb.Update && !Change.SameSettings(s.Held, s.Chosen);
            // Changes are live only for Refit, Apply or Update, and only when something differs.
            bool live = can && (v == Verb.Refit || v == Verb.Apply || v == Verb.Update)
                && (size || place || light || settings);
            // A changed pose is to be applied first.
            bool poseChanged = !Change.SamePose(held, f);
            var list = new List<string>();
            if (size) list.Add("size");
            if (place) list.Add("place");
            if (light) list.Add("light");
            // Settings are named only when nothing else changed.
            if (settings && list.Count == 0) list.Add("settings");
            string problem = v != Verb.Update ? null : src.Problem(s) ?? src.Limit(s);
            bool busy = Window.Busy || ContentTab.SourcesBusy || src.Busy;
            bool was = GUI.enabled;
            Widgets.Space(4f);
            bool apply; bool reset; bool undo;
            using (Widgets.Vertical(Theme.Section)) {
                using (Widgets.Horizontal()) {
                    GUILayout.Label("Changes", Theme.Label, Widgets.W(Widgets.LabelW));
                    GUILayout.Label(!s.HasTarget || !holds ? ""
                        : live ? string.Join(", ", list.ToArray()) + " changed · only you see it" + (poseChanged ? " · apply Sign first" : "")
                        : v == Verb.Place || v == Verb.Put ? "new item" : "none",
                        live ? Theme.Notice : Theme.Label, Widgets.W(Widgets.RestW));
                }
                using (Widgets.Horizontal()) {
                    float wide = (Widgets.ContentWidth - 30f) * 0.62f;
                    float rest = Widgets.ContentWidth - 30f - wide - 8f;
                    // Apply needs a live change, no pending pose, no problem and no busy work;
                    // Undo needs only a live change.
                    GUI.enabled = was && live && !poseChanged && problem == null && !busy;
                    apply = Widgets.NextButton(busy && live ? "Working ..."
                        : "Apply content changes", 26f, wide, true);
                    GUI.enabled = was && live;
                    undo = Widgets.Button("Undo", Theme.ButtonLess, Widgets.W(rest), Widgets.H(26f));
                }
                using (Widgets.Horizontal()) {
                    // Reset is on only when the content is more than 0.01 away from the middle on
                    // some axis.
                    bool off = Math.Abs(f.Right) > 0.01 || Math.Abs(f.Up) > 0.01 || Math.Abs(f.Out) > 0.01;
                    GUI.enabled = was && can && holds && movable && off;
                    reset = Widgets.Button("Reset to default", Theme.ButtonLess, Widgets.W(180f), Widgets.H(26f));
                    GUI.enabled = was;
                    GUILayout.Label("to the middle", Theme.SideNote, Widgets.H(26f));
                }
                if (live && problem != null && !busy) Widgets.Hint(problem);
            }
            GUI.enabled = was;

            if (apply) {
                // Kept open while the save runs.
                Window.KeepOpen();
                double loadSeconds; long saveBytes, largest;
                if (v == Verb.Update
                    && src.Heavy(s, out loadSeconds, out saveBytes, out largest))
                    confirm.Arm(Window, s.Chosen.Recipe + "|" + s.Chosen.Fit.Describe(s.Chosen.Light),
                        src.What(s), loadSeconds, saveBytes, largest, src.Lighter(s), true);
                else ContentTab.Perform(Window, src, v);
            }

            // The undo puts the content's size and spot, light and settings back
            // to what the sign holds.
            if (undo) {
                Window.Later(delegate {
                    var fit = s.Chosen.Fit;
                    // Only scale and position come back; turn and tilt stay as chosen.
                    fit.Scale = s.Held.Fit.Scale; fit.Right = s.Held.Fit.Right;
                    fit.Up = s.Held.Fit.Up; fit.Out = s.Held.Fit.Out;
                    s.Chosen.Fit = fit;
                    // Outside building, undo clears the light to the default.
                    s.Chosen.Light = building ? Change.LightOf(s.Held) : default(Pictures.GlowMode);
                    src.SizeAs(s, s.Held.Recipe);
                    // Settings are reverted only when they counted as changed at Update.
                    if (settings) src.Revert(s);
                });
            }

            // Puts the content's spot back to the middle.
            if (reset) {
                Window.Later(delegate {
                    var fit = s.Chosen.Fit;
                    // Only position is zeroed; scale and light stay as chosen.
                    fit.Right = fit.Up = fit.Out = 0.0;
                    s.Chosen.Fit = fit;
                });
            }
        }

        /// <summary>The undo button beside the page's action button.</summary>
        public override void Footer() {
            var s = Window.Session;
            var src = content.Current;
            bool can = s.HasTarget && s.Reason == null;
            AreaMeter.Draw(s, Change.AreaBytes(s.Verb, src.Bytes(s)), false);
            using (Widgets.Horizontal()) {
                // Nothing changed: nothing to drop, so undoing is off.
                GUI.enabled = can && (!s.Chosen.Fit.Same(s.Held.Fit)
                    || s.Chosen.Light != Change.LightOf(s.Held)
                    || src.Reverts(s)
                    || move.Pending);
                if (Widgets.Button("Undo changes", Theme.Button, Widgets.W(150f), Widgets.H(36f)))
                    // Widgets may not change within a layout.
                    Window.Later(delegate {
                        // The pending move is dropped before the fit returns to what the sign
                        // holds.
                        move.DropPending(s);
                        s.Chosen.Fit = s.Held.Fit;
                        s.Chosen.Light = Change.LightOf(s.Held);
                        src.Revert(s);
                        // The held recipe is loaded back when it belongs to another kind.
                        if (s.Editing && s.Held.Recipe.Kind != SignRecipe.Kinds.None
                            && s.Held.Recipe.Kind != src.Kind && s.Missing == null
                            && s.LoadInto != null)
                            s.LoadInto(s.Held.Recipe.Copy(), s.Chosen);
                    });
                GUI.enabled = true;
                using (Widgets.Vertical()) {
                    ContentTab.DrawVerbButton(Window, src, confirm);
                }
            }
        }
    }
}
