/*
 * Keeps the player's draft of sign text in a box, copies it into the session's chosen selection on
 * every Tick, and builds a delayed preview that Measure then reads for size and middle. Tick has
 * to run before Draw and the size methods, because it fills shown and refreshes the preview and
 * the measurement that Size, Centre and Middle read. The draft follows the held sign's own text
 * until the player edits it, tracked through heldSeen, madeSeen and adopt. The buttons, the light
 * choice and the undo keys queue their changes through w.Later rather than changing text during
 * layout. Act puts the captured text on the target and adopts it, so the box keeps following the
 * sign.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CynoVex.Kit;
using SignLink.Pictures;
using SignLink.Signs;
using TMPro;
using UnityEngine;

namespace SignLink.UI.Sources
{
    /// <summary>
    /// The source that puts the player's own lines on the sign (Kind SignRecipe.Kinds.Text).
    /// Empty is the sign cleared.
    /// </summary>
    internal sealed class TextSource : Source
    {
        /// <summary>
        /// The draft as the text area edits it; shown is the copy Tick last handed to the session
        /// and the preview.
        /// </summary>
        string text = "";
        string shown = "";
        bool movable = true;
        readonly TemplateRows templates = new TemplateRows();
        readonly TextHistory history = new TextHistory();
        readonly SizeRows size = new SizeRows("size.text");
        /// <summary>
        /// The cap for the text area and for what Load, Take, Tick and Revert accept from a
        /// selection or a sign.
        /// </summary>
        public const int MaxChars = 50000;
        const string AreaName = "text.area";
        /// <summary>
        /// Seconds the text and the fit must stay unchanged before a preview is built.
        /// </summary>
        const float PreviewAfter = 0.3f;
        Vector2 scroll;
        /// <summary>
        /// Set by SetText and passed once to history.Seen on the next Tick, then cleared.
        /// </summary>
        bool discrete;
        public override string Title { get { return "Text"; } }
        public override SignRecipe.Kinds Kind { get { return SignRecipe.Kinds.Text; } }

        /// <summary>Too long for one sign is refused here.</summary>
        public override bool Load(SignRecipe r, Choice into, Session s)
        {
            // Checks the selection's text rather than the recipe: a selection of 50001 characters
            // is refused, and one of 50000 is taken as text.
            if (into.Text.Length > MaxChars) return false;
            into.Recipe = SignRecipe.ForText();
            return true;
        }

        /// <summary>The box is a draft: a text the sign made is followed until the player changes it.</summary>
        string heldSeen = "", madeSeen = "", adopt = null;
        Choice shownFor;
        void Take(Session s)
        {
            // Take runs whenever the chosen selection is a different object from the last one, and
            // resets the draft from it.
            shownFor = s.Chosen;
            // Outside editing, any selection within the cap is taken. While editing, only a text
            // recipe is, and anything else empties the box. When not editing and over the cap, the
            // old draft stays.
            if ((s.Chosen.Recipe.Kind == SignRecipe.Kinds.Text || !s.Editing) && s.Chosen.Text.Length <= MaxChars)
                text = s.Chosen.Text;
            else if (s.Editing) text = "";
            // These record what the sign held and made, so Tick can later tell whether the box is
            // still untouched.
            heldSeen = s.Held.Text;
            madeSeen = s.Held.Made;
            adopt = null;
            history.Reset(text);
        }
        static bool Own(Session s)
        {
            return s.Editing && s.Held.Recipe.Kind == SignRecipe.Kinds.Text;
        }
        public override void Tick(Session s, float now)
        {
            if (s.Chosen != shownFor) Take(s);
            // The held text moved on, for example after Act or a change made elsewhere, while a
            // text sign is being edited.
            if (Own(s) && s.Held.Text != heldSeen)
            {
                // The box follows only when it still equals what the sign last made or what Act
                // just put. Any text the player typed is kept.
                if (text == madeSeen || text == adopt)
                {
                    // A made text over the cap leaves the draft as it is.
                    if (s.Held.Made.Length <= MaxChars)
                    {
                        text = s.Held.Made;
                        history.Reset(text);
                    }
                }
                heldSeen = s.Held.Text;
                madeSeen = s.Held.Made;
                adopt = null;
            }
            else if (s.Editing && !Own(s) && s.Held.Text != heldSeen)
            {
                // The held sign now holds something other than text, so an untouched box is
                // emptied rather than left showing old text.
                if (text == madeSeen || text == adopt) { text = ""; history.Reset(text); }
                heldSeen = s.Held.Text;
                madeSeen = s.Held.Made;
                adopt = null;
            }
            // Called on every Tick, so history sees each state of text.
            history.Seen(text, now, discrete);
            discrete = false;
            shown = text;
            s.Chosen.Text = shown;
            // An empty box becomes the None recipe, which is how clearing the sign is expressed.
            s.Chosen.Recipe = shown.Length > 0 ? SignRecipe.ForText() : SignRecipe.None;
            s.Chosen.Light = GlowMode.AsMade;
            WorkOutPreview(s, now);
        }

        /// <summary>
        /// The preview is made once the text and the fit have stayed the same for a moment.
        /// </summary>
        Sign previewOn;
        string previewText;
        string previewOnSign;
        string previewKey;
        Fit previewPose;
        Fit previewFit;
        FitTexts.Result previewMade;
        int previewSerial;
        string previewSeen = "";
        Fit previewSeenFit;
        float changedAt;
        void WorkOutPreview(Session s, float now)
        {
            Fit fit = s.Chosen.Fit;
            // Restarts the delay whenever the text or the fit differs from the last one seen.
            if (shown != previewSeen || !fit.Same(previewSeenFit))
            {
                previewSeen = shown;
                previewSeenFit = fit;
                changedAt = now;
            }
            bool ready = Ready(s);
            // Drops the preview when it can no longer apply: no edit right, a different target, or
            // no text.
            if (previewOn && (!ready || previewOn != s.Target || shown.Length == 0)) DropPreview();
            // Runs before the delay check, so a preview that has since been drawn is measured on a
            // later Tick.
            Measure(s);
            if (!ready || shown.Length == 0 || now - changedAt < PreviewAfter) return;
            // Nothing is rebuilt while the same text and fit are already previewed on this target.
            if (ReferenceEquals(previewOn, s.Target) && previewText == shown && fit.Same(previewFit)) return;
            FitTexts.Result made;
            try
            {
                // ForPut is called with a single line, so Texts[0] below is the one placed text.
                made = FitTexts.ForPut(new[] { shown }, 0d, 0d, false, fit, false);
            }
            catch (ArgumentException)
            {
                // too many lines for one sign: the preview shows the text as it is
                var flat = new FitTexts.Result();
                flat.Texts = new[] { shown };
                flat.Fit = fit.PoseOnly();
                made = flat;
            }
            previewOn = s.Target;
            previewText = shown;
            previewFit = fit;
            previewOnSign = made.Texts[0];
            previewPose = made.Fit;
            previewMade = made;
            // A fresh key for each build, e.g. "text|3" after the third.
            previewKey = "text|" + (++previewSerial);
        }

        void DropPreview()
        {
            previewOn = null;
            previewText = null;
            previewOnSign = null;
        }

        public override PreviewContent Preview(Session s)
        {
            // Only a preview built for the current target is shown, posed by the fit now chosen.
            if (previewOnSign == null || !ReferenceEquals(previewOn, s.Target)) return null;
            return PreviewContent.Made(new[] { previewOnSign }, previewMade, previewKey, true)
                .Posed(s.Chosen.Fit);
        }

        public override void OnClose() { DropPreview(); }

        public override void Draw(Session s, SignLinkWindow w, float now)
        {
            bool ready = Ready(s);
            // Compares the held sign's text, not the draft, with the cap.
            bool tooLong = s.HasTarget && s.Held.Text.Length > MaxChars;
            int room = MaxChars - text.Length;
            GUI.enabled = ready;
            templates.Draw(w, room);
            bool empty = shown.Length == 0;
            // -1 leaves the choice unset for an empty box. Otherwise 0 is glowing and 1 is not.
            int choice = empty ? -1 : !SignGlow.IsGlowing(shown) ? 1 : 0;
            GUI.enabled = ready && !empty;
            int want = Widgets.Choice(Lang.T("Light"), choice, LightRow.PictureNames, 320f, null);
            if (want >= 0 && want != choice)
            {
                // Picking 0 applies Glowing and any other index applies Lit, queued so text does
                // not change mid-layout.
                var mode = want == 0 ? GlowMode.Glowing : GlowMode.Lit;
                w.Later(() =>
                {
                    SetText(SignGlow.Apply(text, mode));
                });
            }
            Widgets.Space(6);
            Widgets.Rule();
            Widgets.Space(4);
            // A held sign counts as text when its recipe is Text, or when it has no recipe and the
            // stack holds at most one sign.
            bool aText = s.Held.Recipe.Kind == SignRecipe.Kinds.Text || s.Held.Recipe.Kind == SignRecipe.Kinds.None && s.Stack.Count <= 1;
            bool aFrame = s.Held.Recipe.Kind == SignRecipe.Kinds.Art || s.Held.Recipe.Kind == SignRecipe.Kinds.Picture;
            using (Widgets.Horizontal())
            {
                GUI.enabled = ready && templates.Problem(room) == null;
                if (Widgets.SmallGoButton(Lang.T("Insert"), Widgets.W(100)))
                {
                    var lines = templates.Lines();
                    var caret = Caret();
                    if (lines != null && lines.Count > 0) w.Later(() =>
                    {
                        SetText(Snippets.Insert(text, lines, caret));
                    });
                }

                // Reset needs a held sign with content. A text sign must be within the cap, while
                // an art or picture sign must have nothing missing.
                GUI.enabled = ready && !s.Held.Empty && (aText ? !tooLong : aFrame && s.Missing == null);
                if (Widgets.Button(Lang.T("Reset"), Theme.SmallButton, Widgets.W(80)))
                    w.Later(() =>
                    {
                        // A text sign resets the box to what it made. Other kinds empty the box
                        // and reload the held recipe's copy into the selection.
                        if (aText) { SetText(s.Held.Made); return; }
                        // read back from what made the sign
                        if (s.LoadInto != null)
                        {
                            SetText("");
                            // The light follows the held sign only when LoadInto reports success.
                            if (s.LoadInto(s.Held.Recipe.Copy(), s.Chosen)) s.Chosen.Light = Change.LightOf(s.Held);
                        }
                    });

                GUI.enabled = ready && shown.Length > 0;
                if (Widgets.Button(Lang.T("Clear"), Theme.SmallButton, Widgets.W(80)))
                    w.Later(() =>
                    {
                        SetText("");
                    });
                GUI.enabled = ready && history.CanUndo;
                if (Widgets.Button(Lang.T("Undo"), Theme.SmallButton, Widgets.W(70)))
                    w.Later(() => { Step(history.Undo()); });
                GUI.enabled = ready && history.CanRedo;
                if (Widgets.Button(Lang.T("Redo"), Theme.SmallButton, Widgets.W(70)))
                    w.Later(() => { Step(history.Redo()); });
                GUI.enabled = true;
                GUILayout.Label("Ctrl+Z", Theme.KeyHint, GUILayout.ExpandWidth(false));
                GUILayout.Label("Ctrl+Y", Theme.KeyHint, GUILayout.ExpandWidth(false));
            }
            // Keys runs before the text area is laid out, so a matching key event is used up
            // before the field receives it.
            Keys(w);
            GUI.enabled = ready;
            bool focused = GUI.GetNameOfFocusedControl() == AreaName;
            using (Widgets.Scroll(ref scroll, 220f, focused ? Theme.AreaBoxOn : Theme.AreaBox))
            {
                GUI.SetNextControlName(AreaName);
                // The area itself stops input beyond MaxChars characters.
                text = GUILayout.TextArea(text, MaxChars, Theme.AreaText, GUILayout.ExpandHeight(true));
            }
            GUI.enabled = true;
            if (!ready)
            {
                Widgets.Hint(NotReady(s));
                return;
            }
            // A held sign of another kind gets a note instead of the length warning.
            if (s.HasTarget && !s.Held.Empty && !aText)
            {
                GUILayout.Label(aFrame && s.Missing == null ? Lang.T("Holds a piece") : Lang.T("Holds a piece (unreadable)"), Theme.SideNote);
                return;
            }
            if (tooLong) GUILayout.Label(Lang.F("{0} characters: too long", s.Held.Text.Length), Theme.Warn);
        }

        public override void DrawSize(Session s, SignLinkWindow w)
        {
            bool notext = shown.Length == 0;
            // An empty box is not offered as movable, and the "Fixed size" label shows only for
            // text that cannot be resized.
            bool movable = !notext && Movable(s);
            var allow = GUI.enabled;
            GUI.enabled = allow && Ready(s);
            Vector2 held;
            // The size rows get the measured size, or zero when nothing is measured, and snap
            // typed scales through SnapScale.
            size.Draw(s, Size(s, out held) ? held : Vector2.zero, movable, notext ? null : movable ? null : Lang.T("Fixed size"), k => SnapScale(k));
            GUI.enabled = allow;
        }

        public override bool Reverts(Session s)
        {
            if (!s.HasTarget) return false;
            // Without a text sign, any typed text counts as an edit that closing would lose.
            return Own(s) ? text != s.Held.Made : text.Length > 0;
        }
        public override void Revert(Session s)
        {
            SetText(Own(s) && s.Held.Made.Length <= MaxChars ? s.Held.Made : "");
        }
        /// <summary>
        /// A null string is stored as empty, and the next Tick records the change as a discrete
        /// history step.
        /// </summary>
        void SetText(string t) { text = t ?? ""; discrete = true; }

        /// <summary>
        /// Puts a moved text in the box and, where the box has the focus, in the open field's own
        /// state, so the field's next redraw keeps the move.
        /// </summary>
        void Step(string t)
        {
            text = t;
            // An unfocused area reads text on its next redraw. A focused one keeps its own editor
            // copy, which would overwrite the step.
            if (GUI.GetNameOfFocusedControl() != AreaName) return;
            if (GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl) is TextEditor editor)
            {
                editor.text = t;
                // The caret and the selection go to the end of the new text.
                editor.cursorIndex = editor.selectIndex = t.Length;
            }
        }
        /// <summary>
        /// Catches Z and Y with the command key, whether the box or the sheet has the focus,
        /// and answers them with the box's own undo and redo.
        /// </summary>
        void Keys(SignLinkWindow w)
        {
            var e = Event.current;
            // Only key-down events with Ctrl or Command are handled.
            if (e.type != EventType.KeyDown || !(e.control || e.command)) return;
            string named = GUI.GetNameOfFocusedControl();
            // The keys are ignored while some other control has keyboard focus; with no focus, the
            // sheet answers them.
            if (GUIUtility.keyboardControl != 0 && named != AreaName) return;
            bool undo = e.keyCode == KeyCode.Z && !e.shift;
            // Y or Shift+Z redoes, while Z without Shift undoes.
            bool redo = e.keyCode == KeyCode.Y || e.keyCode == KeyCode.Z && e.shift;
            if (undo && history.CanUndo) w.Later(() => { Step(history.Undo()); });
            else if (redo && history.CanRedo) w.Later(() => { Step(history.Redo()); });
            // The event is also used up when its character is 26 or 25, even if neither undo nor
            // redo applied.
            if (undo || redo || e.character == 26 || e.character == 25) e.Use();
        }

        /// <summary>Where the box's caret is, while it has the focus.</summary>
        int Caret()
        {
            if (GUI.GetNameOfFocusedControl() != AreaName
                || !(GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl) is TextEditor editor))
                return text.Length;
            // Clamped, so an insert never lands past the end of the text.
            return Mathf.Clamp(editor.cursorIndex, 0, text.Length);
        }

        /// <summary>
        /// What the lines measure, in metres: the ink span of the drawn text. False where
        /// nothing is measured.
        /// </summary>
        public override bool Size(Session s, out Vector2 metres)
        {
            metres = Vector2.zero;
            if (!Measured(s)) return false;
            metres = measuredM;
            return true;
        }
        public override bool Centre(Session s, out double x, out double y)
        {
            x = y = 0;
            if (!Measured(s)) return false;
            x = measuredX;
            y = measuredY;
            return true;
        }

        /// <summary>The size the text shows, snapped to the heights the font draws at.</summary>
        public override double ShownScale(Session s)
        {
            if (!Movable(s)) return 1;
            double k = SnapScale(s.Chosen.Fit.Scale);
            return k > 0 ? k : 1;
        }

        List<double> heights = new List<double>();
        string heightsFor;
        double SnapScale(double k)
        {
            if (heightsFor != shown) { heightsFor = shown; heights = TextTransform.Heights(new[] { shown }); }
            return TextTransform.Snap(heights, k);
        }

        string measuredText;
        Sign measuredOn;
        Sign measuredFor;
        Vector2 measuredM;
        double measuredX,
            measuredY,
            measuredPx,
            measuredPy;
        Fit measuredPose;

        bool Measured(Session s)
        {
            // Both signs must still exist, and the measurement must belong to the current target.
            return measuredOn && previewOn && ReferenceEquals(measuredFor, s.Target);
        }

        /// <summary>Measures the ink of the drawn preview, or of the sign's own text widget.</summary>
        void Measure(Session s)
        {
            // Reference equality: each build produces a new string, so a rebuilt preview with
            // equal text is measured again.
            if (previewOnSign == null || ReferenceEquals(measuredText, previewOnSign)) return;
            TMP_Text drawn = Plugin.Preview.First;
            // When the preview widget does not show this exact text, the sign's own widget is
            // used, but only when no verb is active.
            if (drawn == null || drawn.text != previewOnSign)
            {
                Sign sample = s.Verb == Verb.None ? (s.Stack.Count > 0 ? s.Stack[0] : s.Target) : null;
                drawn = sample && sample.m_textWidget && sample.m_textWidget.isActiveAndEnabled ? sample.m_textWidget : null;
            }

            if (drawn == null) return;
            Vector2 low, high;
            if (!Ink.Rect(drawn, out low, out high)) return;
            measuredText = previewOnSign;
            Fit pose = previewPose;
            double scale = pose.Scale > 0 ? pose.Scale : 1.0;
            // The ink span in widget units times 0.05, divided by the pose's scale. A span of 40
            // at scale 2 gives 40 × 0.05 / 2 = 1.0 m.
            measuredM = new Vector2((float)((high.x - low.x) * 0.05 / scale), (float)((high.y - low.y) * 0.05 / scale));
            pose.MadeCentre(low.x + high.x, low.y + high.y, out measuredX, out measuredY);
            // These hold the sum of the low and high edges, which Middle returns as they are when
            // still.
            measuredPx = low.x + high.x;
            measuredPy = low.y + high.y;
            measuredPose = pose;
            measuredOn = previewOn;
            measuredFor = s.Target;
        }

        /// <summary>The middle the lines would stand at: still, or moved by the fit.</summary>
        public override bool Middle(Session s, Fit fit, bool still, out double x, out double y)
        {
            x = y = 0;
            if (!Measured(s)) return false;
            if (still)
            {
                x = measuredPx;
                y = measuredPy;
                return true;
            }

            double factor, dx, dy;
            // Between gives a factor and an offset from the measured pose to fit. With factor 2,
            // measuredPx 1 and dx 0.5, x becomes 2.5.
            Fit.Between(measuredPose, fit, 0d, 0d, out factor, out dx, out dy);
            x = factor * measuredPx + dx;
            y = factor * measuredPy + dy;
            return true;
        }

        /// <summary>Whether the current lines can be set at any size.</summary>
        public override bool Movable(Session s)
        {
            if (movableFor != shown)
            {
                movableFor = shown;
                string why;
                // Cached per text, since Supports is asked on every call; empty text counts as
                // movable.
                movable = shown.Length == 0 || TextTransform.Supports(new[] { shown }, out why);
            }

            return movable;
        }
        string movableFor;

        public override string Problem(Session s)
        {
            return shown.Length != 0 ? null : Lang.T("Type a text above");
        }

        public override string What(Session s) { return Lang.T("This text"); }

        string heavyFor;
        long heavyBytes,
            heavyLargest;
        public override bool Heavy(Session s, out long saveBytes, out long largest)
        {
            // Recomputed only when the text changes. largest is the UTF-8 length, so "é" counts as
            // 2 bytes.
            if (heavyFor != shown) { heavyFor = shown; heavyBytes = SaveCost.Bytes(new[] { shown }, 0L); heavyLargest = Encoding.UTF8.GetByteCount(shown); }
            saveBytes = heavyBytes;
            largest = heavyLargest;
            return SaveCost.Heavy(saveBytes, largest);
        }

        public override void Act(Session s, SignLinkWindow w, Verb v)
        {
            if (!s.HasTarget) return;
            // The text, fit and target are captured now, so edits made before the queued action
            // runs do not change what is put.
            var t = text;
            Fit fit = s.Chosen.Fit;
            var target = s.Target;
            w.Act(() =>
            {
                DropPreview();
                var put = SignFit.Put(target, new[] { t }, 0d, 0d, false, fit, "", 0f, false);
                SignMarks.SetSource(put[0], SignRecipe.ForText().ToString());
                // Marks the put text so Tick lets the box follow the sign's newly made text.
                adopt = t;
                Fit placed = SignFit.Read(put[0], out _, out _, out _);
                // The selection takes the fit as read back from the placed sign, replacing the one
                // that was requested.
                s.Chosen.Fit = placed;
                w.Select(put[0], false);
                string detail = placed.Describe(GlowMode.AsMade);
                return Lang.F("the text is on the sign{0}.", detail);
            });
        }
    }
}
