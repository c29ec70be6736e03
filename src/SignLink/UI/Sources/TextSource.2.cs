using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using TMPro;
using CynoVex.Kit;
using SignLink.Pictures;
using SignLink.Signs;

namespace SignLink.UI.Sources
{
    /// <summary>
    /// The text choice, with the settings only text has.
    /// </summary>
    internal sealed class TextSource : Source
    {
        /// <summary>
        /// The most characters the text box takes; a longer text is never loaded into it.
        /// </summary>
        public const int MaxChars = 50000;
        private const string AreaName = "text.area";
        private const float PreviewAfter = 0.3f;

        public override string Title { get { return "Text"; } }
        public override SignRecipe.Kinds Kind { get { return SignRecipe.Kinds.Text; } }

        public override bool Load(SignRecipe r, Choice into, Session s)
        {
            // A text over the limit is refused here, so the box never starts past MaxChars.
            if (into.Text.Length > MaxChars) { return false; }
            into.Recipe = SignRecipe.ForText();
            return true;
        }

        /// <summary>Takes on the chosen writing, when the choice changes.</summary>
        private void Take(Session s)
        {
            shownFor = s.Chosen;
            // A text that came in goes in as it came; one that did not, or one too
            // long, starts empty while editing.
            if ((s.Chosen.Recipe.Kind == SignRecipe.Kinds.Text || !s.Editing) && s.Chosen.Text.Length <= MaxChars)
            {
                text = s.Chosen.Text;
            }
            else if (s.Editing) { text = ""; }
            // The sign's current writing is marked as seen, so Tick only reacts to later changes.
            heldSeen = s.Held.Text;
            madeSeen = s.Held.Made;
            adopt = null;
            // A new choice starts a fresh undo history, so undo cannot step back into another
            // sign's text.
            history.Reset(text);
        }

        /// <summary>Whether the sign being edited holds a text of its own.</summary>
        private static bool Own(Session s)
        {
            return s.Editing && s.Held.Recipe.Kind == SignRecipe.Kinds.Text;
        }

        public override void Tick(Session s, float now)
        {
            if (!ReferenceEquals(s.Chosen, shownFor)) { Take(s); }
            // The sign's writing changed outside this panel: an untouched box follows
            // it, or empties when the sign no longer holds a text.
            if (Own(s) && s.Held.Text != heldSeen)
            {
                // Only a box still showing the last seen or the last put writing follows; one the
                // player has typed into keeps its text.
                if (text == madeSeen || text == adopt)
                {
                    if (s.Held.Made.Length <= MaxChars) { text = s.Held.Made; history.Reset(text); }
                }
                heldSeen = s.Held.Text;
                madeSeen = s.Held.Made;
                adopt = null;
            }
            else if (s.Editing && !Own(s) && s.Held.Text != heldSeen)
            {
                if (text == madeSeen || text == adopt) { text = ""; history.Reset(text); }
                heldSeen = s.Held.Text;
                madeSeen = s.Held.Made;
                adopt = null;
            }
            // discrete is set only by SetText, so a whole-text change counts as one undo step and
            // is cleared after being recorded.
            history.Seen(text, now, discrete);
            discrete = false;
            shown = text;
            s.Chosen.Text = shown;
            // An empty box stands for no recipe at all, not for an empty text.
            s.Chosen.Recipe = shown.Length > 0 ? SignRecipe.ForText() : SignRecipe.None;
            s.Chosen.Light = GlowMode.AsMade;
            WorkOutPreview(s, now);
        }

        /// <summary>
        /// The preview's laying out, held back to settle while the text is typed
        /// or the fit changes.
        /// </summary>
        private void WorkOutPreview(Session s, float now)
        {
            Fit fit = s.Chosen.Fit;
            if (shown != previewSeen || !fit.Same(previewSeenFit))
            {
                previewSeen = shown;
                previewSeenFit = fit;
                // Any change restarts the settle timer, so the preview is laid out only after
                // PreviewAfter seconds without change, e.g. 0.3 s after the last key.
                changedAt = now;
            }
            bool ready = Source.Ready(s);
            if (previewOn)
            {
                // A preview made for another sign, or kept after the text emptied, is dropped
                // before it can be shown.
                if (!ready || !ReferenceEquals(previewOn, s.Target) || shown.Length == 0) { DropPreview(); }
            }
            Measure(s);
            if (!ready || shown.Length == 0 || now - changedAt < PreviewAfter) { return; }
            // The same text and fit on the same sign already has its preview, so it is not laid
            // out again.
            if (ReferenceEquals(previewOn, s.Target) && previewText == shown && fit.Same(previewFit)) { return; }
            FitTexts.Result r;
            try { r = FitTexts.ForPut(new[] { shown }, 0, 0, false, fit, false); }
            catch (ArgumentException)
            {
                // A text that cannot be fitted is shown as it is, in the pose alone.
                r = new FitTexts.Result { Texts = new[] { shown }, Fit = fit.PoseOnly() };
            }
            previewOn = s.Target;
            previewText = shown;
            previewFit = fit;
            previewOnSign = r.Texts[0];
            previewPose = r.Fit;
            previewMade = r;
            // Each layout gets a new key, so a cached preview drawing is never reused for a
            // different text.
            previewKey = "text|" + (++previewSerial);
        }

        /// <summary>Forgets the preview, so the next one is made afresh.</summary>
        private void DropPreview()
        {
            previewOn = null;
            previewText = null;
            previewOnSign = null;
        }

        public override PreviewContent Preview(Session s)
        {
            if (previewOnSign == null || !ReferenceEquals(previewOn, s.Target)) { return null; }
            return PreviewContent.Made(new[] { previewOnSign }, previewMade, previewKey, true).Posed(s.Chosen.Fit);
        }

        public override void OnClose()
        {
            DropPreview();
        }

        public override void Draw(Session s, SignLinkWindow w, float now)
        {
            bool ready = Source.Ready(s);
            bool over = s.HasTarget && s.Held.Text.Length > MaxChars;
            int room = MaxChars - text.Length;
            GUI.enabled = ready;
            templates.Draw(w, room);

            // -1 shows no light option picked while empty; 0 is glowing and 1 lit by the scene, matching the
            // order of the light choice row.
            int glowWant = shown.Length == 0 ? -1 : (SignGlow.IsGlowing(shown) ? 0 : 1);
            GUI.enabled = ready && shown.Length > 0;
            int glow = Widgets.Choice("Light", glowWant, LightRow.PictureNames, 320f);
            if (glow >= 0 && glow != glowWant)
            {
                GlowMode to = glow == 0 ? GlowMode.Glowing : GlowMode.Lit;
                // Text changes are deferred through Later so they are not made in the middle of
                // the GUI pass.
                w.Later(() => SetText(SignGlow.Apply(text, to)));
            }

            Widgets.Space(6f);
            Widgets.Rule();
            Widgets.Space(4f);

            // A plain text, or an empty sign with no more than one layer, is reset to
            // its made writing; a piece is loaded again from its recipe.
            bool aText = s.Held.Recipe.Kind == SignRecipe.Kinds.Text || (s.Held.Recipe.Kind == SignRecipe.Kinds.None && s.Stack.Count <= 1);
            bool pic = s.Held.Recipe.Kind == SignRecipe.Kinds.Art || s.Held.Recipe.Kind == SignRecipe.Kinds.Picture;
            using (var row = Widgets.Horizontal())
            {
                GUI.enabled = ready && templates.Problem(room) == null;
                if (Widgets.SmallGoButton("Insert", Widgets.W(100f))) {
                    List<Snippets.Line> lines = templates.Lines(); int caret = Caret();
                    if (lines != null && lines.Count > 0) { w.Later(() => SetText(Snippets.Insert(text, lines, caret))); }
                }
                GUI.enabled = ready && !s.Held.Empty && (aText ? !over : pic && s.Missing == null);
                // A piece is reloaded from a copy of its recipe, so the held recipe itself is
                // never changed by loading.
                if (Widgets.Button("Reset", CynoVex.Kit.Theme.SmallButton, Widgets.W(80f))) { w.Later(() => { if (aText) { SetText(s.Held.Made); } else if (s.LoadInto != null) { SetText(""); if (s.LoadInto(s.Held.Recipe.Copy(), s.Chosen)) { s.Chosen.Light = Change.LightOf(s.Held); } } }); }
                GUI.enabled = ready && shown.Length > 0;
                if (Widgets.Button("Clear", CynoVex.Kit.Theme.SmallButton, Widgets.W(80f))) { w.Later(() => SetText("")); }
                GUI.enabled = ready && history.CanUndo;
                if (Widgets.Button("Undo", CynoVex.Kit.Theme.SmallButton, Widgets.W(70f))) { w.Later(() => Step(history.Undo())); }
                GUI.enabled = ready && history.CanRedo;
                if (Widgets.Button("Redo", CynoVex.Kit.Theme.SmallButton, Widgets.W(70f))) { w.Later(() => Step(history.Redo())); }
                GUI.enabled = true;
                GUILayout.Label("Ctrl+Z", CynoVex.Kit.Theme.KeyHint, GUILayout.ExpandWidth(false));
                GUILayout.Label("Ctrl+Y", CynoVex.Kit.Theme.KeyHint, GUILayout.ExpandWidth(false));
            }
            // Undo keys are handled before the text area is drawn, so the area never receives
            // Ctrl+Z or Ctrl+Y itself.
            Keys(w);

            GUI.enabled = ready;
            GUI.SetNextControlName(AreaName);
            using (var view = Widgets.Scroll(ref scroll, 220f))
            {
                // The area's own limit keeps typing within MaxChars.
                text = GUILayout.TextArea(text, MaxChars, CynoVex.Kit.Theme.Area, GUILayout.ExpandHeight(true));
            }
            GUI.enabled = true;

            if (!ready) { Widgets.Hint(Source.NotReady(s)); return; }
            if (s.HasTarget && !s.Held.Empty && !aText)
                GUILayout.Label(pic && s.Missing == null ? "Holds a piece" : "Holds a piece (unreadable)", CynoVex.Kit.Theme.SideNote);
            else if (over) GUILayout.Label(string.Format("{0} characters: too long", s.Held.Text.Length), CynoVex.Kit.Theme.Warn);
        }

        /// <summary>Its size controls: the shared ones, which fit the measured drawing.</summary>
        public override void DrawSize(Session s, SignLinkWindow w)
        {
            bool shows = shown.Length > 0, movable = shows && Movable(s);
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && Source.Ready(s);
            Vector2 metres;
            size.Draw(s, Size(s, out metres) ? metres : Vector2.zero, movable, shows ? (movable ? null : "Fixed size") : null, SnapScale);
            GUI.enabled = enabled;
        }

        // ---- settings ----------------------------------------------------------

        public override bool Reverts(Session s)
        {
            if (!s.HasTarget) { return false; }
            // With its own text a sign reverts when the box differs from the made writing;
            // otherwise when the box holds anything.
            return Own(s) ? text != s.Held.Made : text.Length > 0;
        }

        public override void Revert(Session s)
        {
            SetText(Own(s) && s.Held.Made.Length <= MaxChars ? s.Held.Made : "");
        }

        /// <summary>Sets the whole text as one discrete step for the undo history.</summary>
        private void SetText(string t)
        {
            text = t ?? "";
            discrete = true;
        }

        /// <summary>
        /// One undo or redo step, written into the focused text box as well.
        /// </summary>
        private void Step(string t)
        {
            text = t;
            // While the box holds focus Unity draws and edits its own copy of the
            // text, so that copy is changed too.
            if (GUI.GetNameOfFocusedControl() != AreaName) { return; }
            TextEditor box = GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl) as TextEditor;
            // The cursor goes to the end, since the old position may lie past the new text.
            if (box != null) { box.text = t; box.cursorIndex = box.selectIndex = t.Length; }
        }

        private void Keys(SignLinkWindow w)
        {
            Event e = Event.current;
            if (e.type != EventType.KeyDown || (!e.control && !e.command)) { return; }
            string focus = GUI.GetNameOfFocusedControl();
            // Keys aimed at another focused control are left to that control.
            if (GUIUtility.keyboardControl != 0 && focus != AreaName) { return; }
            bool undo = e.keyCode == KeyCode.Z && !e.shift, redo = e.keyCode == KeyCode.Y || (e.keyCode == KeyCode.Z && e.shift);
            if (undo && history.CanUndo) { w.Later(() => Step(history.Undo())); }
            else if (redo && history.CanRedo) { w.Later(() => Step(history.Redo())); }
            // The Ctrl+Z and Ctrl+Y control characters are used up too, so they are never typed
            // into the box.
            if (undo || redo || e.character == '\u001a' || e.character == '\u0019') { e.Use(); }
        }

        private int Caret()
        {
            if (GUI.GetNameOfFocusedControl() != AreaName) { return text.Length; }
            TextEditor e = GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl) as TextEditor;
            // The caret is clamped, since the editor's index can outlast a shorter text.
            return e == null ? text.Length : Mathf.Clamp(e.cursorIndex, 0, text.Length);
        }

        public override bool Size(Session s, out Vector2 metres)
        {
            metres = Vector2.zero;
            if (!Measured(s)) { return false; }
            metres = measuredM;
            return true;
        }

        public override bool Centre(Session s, out double x, out double y)
        {
            x = y = 0;
            if (!Measured(s)) { return false; }
            x = measuredX; y = measuredY;
            return true;
        }

        /// <summary>
        /// The scale the editor's own size controls work against: the nearest one
        /// this text snaps to, or 1 while it cannot be moved.
        /// </summary>
        public override double ShownScale(Session s)
        {
            if (!Movable(s)) { return 1; }
            double scale = SnapScale(s.Chosen.Fit.Scale);
            return scale > 0 ? scale : 1;
        }

        /// <summary>
        /// The scale nearest to the given one that this text snaps to; the table
        /// of heights is made again when the text changes.
        /// </summary>
        private double SnapScale(double k)
        {
            // Caches are checked by reference, so only a new string instance rebuilds the table.
            if (!ReferenceEquals(heightsFor, shown)) { heightsFor = shown; heights = TextTransform.Heights(new[] { shown }); }
            return TextTransform.Snap(heights, k);
        }

        /// <summary>Whether the drawing has been measured for the current preview and target.</summary>
        private bool Measured(Session s)
        {
            // The size is trusted only for the preview and sign it was measured on.
            return measuredOn && previewOn && ReferenceEquals(measuredFor, s.Target);
        }

        /// <summary>
        /// Measures the drawn text's ink box, once for each previewed text and sign, for the
        /// size controls to fit against.
        /// </summary>
        private void Measure(Session s)
        {
            if (previewOnSign == null || (ReferenceEquals(measuredText, previewOnSign) && ReferenceEquals(measuredFor, s.Target))) { return; }
            TMP_Text widget = Plugin.Preview.First;
            // When the preview widget does not show this text, the chosen sign's own widget is
            // measured instead, and only while no verb is chosen (Verb.None).
            if (widget == null || widget.text != previewOnSign)
            {
                Sign look = s.Verb == Verb.None ? (s.Stack.Count > 0 ? s.Stack[0] : s.Target) : null;
                widget = look && look.m_textWidget && look.m_textWidget.isActiveAndEnabled ? look.m_textWidget : null;
            }
            Vector2 first, last;
            if (widget == null || !Ink.Rect(widget, out first, out last)) return;
            measuredText = previewOnSign;
            Fit made = previewPose;
            // The ink box is divided by the preview's scale, to give the size at scale 1; a zero
            // scale counts as 1.
            double was = made.Scale > 0 ? made.Scale : 1;
            // Ink units turn into metres at 0.05 each, so a 40-by-10 box at scale 2 is 1 by 0.25
            // metres.
            measuredM = new Vector2((float)((last.x - first.x) * 0.05 / was), (float)((last.y - first.y) * 0.05 / was));
            made.MadeCentre(first.x + last.x, first.y + last.y, out measuredX, out measuredY);
            // These are twice the centre, the sum of both corners, as MadeCentre and Middle use
            // them.
            measuredPx = first.x + last.x;
            measuredPy = first.y + last.y;
            measuredPose = made;
            measuredOn = previewOn;
            measuredFor = s.Target;
        }

        /// <summary>Its own mid point at the pose given, or nothing while the drawing is not measured.</summary>
        public override bool Middle(Session s, Fit fit, bool still, out double x, out double y)
        {
            x = y = 0;
            if (!Measured(s)) { return false; }
            if (still) { x = measuredPx; y = measuredPy; return true; }
            double k, dx, dy;
            Fit.Between(measuredPose, fit, 0, 0, out k, out dx, out dy);
            // The measured point is carried from the pose it was measured at to the asked one by
            // the scale k and offset dx, dy.
            x = k * measuredPx + dx; y = k * measuredPy + dy;
            return true;
        }

        public override bool Movable(Session s)
        {
            if (!ReferenceEquals(movableFor, shown))
            {
                movableFor = shown;
                // An empty text counts as movable, so the size controls are not locked before
                // typing.
                movable = shown.Length == 0 || TextTransform.Supports(new[] { shown }, out _);
            }
            return movable;
        }

        public override string Problem(Session s)
        {
            return shown.Length == 0 ? "Type a text above" : null;
        }

        public override string What(Session s) { return "This text"; }

        public override bool Heavy(Session s, out double loadSeconds, out long saveBytes, out long largest)
        {
            if (!ReferenceEquals(heavyFor, shown))
            {
                heavyFor = shown;
                heavyGlyphs = SaveCost.Glyphs(new[] { shown });
                heavyBytes = SaveCost.Bytes(new[] { shown }, 0);
                heavyLargest = Encoding.UTF8.GetByteCount(shown);
            }
            loadSeconds = SaveCost.LoadSeconds(heavyGlyphs);
            saveBytes = heavyBytes;
            largest = heavyLargest;
            return SaveCost.Heavy(loadSeconds, saveBytes, largest);
        }

        public override void Act(Session s, SignLinkWindow w, Verb v)
        {
            if (!s.HasTarget) { return; }
            // Text, fit and target are taken now, so later typing cannot change what this put
            // writes.
            string put = text; Fit fit = s.Chosen.Fit; Sign target = s.Target;
            w.Act(() =>
            {
                DropPreview();
                // The first sign that Put returns is the one marked, read back and selected.
                List<Sign> p = SignFit.Put(target, new[] { put }, 0, 0, false, fit, "", 0f, false);
                SignMarks.SetSource(p[0], SignRecipe.ForText().ToString());
                // What this put wrote is what the box follows when the sign reports it.
                adopt = put;
                Fit full = SignFit.Read(p[0], out _, out _, out _);
                // The fit is read back from the sign, so the controls show what was actually laid
                // out.
                s.Chosen.Fit = full;
                w.Select(p[0], false);
                string about = full.Describe(GlowMode.AsMade);
                return "the text is on the sign" + about + ".";
            });
        }

        // --------------------------------------------------------------------------

        private string text = "";
        private string shown = "";

        // Whether the text can be moved and sized, kept for the text it was asked of.
        private bool movable = true;
        private string movableFor;
        private string previewSeen = "";
        private bool discrete;
        private string heldSeen = "";
        private string madeSeen = "";
        private Choice shownFor;
        private Vector2 scroll;

        private readonly TemplateRows templates = new TemplateRows();
        private readonly TextHistory history = new TextHistory();
        private readonly SizeRows size = new SizeRows("size.text");

        // The preview, and the sign it was made for.
        private Sign previewOn = null;
        private string previewText;
        private string previewKey;
        private string previewOnSign;
        private Fit previewPose;
        private int previewSerial;

        // The measured ink box of the previewed text.
        private Vector2 measuredM;
        private double measuredX;
        private double measuredY;
        private double measuredPx;
        private double measuredPy;
        private Fit measuredPose;
        private Sign measuredOn;
        private Sign measuredFor;
        private string measuredText;

        // A text's own height table, cached until its own text changes.
        private string heightsFor;
        private List<double> heights = new List<double>();

        private Fit previewFit;
        private Fit previewSeenFit;
        private FitTexts.Result previewMade;
        private float changedAt;

        // What the last put wrote, which the box follows once the sign reports it.
        private string adopt;
        private long heavyGlyphs;
        private long heavyBytes;
        private string heavyFor;
        private long heavyLargest;
    }
}
