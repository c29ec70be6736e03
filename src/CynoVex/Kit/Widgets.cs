/*
 * Static helpers that draw an immediate-mode Unity GUI through GUILayout: buttons, tab strips,
 * foldouts, check boxes, number rows, dropdowns and key hints. Sizes are given in interface units
 * and turned into pixels by U, W and H, which read Scale and cache the layout options they build.
 * State that must outlast one OnGUI event is held in static dictionaries keyed by caller-chosen
 * strings. This covers fold states, typed text, slider drags and picked dropdown rows. A dropdown
 * depends on call order within each frame: DropInput runs before the window's controls, Dropdown
 * runs where the control sits, and DropList runs last. DropFocus only takes effect once
 * ApplyFocusDrop runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CynoVex.Kit
{
    internal static class Widgets
    {
        // One label handed over for every button drawn, changing only its text — no fresh
        // garbage for a string that comes out the same every time.
        private static readonly GUIContent label = new GUIContent();
        /// <summary>
        /// Keyed by the identity of the string array, so the same array instance gets its captions
        /// back on every frame. A new array built each frame gets a fresh set, and an entry goes
        /// away once its array is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<string[], GUIContent[]> labels = new ConditionalWeakTable<string[], GUIContent[]>();

        // Every collapsed box this session remembers, telling "never chosen" from "folded away".
        private static readonly Dictionary<string, bool> folds = new Dictionary<string, bool>();

        // Keys clicked this frame, to be turned at the next Layout — the window lays out once
        // before it draws, and the toggle must turn on a frame whose layout it can still align.
        private static readonly HashSet<string> flips = new HashSet<string>();

        // Each box's arrow, turned a little toward its new heading every frame until it gets there.
        private static readonly Dictionary<string, float> turns = new Dictionary<string, float>();

        // Headers just clicked, whose hover turn waits until the pointer is gone.
        private static readonly HashSet<string> clickedOver = new HashSet<string>();

        // The interface scale, applied to every size given in interface units.
        public static float Scale = 1f;

        // One cached layout width/height per size — building the option every frame of the
        // window reallocated it each time.
        private static readonly Dictionary<float, GUILayoutOption> widths = new Dictionary<float, GUILayoutOption>();
        private static readonly Dictionary<float, GUILayoutOption> heights = new Dictionary<float, GUILayoutOption>();

        // The scale those options measured, so one made for another scale is built again.
        private static float optionsScale = float.NaN;

        /// <summary>
        /// The width that rows are laid out against, in interface units; LabelW, RestW and Narrow
        /// are all worked out from it.
        /// </summary>
        public static float ContentWidth = 556f;

        /// <summary>
        /// Multiplies every height passed through Tall, which is how Scroll sizes its body.
        /// </summary>
        public static float HeightFactor = 1f;

        // The row picked from an open list, handed back the next time its dropdown is drawn.
        private static readonly Dictionary<string, int> dropPicked = new Dictionary<string, int>();

        /// <summary>
        /// Reused for each row that DropList draws; only its text changes from row to row.
        /// </summary>
        private static readonly GUIContent dropLabel = new GUIContent();

        // Typed text not yet taken, and the value shown when the typing began.
        private static readonly Dictionary<string, string> buffers = new Dictionary<string, string>();
        /// <summary>
        /// If the shown value later stops matching this text, the unfinished typing is thrown away
        /// (see Number).
        /// </summary>
        private static readonly Dictionary<string, string> typedFrom = new Dictionary<string, string>();

        // What each number row returned last, to tell when a value changed.
        private static readonly Dictionary<string, float> returned = new Dictionary<string, float>();

        /// <summary>
        /// Measured as the slider track's natural size; MinW in Number puts a floor on its width.
        /// </summary>
        private static readonly GUIContent SliderSize = new GUIContent("mmmm");

        /// <summary>
        /// Unscaled time of the last change seen by any Number row. Starting at -10 makes
        /// StillFor(s) true at start-up for any s under 10 plus the current time: at time 0,
        /// StillFor(5) checks 0 - (-10) = 10 &gt; 5.
        /// </summary>
        public static float ChangedAt = -10f;

        /// <summary>
        /// A one-character caption, measured to get the height of a single line in a style.
        /// </summary>
        private static readonly GUIContent OneLine = new GUIContent("X");

        /// <summary>
        /// Set by DropFocus and cleared by ApplyFocusDrop once it actually clears keyboard focus.
        /// </summary>
        private static bool focusDropWanted;

        // The visible part of the scrolling body, outside which the wheel does not tune a number.
        public static Rect? BodyView;

        // The one options list open right now, drawn by the window on top of everything else:
        // as a child control it was clipped by the scroll body that holds it and painted over
        // by whatever came after.
        private static string dropOpen;
        /// <summary>
        /// The list's captions and highlighted row, copied when its button was clicked; DropList
        /// draws from these copies.
        /// </summary>
        private static string[] dropNames;
        private static int dropSelected;
        /// <summary>
        /// Frame on which the open list's button was last drawn. DropList closes the list once more
        /// than one frame has passed without it.
        /// </summary>
        private static int dropSeen;
        /// <summary>
        /// The button's bottom-left corner in screen space. DropList turns it back into GUI
        /// coordinates, so the list lands under the button even though it is drawn outside the
        /// button's group.
        /// </summary>
        private static Vector2 dropAt;
        private static float dropWidth;
        /// <summary>
        /// The button's height, used by DropList to flip the list above the button.
        /// </summary>
        private static float dropButtonH;
        /// <summary>
        /// The list's rectangle from the last DropList call, which DropInput hit-tests for clicks.
        /// </summary>
        private static Rect dropRect;

        // How the last number row moved this frame: by the wheel, and by the slider.
        public static int Notched;
        /// <summary>
        /// Both are reset at the start of every Number call, so they only describe the most recent
        /// row. Notched is +1 or -1 for a wheel step, and Slid is the sign of a slider move that
        /// counted.
        /// </summary>
        public static int Slid;

        /// <summary>
        /// The key of the row whose slider was pressed last, that slider's unsnapped value, and the
        /// hotControl id taken at the press. slidHot goes back to 0 once a different control, or
        /// none, holds the mouse.
        /// </summary>
        private static string slidKey;
        private static float slidRaw;
        private static int slidHot;

        /// <summary>
        /// Reserves space sized to the caption, then draws with the style Theme.Fitted gives for
        /// the width actually granted. The shared label is overwritten on every call.
        /// </summary>
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            label.text = text;
            Rect area = GUILayoutUtility.GetRect(label, style, options);
            return GUI.Button(area, label, Theme.Fitted(style, label, area.width));
        }

        // A wide stretching control, with a floor on how narrow it gets.
        public static GUILayoutOption[] Wide(float height)
        {
            // The height goes through H, so it is in interface units and scaled.
            return new[] { H(height), GUILayout.MinWidth(U(60f)), GUILayout.ExpandWidth(true) };
        }

        // The strip's captions, kept between the build and the draws after it — allocating
        // them twice a frame is exactly the garbage the strip was written to stop.
        private static GUIContent[] Labels(string[] texts)
        {
            // The array is made the first time these texts are seen. The loop fills empty slots
            // and updates changed captions in place, so editing a string inside the same array
            // still shows up.
            var cs = labels.GetValue(texts, t => new GUIContent[t.Length]);
            for (int i = 0; i < texts.Length; i++)
            {
                if (cs[i] == null) cs[i] = new GUIContent(texts[i]);
                else if (cs[i].text != texts[i]) cs[i].text = texts[i];
            }
            return cs;
        }

        // A strip of equal tabs. They stay in the one strip whatever changes, and the font only
        // shrinks — every button takes the font fitted to the longest caption, making them uniform.
        public static int Toolbar(int selected, string[] texts, GUIStyle style, params GUILayoutOption[] options)
        {
            // With no captions the space is still reserved, but nothing is drawn and selected
            // comes back unchanged.
            var area = Strip(texts, style, options, out var cs, out float each, out float gap, out GUIStyle fitted);
            return texts.Length == 0 ? selected : GUI.Toolbar(area, selected, cs, fitted);
        }

        // The same strip as separate toggles, each of which may be usable or not.
        public static int Tabs(int selected, string[] texts, bool[] usable, GUIStyle style, params GUILayoutOption[] options)
        {
            // Each tab is a separate toggle. Clicking the current tab returns it unchanged, and
            // clicking another returns that tab's index.
            var area = Strip(texts, style, options, out var cs, out float each, out float gap, out GUIStyle fitted);
            bool wasEnabled = GUI.enabled;
            int next = selected;
            for (int i = 0; i < texts.Length; i++)
            {
                // A null usable array, or one shorter than texts, counts the missing entries as
                // usable. The enabled state from outside always wins.
                GUI.enabled = wasEnabled && (usable == null || i >= usable.Length || usable[i]);
                if (GUI.Toggle(new Rect(area.x + i * (each + gap), area.y, each, area.height), selected == i, cs[i], fitted) && selected != i)
                    next = i;
            }
            // Puts GUI.enabled back, so the last tab's setting does not leak into the controls
            // that follow.
            GUI.enabled = wasEnabled;
            return next;
        }

        /// <summary>
        /// Measures every caption and sizes the whole strip from the widest one. For example, 3
        /// captions with the widest at 80 px and a gap of 4 ask for 80·3 + 4·2 = 248, plus the
        /// track padding if any, capped at ContentWidth.
        /// </summary>
        private static Rect Strip(string[] texts, GUIStyle style, GUILayoutOption[] options, out GUIContent[] cs, out float each, out float gap, out GUIStyle fitted)
        {
            cs = Labels(texts);
            float widest = 0f, tallest = 0f;
            int longest = 0;
            for (int i = 0; i < texts.Length; i++)
            {
                var size = style.CalcSize(cs[i]);
                if (size.x > widest) { widest = size.x; longest = i; }
                tallest = Mathf.Max(tallest, size.y);
            }
            // The style's margin, spent as the gap between the tabs.
            gap = Mathf.Max(style.margin.left, style.margin.right);
            var pad = Theme.InTrack(style) ? Theme.Track.padding : null;
            var area = GUILayoutUtility.GetRect(
                Mathf.Min(widest * texts.Length + gap * Math.Max(0, texts.Length - 1) + (pad?.horizontal ?? 0), ContentWidth),
                tallest + (pad?.vertical ?? 0), style, options);
            // The track is drawn and cut out right here, before any tab — so every chip draws
            // over it.
            if (pad != null) area = InTrack(area, pad);
            // Splits the granted width equally after taking out the gaps. For example, 248 wide
            // with 3 tabs and a gap of 4 gives (248 − 8) / 3 = 80 each.
            each = texts.Length == 0 ? 0f : (area.width - gap * (texts.Length - 1)) / texts.Length;
            // The one that sets the size of all of them — and it is the one that only shrinks.
            fitted = texts.Length == 0 ? style : Theme.Fitted(style, cs[longest], each);
            return area;
        }

        /// <summary>
        /// A label column LabelW wide, a strip RestW wide (or most, if that is smaller), then
        /// flexible space. The return inside the using still ends the horizontal group.
        /// </summary>
        public static int Choice(string rowLabel, int selected, string[] names, float most = 0f, GUIStyle style = null)
        {
            using (Horizontal())
            {
                GUILayout.Label(rowLabel, Theme.Label, W(LabelW));
                int chosen = Toolbar(selected, names, style ?? Theme.Chip, W(most > 0f ? Mathf.Min(most, RestW) : RestW));
                GUILayout.FlexibleSpace();
                return chosen;
            }
        }

        private static string[] onOffNames;
        private static string onOffFor;

        /// <summary>
        /// Rebuilt only when Lang.Current changes. Keeping the same array instance lets Labels find
        /// its captions already made.
        /// </summary>
        private static string[] OnOffNames
        {
            get
            {
                var lang = Lang.Current;
                if (onOffNames == null || onOffFor != lang) { onOffNames = new[] { Lang.T("On"), Lang.T("Off") }; onOffFor = lang; }
                return onOffNames;
            }
        }

        public static bool OnOff(string rowLabel, bool on, GUIStyle style = null)
        {
            // On is index 0 and Off is index 1, and the strip is at most 200 units wide.
            return Choice(rowLabel, on ? 0 : 1, OnOffNames, 200f, style) == 0;
        }

        /// <summary>
        /// How many options W or H keeps cached. When a dictionary reaches this count, it is
        /// emptied before the next option is added.
        /// </summary>
        private const int MostOptions = 512;

        /// <summary>
        /// A toggle styled as a track piece asks for its own size plus the track padding, then has
        /// the padding cut back out by InTrack.
        /// </summary>
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            label.text = text;
            Rect area;
            if (Theme.InTrack(style))
            {
                // One that sits in a track: its padding is cut out to fit the track, and the
                // track drawn behind it — see InTrack.
                var pad = Theme.Track.padding;
                var size = style.CalcSize(label);
                area = InTrack(GUILayoutUtility.GetRect(size.x + pad.horizontal, size.y + pad.vertical, style, options), pad);
            }
            else
                area = GUILayoutUtility.GetRect(label, style, options);
            return GUI.Toggle(area, value, label, Theme.Fitted(style, label, area.width));
        }

        // A toggle in the tab style that never stays on — it only reports the click.
        public static bool TabButton(string text, params GUILayoutOption[] options)
        {
            // Passing false each time means this returns true only on the event where it is
            // clicked.
            return Toggle(false, text, Theme.Tab, options);
        }

        // Cut out of a track's own rectangle, and the same track drawn behind what goes in it.
        private static Rect InTrack(Rect r, RectOffset pad)
        {
            // The track is painted only during Repaint. The padding is removed in every event, so
            // layout and drawing agree on the inner rectangle.
            if (Event.current.type == EventType.Repaint) Theme.Track.Draw(r, false, false, false, false);
            return pad.Remove(r);
        }

        // The button that moves on to the next step, glowing softly while it can be pressed.
        public static bool NextButton(string label, float height = 36f, float width = 0f, bool less = false)
        {
            // A positive width gives a fixed size; otherwise the button stretches as Wide does.
            GUILayoutOption[] options = width > 0f ? new[] { H(height), W(width) } : Wide(height);
            if (!GUI.enabled)
                return Button(label, less ? Theme.ButtonLess : Theme.Button, options);
            Color before = GUI.backgroundColor;
            GUI.backgroundColor = Glow();
            bool pressed = Button(label, less ? Theme.NextLess : Theme.Next, options);
            GUI.backgroundColor = before;
            return pressed;
        }

        private static Color Glow()
        {
            // The sine maps to 0..1, so the grey level swings between 0.84 and 1.0 with a period
            // of 2π/2.4 ≈ 2.6 s of unscaled time, which keeps it going while the game is paused.
            float level = 0.84f + 0.16f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2.4f));
            return new Color(level, level, level, 1f);
        }

        public static bool SmallGoButton(string label, params GUILayoutOption[] options)
        {
            if (!GUI.enabled)
                return Button(label, Theme.SmallButton, options);
            Color before = GUI.backgroundColor;
            GUI.backgroundColor = Glow();
            bool pressed = Button(label, Theme.SmallGo, options);
            GUI.backgroundColor = before;
            return pressed;
        }

        public static GUILayoutOption MinW(float x)
        {
            return GUILayout.MinWidth(U(x));
        }

        public static void Space(float x)
        {
            GUILayout.Space(U(x));
        }

        /// <summary>
        /// The open argument is only the default until the key has been flipped once; after that
        /// the remembered state rules. A click queues the flip, and the flip happens on the next
        /// Layout event, so layout and repaint in that frame agree on whether the body is shown. An
        /// unusable box reports closed, but its remembered state is kept.
        /// </summary>
        public static bool Foldout(string key, string title, bool open = true, bool usable = true)
        {
            if (folds.TryGetValue(key, out bool remembered)) open = remembered;
            if (Event.current.type == EventType.Layout && flips.Remove(key))
                folds[key] = open = !open;
            bool shown = open & usable;
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled & usable;
            if (FoldHead(key, title, shown, Theme.Fold)) flips.Add(key);
            GUI.enabled = wasEnabled;
            return shown;
        }

        /// <summary>
        /// Without an arrow texture, the state is shown by a text arrow in the caption. With one,
        /// the arrow is painted on Repaint over the button's left padding.
        /// </summary>
        public static bool FoldHead(string key, string title, bool open, GUIStyle style)
        {
            Texture2D arrow = Theme.FoldArrow;
            if (arrow == null)
                return Button((open ? "▾  " : "▸  ") + title, style);
            bool clicked = Button(title, style);
            if (clicked) clickedOver.Add(key);
            if (Event.current.type == EventType.Repaint)
                TurnArrow(key, GUILayoutUtility.GetLastRect(), open, style, arrow);
            return clicked;
        }

        /// <summary>
        /// The arrow points at 90° when open, and hovering previews the opposite heading. After a
        /// click, the preview is held back until the pointer leaves, so the arrow does not swing
        /// straight back. It turns at 600°/s, so a quarter turn takes 0.15 s. A key drawn for the
        /// first time starts at its target angle.
        /// </summary>
        private static void TurnArrow(string key, Rect r, bool open, GUIStyle style, Texture2D arrow)
        {
            bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
            if (!hover) clickedOver.Remove(key);
            bool preview = hover && !clickedOver.Contains(key);
            float target = open != preview ? 90f : 0f;
            float angle = turns.TryGetValue(key, out float current)
                ? Mathf.MoveTowards(current, target, Time.unscaledDeltaTime * 600f)
                : target;
            turns[key] = angle;
            // Centred across the left padding, and vertically within the content area between the
            // top and bottom padding.
            float x = r.x + (style.padding.left - arrow.width) / 2f;
            float y = r.y + style.padding.top + (r.height - style.padding.vertical - arrow.height) / 2f;
            DrawArrow(arrow, x, y, angle, hover ? style.hover.textColor : style.normal.textColor);
        }

        /// <summary>
        /// Rounds the position to whole pixels and multiplies the tint into GUI.color, halving
        /// alpha when disabled. It rotates the GUI matrix about the arrow's centre, then restores
        /// both the matrix and the colour.
        /// </summary>
        private static void DrawArrow(Texture2D arrow, float x, float y, float angle, Color tint)
        {
            Rect area = new Rect(Mathf.Round(x), Mathf.Round(y), arrow.width, arrow.height);
            Matrix4x4 matrix = GUI.matrix;
            Color color = GUI.color;
            GUI.color = new Color(tint.r * color.r, tint.g * color.g, tint.b * color.b, tint.a * color.a * (GUI.enabled ? 1f : 0.5f));
            if (angle != 0f) GUIUtility.RotateAroundPivot(angle, area.center);
            GUI.DrawTexture(area, arrow);
            GUI.matrix = matrix;
            GUI.color = color;
        }

        public static void Rule()
        {
            // The line is one scaled unit rounded to whole pixels when Theme.Painted is set,
            // otherwise 1.5 units, and never under 1 px. At Scale 2 that gives 2 px or 3 px.
            float thick = Theme.Painted ? Mathf.Max(1f, Mathf.Round(U(1f))) : Mathf.Max(1f, U(1.5f));
            Rect area = GUILayoutUtility.GetRect(U(10f), thick, GUILayout.ExpandWidth(true), GUILayout.Height(thick));
            // The space is reserved in every event so the layout stays the same; only Repaint
            // draws.
            if (Event.current.type != EventType.Repaint) return;
            Color color = GUI.color;
            GUI.color = Theme.RuleColor;
            GUI.DrawTexture(area, Texture2D.whiteTexture);
            GUI.color = color;
        }

        /// <summary>
        /// Clicking either the box or its text flips the value.
        /// </summary>
        public static bool Check(bool value, string text)
        {
            bool result = value;
            using (Horizontal())
            {
                if (CheckBox(value, W(30f)) != value) result = !value;
                if (GUILayout.Button(text, Theme.CheckText)) result = !value;
            }
            return result;
        }

        /// <summary>
        /// If Theme.CheckOn exists, one of four textures (on or off, hovered or not) is drawn over
        /// the toggle on Repaint, centred vertically at the toggle's left edge, with the tick drawn
        /// on top when the value is on.
        /// </summary>
        public static bool CheckBox(bool value, params GUILayoutOption[] options)
        {
            bool result = GUILayout.Toggle(value, GUIContent.none, Theme.Toggle, options);
            if (Theme.CheckOn == null || Event.current.type != EventType.Repaint) return result;
            Rect last = GUILayoutUtility.GetLastRect();
            bool hover = GUI.enabled && last.Contains(Event.current.mousePosition);
            Texture2D box = value ? (hover ? Theme.CheckOnHover : Theme.CheckOn) : (hover ? Theme.CheckOffHover : Theme.CheckOff);
            Rect area = new Rect(Mathf.Round(last.x), Mathf.Round(last.center.y - box.height / 2f), box.width, box.height);
            Color color = GUI.color;
            if (!GUI.enabled) GUI.color = new Color(color.r, color.g, color.b, color.a * 0.5f);
            GUI.DrawTexture(area, box);
            if (value && Theme.Tick != null) GUI.DrawTexture(area, Theme.Tick);
            GUI.color = color;
            return result;
        }

        /// <summary>
        /// Each button is at least 70 units wide, or its text width plus 16, and 4 more units go to
        /// spacing. The label gets the rest of ContentWidth − 40. At Scale 1, text widths of 50 and
        /// 90 give buttons of 70 and 106 and a total of 184, so with ContentWidth 556 the label is
        /// 516 − 184 = 332. Returns the index of the button pressed, or -1.
        /// </summary>
        public static int Row(string label, params string[] buttons)
        {
            int pressed = -1;
            float[] sizes = new float[buttons.Length];
            float total = 0f;
            for (int i = 0; i < buttons.Length; i++)
            {
                sizes[i] = Math.Max(U(70f), Theme.Button.CalcSize(new GUIContent(buttons[i])).x + U(16f));
                total += sizes[i] + U(4f);
            }
            using (Horizontal(Theme.Section))
            {
                GUILayout.Label(label, Theme.Label, GUILayout.Width(U(ContentWidth - 40f) - total));
                for (int i = 0; i < buttons.Length; i++)
                    if (GUILayout.Button(buttons[i], Theme.Button, GUILayout.Width(sizes[i]))) pressed = i;
            }
            return pressed;
        }

        public static float U(float x)
        {
            return x * Scale;
        }

        public static GUILayoutOption W(float x)
        {
            return Option(widths, x, true);
        }

        public static GUILayoutOption H(float x)
        {
            return Option(heights, x, false);
        }

        /// <summary>
        /// Options are cached by their unscaled size, but they hold pixel sizes. So when Scale
        /// changes, both caches are emptied, not just the one being read.
        /// </summary>
        private static GUILayoutOption Option(Dictionary<float, GUILayoutOption> cache, float x, bool width)
        {
            if (optionsScale != Scale)
            {
                widths.Clear();
                heights.Clear();
                optionsScale = Scale;
            }
            if (cache.TryGetValue(x, out GUILayoutOption option)) return option;
            if (cache.Count >= MostOptions) cache.Clear();
            return cache[x] = width ? GUILayout.Width(U(x)) : GUILayout.Height(U(x));
        }

        public static float Tall(float height)
        {
            return height * HeightFactor;
        }

        // Keyboard focus is let go only once no control holds the mouse.
        public static void DropFocus()
        {
            focusDropWanted = true;
        }

        /// <summary>
        /// While any control holds the mouse, the request stays pending and is retried on the next
        /// call. Focus is only cleared after the mouse is released.
        /// </summary>
        public static void ApplyFocusDrop()
        {
            if (!focusDropWanted || GUIUtility.hotControl != 0) return;
            focusDropWanted = false;
            GUIUtility.keyboardControl = 0;
        }

        /// <summary>
        /// A third of the content width, kept between 110 and 190. At 556 that is 189.04, which
        /// leaves RestW = 556 − 189.04 − 10 = 356.96. Narrow is true at the starting width of 556.
        /// </summary>
        public static float LabelW => Mathf.Clamp(ContentWidth * 0.34f, 110f, 190f);

        public static float RestW => ContentWidth - LabelW - 10f;

        public static bool Narrow => ContentWidth < 560f;

        /// <summary>
        /// The Scope returned by each of these ends the matching group when a using block disposes
        /// it.
        /// </summary>
        public static Scope Horizontal(params GUILayoutOption[] opts)
        {
            GUILayout.BeginHorizontal(opts);
            return new Scope(0);
        }

        public static Scope Horizontal(GUIStyle style, params GUILayoutOption[] opts)
        {
            GUILayout.BeginHorizontal(style, opts);
            return new Scope(0);
        }

        public static Scope Vertical(params GUILayoutOption[] opts)
        {
            GUILayout.BeginVertical(opts);
            return new Scope(1);
        }

        public static Scope Vertical(GUIStyle style, params GUILayoutOption[] opts)
        {
            GUILayout.BeginVertical(style, opts);
            return new Scope(1);
        }

        /// <summary>
        /// There is no horizontal scrollbar style. The height goes through Tall and then H, so both
        /// HeightFactor and Scale apply.
        /// </summary>
        public static Scope Scroll(ref Vector2 pos, float height, GUIStyle background = null)
        {
            pos = GUILayout.BeginScrollView(pos, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, background ?? Theme.Section, H(Tall(height)));
            return new Scope(2);
        }

        /// <summary>
        /// Lays out like Choice, but with a dropdown in place of the tab strip.
        /// </summary>
        public static int DropChoice(string rowLabel, string key, int selected, string[] names, float most = 0f)
        {
            using (Horizontal())
            {
                GUILayout.Label(rowLabel, Theme.Label, W(LabelW));
                int picked = Dropdown(key, selected, names, W(most > 0f ? Mathf.Min(most, RestW) : RestW));
                GUILayout.FlexibleSpace();
                return picked;
            }
        }

        /// <summary>
        /// A row picked from the open list (by DropInput, on an earlier event) is returned once and
        /// then forgotten, and picks outside the range of names are ignored. The caption still
        /// shows selected, so the caller's own value decides what is displayed. A click records
        /// this key as the open list along with its captions and position.
        /// </summary>
        public static int Dropdown(string key, int selected, string[] names, params GUILayoutOption[] options)
        {
            int result = selected;
            if (dropPicked.TryGetValue(key, out int picked))
            {
                dropPicked.Remove(key);
                if (picked >= 0 && picked < names.Length) result = picked;
            }
            string shown = selected >= 0 && selected < names.Length ? names[selected] : "";
            Texture2D arrow = Theme.FoldArrow;
            bool clicked = Button(arrow == null ? shown + "  ▾" : shown, Theme.Drop, options);
            Rect area = GUILayoutUtility.GetLastRect();
            if (Event.current.type == EventType.Repaint)
            {
                if (arrow != null)
                {
                    bool hover = GUI.enabled && area.Contains(Event.current.mousePosition);
                    float right = Theme.Drop.padding.right;
                    // The arrow sits in the middle of the right padding, two units further left,
                    // and is turned 90° to point down.
                    DrawArrow(arrow, area.xMax - right + (right - arrow.width) / 2f - U(2f), area.y + (area.height - arrow.height) / 2f, 90f,
                        hover ? Theme.Drop.hover.textColor : Theme.Drop.normal.textColor);
                }
                // Refreshing the position on each Repaint keeps the list under its button when the
                // body scrolls.
                if (dropOpen == key) Place(area);
            }
            // Marks the button as drawn this frame. Without this mark, DropList would close the
            // list.
            if (dropOpen == key) dropSeen = Time.frameCount;
            if (clicked)
            {
                dropOpen = key;
                dropNames = names;
                dropSelected = selected;
                dropSeen = Time.frameCount;
                Place(area);
            }
            return result;
        }

        /// <summary>
        /// Screen space lets DropList, drawn in a different group, find the same spot.
        /// </summary>
        private static void Place(Rect button)
        {
            dropAt = GUIUtility.GUIToScreenPoint(new Vector2(button.x, button.yMax));
            dropWidth = button.width;
            dropButtonH = button.height;
        }

        /// <summary>
        /// Every row of an open list is 32 units tall.
        /// </summary>
        private static float DropRow => U(32f);

        // Taken before the window's controls: a click on the open list picks its row, any
        // click or wheel closes it.
        public static void DropInput()
        {
            // The wheel closes the list without picking anything. Any mouse press closes it too
            // and is used up, so the control underneath never sees it. A press inside the list
            // picks a row: with padding.top 4 and rows of 32, a press 70 px below the list's top
            // gives floor(66 / 32) = row 2.
            if (dropOpen == null) return;
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel)
            {
                dropOpen = null;
                return;
            }
            if (e.type != EventType.MouseDown) return;
            if (dropRect.Contains(e.mousePosition))
            {
                int row = Mathf.FloorToInt((e.mousePosition.y - dropRect.y - Theme.DropList.padding.top) / DropRow);
                if (row >= 0 && row < dropNames.Length) dropPicked[dropOpen] = row;
            }
            dropOpen = null;
            e.Use();
        }

        // Drawn last, over everything; a list whose dropdown was not drawn lately closes.
        public static void DropList(float windowHeight)
        {
            // If the dropdown was not drawn this frame or the last one (for example, its section
            // was folded away), the list closes.
            if (dropOpen == null) return;
            if (Time.frameCount - dropSeen > 1)
            {
                dropOpen = null;
                return;
            }
            GUIStyle list = Theme.DropList;
            // The list opens 2 units below the button, or above it if it would run past the window
            // bottom and there is room above. For example, 5 rows of 32 with 8 of padding is 168
            // tall. With at.y 500 in a window 600 high, 502 + 168 > 600, so it moves to 500 − 30 −
            // 2 − 168 = 300 for a button 30 tall.
            float height = DropRow * dropNames.Length + list.padding.vertical;
            Vector2 at = GUIUtility.ScreenToGUIPoint(dropAt);
            float top = at.y + U(2f);
            if (top + height > windowHeight && at.y - dropButtonH - U(2f) - height >= 0f)
                top = at.y - dropButtonH - U(2f) - height;
            dropRect = new Rect(at.x, top, dropWidth, height);
            // dropRect is set in every event so DropInput tests the current place; the drawing
            // happens only on Repaint. A solid PopupBack fill goes under the list style, then the
            // rows are drawn with the hovered row and the selected row marked.
            if (Event.current.type != EventType.Repaint) return;
            Color color = GUI.color;
            GUI.color = Theme.PopupBack;
            GUI.DrawTexture(dropRect, Texture2D.whiteTexture);
            GUI.color = color;
            list.Draw(dropRect, false, false, false, false);
            Vector2 mouse = Event.current.mousePosition;
            for (int i = 0; i < dropNames.Length; i++)
            {
                Rect row = new Rect(dropRect.x + list.padding.left, dropRect.y + list.padding.top + i * DropRow, dropRect.width - list.padding.horizontal, DropRow);
                dropLabel.text = dropNames[i];
                Theme.Item.Draw(row, dropLabel, row.Contains(mouse), false, i == dropSelected, false);
            }
        }

        /// <summary>
        /// Closes any open list without picking a row.
        /// </summary>
        public static void DropClose()
        {
            dropOpen = null;
        }

        /// <summary>
        /// A 56×44 thumbnail, scaled to fit, or a box with boxText if there is no thumbnail. Then 6
        /// units of space and a toggle that takes the rest of width minus 68. Returns true only
        /// when the toggle flips and the item was not already selected, unless openWhenSelected
        /// allows a click on the selected item too.
        /// </summary>
        public static bool PictureItem(bool selected, Texture2D thumb, string label, float width, string boxText = "", bool openWhenSelected = false)
        {
            bool chosen;
            using (Horizontal())
            {
                Rect picture = GUILayoutUtility.GetRect(U(56f), U(44f), W(56f), H(44f));
                if (thumb != null)
                    GUI.DrawTexture(picture, thumb, ScaleMode.ScaleToFit);
                else
                {
                    GUI.Box(picture, GUIContent.none, Theme.Section);
                    if (boxText.Length > 0) GUI.Label(picture, boxText, Theme.BoxText);
                }
                Space(6f);
                chosen = GUILayout.Toggle(selected, label, Theme.Item, W(width - 68f), H(44f)) != selected && (openWhenSelected || !selected);
            }
            return chosen;
        }

        /// <summary>
        /// A section-styled box holding a single message in the empty-list style.
        /// </summary>
        public static void EmptyList(string text)
        {
            using (Vertical(Theme.Section))
                GUILayout.Label(text, Theme.ListEmpty);
        }

        /// <summary>
        /// Without a scale function, the raw result is returned as it is. With one, the result goes
        /// to FineStep.Settle along with the old percentage, whether a slider moved, a step of 5
        /// and the range 25–400.
        /// </summary>
        public static float SizeRows(string key, float pct, Vector2 naturalM, Func<double, double> scale = null)
        {
            float after = SizeRowsRaw(key, pct, naturalM, scale, out bool dragged);
            if (scale == null) return after;
            return FineStep.Settle(pct, after, p => (float)(scale(p / 100d) * 100d), dragged, 5f, 25f, 400f);
        }

        // A size as a percentage, or — where the natural size is known — as a width and a
        // height in metres that keep the same shape.
        private static float SizeRowsRaw(string key, float pct, Vector2 naturalM, Func<double, double> scale, out bool dragged)
        {
            // A missing or NaN natural size (the negated comparison also catches NaN) falls back
            // to a single percentage row from 25 to 400 in steps of 5.
            if (!(naturalM.x > 0f) || !(naturalM.y > 0f))
            {
                float size = Number(key + ".size", Lang.T("Size"), pct, 25f, 400f, 5f, "%", "0.#", 0f,
                    scale == null ? null : new Func<float, float>(p => (float)(scale(p / 100d) * 100d)));
                dragged = Slid != 0;
                return size;
            }
            // The metre step is a twentieth of the natural size, kept between 0.01 and 0.05. A 0.6
            // m side steps by 0.03, and a 2 m side by 0.05.
            float stepX = Mathf.Clamp(naturalM.x / 20f, 0.01f, 0.05f);
            float stepY = Mathf.Clamp(naturalM.y / 20f, 0.01f, 0.05f);
            // For example, pct 150 on a 2 m wide item shows 3 m, with the row running from 0.5 to
            // 8 m.
            float width = pct / 100f * naturalM.x;
            float newWidth = Number(key + ".width", Lang.T("Width"), width, naturalM.x / 4f, naturalM.x * 4f, stepX, "m", "0.##", 0f,
                scale == null ? null : new Func<float, float>(w => (float)(scale(w / naturalM.x) * naturalM.x)));
            dragged = Slid != 0;
            // A width edit rewrites pct before the height row is built, so the height shown in the
            // same frame already keeps the shape. If both rows change, the height's percentage
            // wins.
            if (Math.Abs(newWidth - width) > 0.0001f)
                pct = Mathf.Clamp(newWidth / naturalM.x * 100f, 25f, 400f);
            float height = pct / 100f * naturalM.y;
            float newHeight = Number(key + ".height", Lang.T("Height (same shape)"), height, naturalM.y / 4f, naturalM.y * 4f, stepY, "m", "0.##", 0f,
                scale == null ? null : new Func<float, float>(v => (float)(scale(v / naturalM.y) * naturalM.y)));
            dragged |= Slid != 0;
            if (Math.Abs(newHeight - height) > 0.0001f)
                pct = Mathf.Clamp(newHeight / naturalM.y * 100f, 25f, 400f);
            return pct;
        }

        /// <summary>
        /// Throws away every unfinished typed number, for all keys.
        /// </summary>
        public static void ForgetTyping()
        {
            buffers.Clear();
            typedFrom.Clear();
        }

        // A number as a typed field beside a slider, and shift+wheel over the row for fine steps.
        public static float Number(string key, string label, float value, float min, float max, float step, string unit, string format = "0.##", float typedLimit = 0f, Func<float, float> snap = null)
        {
            // Reset so they describe only this row once it returns.
            Notched = 0;
            Slid = 0;
            // A NaN or infinite input is shown and handled as min.
            if (float.IsNaN(value) || float.IsInfinity(value)) value = min;
            using (Horizontal())
            {
                GUILayout.Label(label, Theme.Label, W(LabelW));
                // Formatted with the invariant culture, so the decimal point is always "."
                // whatever the system locale.
                string shown = value.ToString(format, CultureInfo.InvariantCulture);
                bool focused = GUI.GetNameOfFocusedControl() == key;
                bool typing = buffers.TryGetValue(key, out string typed);
                // Typing began from a different displayed value, so the buffer is stale.
                if (typing && typedFrom.TryGetValue(key, out string startedOn) && startedOn != shown)
                {
                    // The value changed elsewhere while typing, so what was typed no longer applies.
                    buffers.Remove(key);
                    typedFrom.Remove(key);
                    if (focused) DropFocus();
                    focused = typing = false;
                }
                bool enter = focused && Event.current.type == EventType.KeyDown
                    && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter);
                // Typed text is taken on Enter or once the field loses focus. The text is read
                // with "," turned into ".", so "2,5" becomes 2.5. The value is clamped to
                // ±typedLimit when that is set, otherwise to min..max. It is then passed through
                // the display format again, so "0.##" turns a typed 1.234 into 1.23. Text that
                // cannot be read, or that is unchanged, leaves the value alone.
                if (typing && (enter || !focused))
                {
                    if (typed != shown
                        && float.TryParse(typed.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
                        && !float.IsNaN(parsed) && !float.IsInfinity(parsed))
                    {
                        value = typedLimit > 0f ? Mathf.Clamp(parsed, -typedLimit, typedLimit) : Mathf.Clamp(parsed, min, max);
                        if (float.TryParse(value.ToString(format, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out float rounded))
                            value = rounded;
                    }
                    buffers.Remove(key);
                    typedFrom.Remove(key);
                    typing = false;
                    shown = value.ToString(format, CultureInfo.InvariantCulture);
                    if (enter) DropFocus();
                }
                string text = typing ? typed : shown;
                // Naming the field is what lets GetNameOfFocusedControl match this row's key.
                GUI.SetNextControlName(key);
                string edited = GUILayout.TextField(text, Theme.Field, W(80f));
                if (edited != text)
                {
                    // The first edit records the value shown before it; later edits keep that
                    // starting point.
                    if (!typedFrom.ContainsKey(key)) typedFrom[key] = shown;
                    buffers[key] = edited;
                }
                // Units longer than three characters get a wider column.
                GUILayout.Label(unit, Theme.Small, W(unit.Length > 3 ? 70 : 34));

                if (slidKey == key && slidHot != 0 && GUIUtility.hotControl != slidHot) slidHot = 0;
                // While this row's slider is held and a snap function was given, the thumb is
                // drawn from its raw dragged position rather than the snapped value, so it follows
                // the pointer.
                float start = Mathf.Clamp(snap != null && slidKey == key && slidHot != 0 && GUIUtility.hotControl == slidHot ? slidRaw : value, min, max);
                // Read before the slider is drawn, because the slider may use up the event and
                // change its type.
                EventType type = Event.current.type;
                Vector2 mouse = Event.current.mousePosition;
                Rect track = GUILayoutUtility.GetRect(SliderSize, Theme.Slider, MinW(60f));
                float slid = GUI.HorizontalSlider(track, start, min, max, Theme.Slider, Theme.Thumb);
                bool pressed = type == EventType.MouseDown && track.Contains(mouse);
                if (pressed || type == EventType.MouseDrag && slidKey == key)
                {
                    // A move counts only beyond a quarter of a step: with a step of 0.1, a 0.02
                    // nudge is ignored and 0.03 counts. The sign is taken against the starting
                    // value on the press and against the last counted position while dragging.
                    if (Math.Abs(slid - start) > step / 4f) Slid = Math.Sign(pressed ? slid - start : slid - slidRaw);
                    // slidRaw only moves on a press or a counted move, so small jitters add up
                    // until together they pass the quarter step.
                    if (pressed || Slid != 0) slidRaw = slid;
                    if (pressed)
                    {
                        slidKey = key;
                        slidHot = GUIUtility.hotControl;
                    }
                }
                if (Slid != 0)
                {
                    // Snapped to the step and clamped. With a step of 0.05, a slider at 0.537
                    // gives round(10.74) · 0.05 = 0.55.
                    value = Mathf.Clamp(Mathf.Round(slid / step) * step, min, max);
                    buffers.Remove(key);
                    typedFrom.Remove(key);
                    if (focused) DropFocus();
                }
            }

            // Handled after the row's group is closed, so GetLastRect is the whole row. The wheel
            // is read only with Shift held, and only inside BodyView when that is set.
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && e.shift && GUI.enabled
                && GUILayoutUtility.GetLastRect().Contains(e.mousePosition)
                && (!BodyView.HasValue || BodyView.Value.Contains(e.mousePosition)))
            {
                // The vertical delta is used when there is one, otherwise the horizontal one.
                float turn = e.delta.y != 0f ? e.delta.y : e.delta.x;
                value = FineStep.Notch(value, turn, step, format, typedLimit > 0f ? -typedLimit : min, typedLimit > 0f ? typedLimit : max, snap);
                // A wheel turned up (negative delta) reports +1, and turned down reports -1.
                Notched = turn < 0f ? 1 : turn > 0f ? -1 : 0;
                e.Use();
                buffers.Remove(key);
                typedFrom.Remove(key);
                if (GUI.GetNameOfFocusedControl() == key) DropFocus();
            }

            // The first value seen for a key is only recorded. After that, any difference over
            // 1e-6 from the last value returned marks ChangedAt.
            if (returned.TryGetValue(key, out float last) && Math.Abs(last - value) > 1e-06f)
                ChangedAt = Time.unscaledTime;
            returned[key] = value;
            return value;
        }

        /// <summary>
        /// True once no number row has changed for longer than the given time.
        /// </summary>
        public static bool StillFor(float seconds)
        {
            return Time.unscaledTime - ChangedAt > seconds;
        }

        public static void Header(string text)
        {
            GUILayout.Label(Theme.HeaderText(text), Theme.Header);
            HeaderMark();
        }

        /// <summary>
        /// On Repaint, draws the mark just inside the left edge of the label drawn last, centred
        /// vertically and rounded to whole pixels.
        /// </summary>
        private static void HeaderMark()
        {
            Texture2D mark = Theme.HeaderMark;
            if (mark == null || Event.current.type != EventType.Repaint) return;
            Rect last = GUILayoutUtility.GetLastRect();
            GUI.DrawTexture(new Rect(Mathf.Round(last.x + U(1f)), Mathf.Round(last.y + (last.height - mark.height) / 2f), mark.width, mark.height), mark);
        }

        /// <summary>
        /// The title does not stretch, so after the flexible space the key hints sit at the right
        /// edge, lined up with the title.
        /// </summary>
        public static void Header(string text, params string[] keys)
        {
            using (Horizontal())
            {
                string shown = Theme.HeaderText(text);
                GUILayout.Label(shown, Theme.Header, GUILayout.ExpandWidth(false));
                HeaderMark();
                KeysBeside(Theme.Header, shown, keys);
            }
        }

        /// <summary>
        /// Adds 8 units of space before every subheader except the first. With no keys, it is a
        /// plain label.
        /// </summary>
        public static void SubHeader(string text, bool first = false, params string[] keys)
        {
            if (!first) Space(8f);
            if (keys == null || keys.Length == 0)
            {
                GUILayout.Label(text, Theme.SubHeader);
                return;
            }
            using (Horizontal())
            {
                GUILayout.Label(text, Theme.SubHeader, GUILayout.ExpandWidth(false));
                KeysBeside(Theme.SubHeader, text, keys);
            }
        }

        /// <summary>
        /// The flexible space pushes the hints to the right end of the current horizontal group.
        /// </summary>
        public static void Keys(params string[] caps)
        {
            GUILayout.FlexibleSpace();
            foreach (string cap in caps)
                GUILayout.Label(cap, Theme.KeyHint, GUILayout.ExpandWidth(false));
        }

        // Key hints centred on one line of the style they sit beside.
        public static void KeysHere(GUIStyle beside, params string[] caps)
        {
            // One line of the neighbouring style, plus the track padding when that style sits in a
            // track. The flexible spaces on each side centre the hints within that height, below
            // the style's top margin.
            float line = beside.CalcHeight(OneLine, 10000f);
            if (Theme.InTrack(beside)) line += Theme.Track.padding.vertical;
            using (Vertical(GUILayout.ExpandWidth(false), GUILayout.Height(beside.margin.top + line)))
            {
                GUILayout.Space(beside.margin.top);
                GUILayout.FlexibleSpace();
                using (Horizontal())
                {
                    foreach (string cap in caps)
                        GUILayout.Label(cap, Theme.KeyHint, GUILayout.ExpandWidth(false));
                }
                GUILayout.FlexibleSpace();
            }
        }

        /// <summary>
        /// Pushes the hints down by top units inside a column that does not stretch.
        /// </summary>
        private static void KeysAt(float top, string[] caps)
        {
            using (Vertical(GUILayout.ExpandWidth(false)))
            {
                GUILayout.Space(top);
                using (Horizontal())
                {
                    foreach (string cap in caps)
                        GUILayout.Label(cap, Theme.KeyHint, GUILayout.ExpandWidth(false));
                }
            }
        }

        /// <summary>
        /// The drop is cached per title style and text. The whole cache is cleared when Scale or
        /// the Theme.KeyHint instance changes. For example, a title 30 high, hints 20 high, a title
        /// margin of 4 and a hint margin of 2 give 4 + (30 − 20) / 2 − 2 = 7, and the result never
        /// goes below 0.
        /// </summary>
        private static void KeysBeside(GUIStyle title, string text, string[] caps)
        {
            GUILayout.FlexibleSpace();
            if (keyTopScale != Scale || keyTopsFor != Theme.KeyHint)
            {
                keyTops.Clear();
                keyTopScale = Scale;
                keyTopsFor = Theme.KeyHint;
            }
            if (!keyTops.TryGetValue(title, out Dictionary<string, float> tops))
                keyTops[title] = tops = new Dictionary<string, float>();
            if (!tops.TryGetValue(text, out float top))
            {
                // Measured at a width of 10000 so the text never wraps.
                float titleH = title.CalcHeight(new GUIContent(text), 10000f);
                float hintH = Theme.KeyHint.CalcHeight(OneLine, 10000f);
                tops[text] = top = Mathf.Max(0f, title.margin.top + (titleH - hintH) / 2f - Theme.KeyHint.margin.top);
            }
            KeysAt(top, caps);
        }

        /// <summary>
        /// Draws the text as a plain label in the small style.
        /// </summary>
        public static void Hint(string text)
        {
            GUILayout.Label(text, Theme.Small);
        }

        /// <summary>
        /// Draws the parts as key buttons with a "+" between each pair. Returns true if any of them
        /// was pressed.
        /// </summary>
        public static bool KeyCapButtons(string[] parts)
        {
            bool pressed = false;
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0) GUILayout.Label("+", Theme.SmallLabel, GUILayout.ExpandWidth(false));
                if (GUILayout.Button(parts[i], Theme.KeyButton, GUILayout.ExpandWidth(false))) pressed = true;
            }
            return pressed;
        }

        /// <summary>
        /// A small caption column, then the value, which is ContentWidth − 150 wide unless a width
        /// is given.
        /// </summary>
        public static void Field(string label, string value, GUIStyle style = null, float width = 0f, float labelW = 110f)
        {
            using (Horizontal())
            {
                GUILayout.Label(label, Theme.Small, W(labelW));
                GUILayout.Label(value, style ?? Theme.Label, W(width > 0f ? width : ContentWidth - 150f));
            }
        }

        /// <summary>
        /// The hint text for shift+wheel fine steps, as read by Number.
        /// </summary>
        public const string WheelKey = "Shift+wheel";

        // Where key hints sit beside each title, per style and text — measured once for a
        // given scale and hint style.
        private static readonly Dictionary<GUIStyle, Dictionary<string, float>> keyTops = new Dictionary<GUIStyle, Dictionary<string, float>>();
        /// <summary>
        /// The Scale and hint style the keyTops cache was measured for; a change to either empties
        /// it.
        /// </summary>
        private static float keyTopScale;
        private static GUIStyle keyTopsFor;

        // Ends the horizontal, vertical or scroll group it was opened with.
        public readonly struct Scope : IDisposable
        {
            /// <summary>
            /// 0 ends a horizontal group, 1 a vertical group, and any other value a scroll view.
            /// </summary>
            private readonly int kind;

            public Scope(int kind)
            {
                this.kind = kind;
            }

            /// <summary>
            /// Any exception thrown while ending the group is caught and dropped, so disposal never
            /// throws.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    if (kind == 0) GUILayout.EndHorizontal();
                    else if (kind == 1) GUILayout.EndVertical();
                    else GUILayout.EndScrollView();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
