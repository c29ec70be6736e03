/*
 * Immediate-mode GUI helpers on Unity's GUILayout, where the same calls run once for each GUI
 * event to draw rows, strips, fold headings, number fields and key-cap hints. Sizes go through U,
 * W and H, which multiply by the shared Scale; W and H hand out cached layout options that are
 * refilled whenever Scale changes. Number keeps per-key typing buffers, the slider drag it is
 * following and the last value returned, all across frames. It reports through Notched, Slid and
 * ChangedAt what the most recent call did, so a caller reads those straight after the call.
 * DropFocus only records a request, and ApplyFocusDrop must be called later to clear keyboard
 * focus.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CynoVex.Kit;

/// <summary>Labels, buttons, numeric fields and tweakables.</summary>
internal static class Widgets
{
	/// <summary>The most layout options a cache holds before it is emptied.</summary>
	private const int MostOptions = 512;
	/// <summary>
	/// Names the gesture Number reacts to: the wheel turned with Shift held.
	/// </summary>
	public const string WheelKey = "Shift+wheel";
	/// <summary>
	/// One GUIContent reused by Button and Toggle and refilled with the text on each call, so no
	/// content is allocated per frame; its text holds only until the next such call.
	/// </summary>
	private static readonly GUIContent label = new();
	/// <summary>
	/// Keyed on the array instance, so an entry lives as long as the caller's array does; two
	/// arrays with equal texts get separate contents.
	/// </summary>
	private static readonly ConditionalWeakTable<string[], GUIContent[]> labels = new();
	private static readonly string[] OnOffNames = { "On", "Off" };
	/// <summary>
	/// Open state of each Foldout key, set only after its first click; a key absent here uses the
	/// caller's default.
	/// </summary>
	private static readonly Dictionary<string, bool> folds = new();
	/// <summary>
	/// Keys clicked so far whose flip waits for the next Layout event.
	/// </summary>
	private static readonly HashSet<string> flips = new();
	/// <summary>The UI scale <see cref="U"/>, <see cref="W"/> and <see cref="H"/> apply.</summary>
	public static float Scale = 1f;
	/// <summary>
	/// Keyed by unscaled value while each option holds the scaled pixel value, which is why a
	/// change of scale empties both caches.
	/// </summary>
	private static readonly Dictionary<float, GUILayoutOption> widths = new();
	private static readonly Dictionary<float, GUILayoutOption> heights = new();
	// The scale the two caches were filled under; a change of scale empties them.
	private static float optionsScale = float.NaN;
	// The width the content is laid out to.
	public static float ContentWidth = 556f;
	// Stretches the heights passed through Tall.
	public static float HeightFactor = 1f;
	// What the user has typed into a number field and not yet applied.
	private static readonly Dictionary<string, string> buffers = new();
	// The display string each buffer was put up over; when the number is rebuilt to one that is no longer this, the buffer is dropped.
	private static readonly Dictionary<string, string> typedFrom = new();
	// What each number field last handed back, to notice a change.
	private static readonly Dictionary<string, float> returned = new();
	/// <summary>When a number field last handed back a value different from the one before.</summary>
	public static float ChangedAt = -10f;
	/// <summary>The part of the screen the body is shown in; the wheel only steps a slider inside it.</summary>
	public static Rect? BodyView;
	/// <summary>The direction the last number field was stepped by the wheel, or 0.</summary>
	public static int Notched;
	/// <summary>The direction the last number field's slider was dragged, or 0.</summary>
	public static int Slid;
	/// <summary>
	/// The Number key whose slider drag is being followed, the raw slider reading of that drag, and
	/// the hotControl id the drag took; slidHot 0 means no drag is being followed.
	/// </summary>
	private static string slidKey;
	private static float slidRaw;
	private static int slidHot;

	/// <summary>A button which fits its own label where a GUI.Button stretches the label apart.</summary>
	public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
	{
		label.text = text;
		// The style is passed to Theme.Fitted with the label and the width layout actually
		// granted.
		Rect r = GUILayoutUtility.GetRect(label, style, options);
		return GUI.Button(r, label, Theme.Fitted(style, label, r.width));
	}

	/// <summary>An option a body wants full width with: taller than the font and stretching over the panel.</summary>
	public static GUILayoutOption[] Wide(float height) => new[] { H(height), GUILayout.MinWidth(U(60f)), GUILayout.ExpandWidth(true) };

	/// <summary>The labels for a strip as Unity needs them, kept so the same texts always reach Unity as the same instances.</summary>
	private static GUIContent[] Labels(string[] texts)
	{
		// A new array comes with null slots that are filled on first use; later calls reassign a
		// text only when the string instance differs, so passing the same strings does no work.
		GUIContent[] cs = labels.GetValue(texts, t => new GUIContent[t.Length]);
		for (int i = 0; i < texts.Length; i++)
		{
			if (cs[i] == null)
				cs[i] = new GUIContent(texts[i]);
			else if (!ReferenceEquals(cs[i].text, texts[i]))
				cs[i].text = texts[i];
		}
		return cs;
	}

	/// <summary>A row laid out as the given texts, however long each is.</summary>
	public static int Toolbar(int selected, string[] texts, GUIStyle style, params GUILayoutOption[] options)
	{
		Rect row = Strip(texts, style, options, out var cs, out var each, out var gap, out var fitted);
		// With no texts GUI.Toolbar is skipped and the selection passes through unchanged.
		return texts.Length == 0 ? selected : GUI.Toolbar(row, selected, cs, fitted);
	}

	/// <summary>A row of tabs of equal width; a tab whose entry in <paramref name="usable"/> is false cannot be picked.</summary>
	public static int Tabs(int selected, string[] texts, bool[] usable, GUIStyle style, params GUILayoutOption[] options)
	{
		Rect row = Strip(texts, style, options, out var cs, out var each, out var gap, out var fitted);
		bool was = GUI.enabled;
		int next = selected;
		for (int i = 0; i < texts.Length; i++)
		{
			// A missing usable array, or one shorter than texts, leaves the extra tabs enabled;
			// the caller's GUI.enabled still overrides.
			GUI.enabled = was && (usable == null || i >= usable.Length || usable[i]);
			// Cell i starts at row.x + i * (each + gap). GUI.Toggle answers true for the tab
			// already selected too, so only a click on another tab changes next.
			if (GUI.Toggle(new Rect(row.x + i * (each + gap), row.y, each, row.height), selected == i, cs[i], fitted) && selected != i)
				next = i;
		}
		GUI.enabled = was;
		return next;
	}

	/// <summary>The row a strip of texts is laid out in, each cell the width of the row divided evenly, and the style fitted to the widest label at that width.</summary>
	private static Rect Strip(string[] texts, GUIStyle style, GUILayoutOption[] options, out GUIContent[] cs, out float each, out float gap, out GUIStyle fitted)
	{
		cs = Labels(texts);
		float needed = 0f, height = 0f;
		int widest = 0;
		for (int i = 0; i < texts.Length; i++)
		{
			Vector2 size = style.CalcSize(cs[i]);
			if (size.x > needed) { needed = size.x; widest = i; }
			height = Mathf.Max(height, size.y);
		}
		gap = Mathf.Max(style.margin.left, style.margin.right);
		// Asks for every cell to be as wide as the widest label, plus the gaps: three labels with
		// the widest at 80 and a gap of 4 ask for 80*3 + 4*2 = 248.
		Rect row = GUILayoutUtility.GetRect(needed * texts.Length + gap * Math.Max(0, texts.Length - 1), height, style, options);
		// The row layout actually gives is then shared evenly: a 300-wide row gives (300 - 8) / 3
		// ≈ 97.3 per cell.
		each = texts.Length == 0 ? 0f : (row.width - gap * (texts.Length - 1)) / texts.Length;
		fitted = texts.Length == 0 ? style : Theme.Fitted(style, cs[widest], each);
		return row;
	}

	/// <summary>A labelled row of alternatives: the <paramref name="selected">index of the current one</paramref>, answers with the index of whichever was clicked.</summary>
	public static int Choice(string rowLabel, int selected, string[] names, float most = 0, GUIStyle style = null)
	{
		using (Horizontal())
		{
			GUILayout.Label(rowLabel, Theme.Label, W(LabelW));
			// The strip is RestW wide, or most when that is smaller; OnOff caps it at 200.
			int chosen = Toolbar(selected, names, style ?? Theme.Chip, W(most > 0 ? Mathf.Min(most, RestW) : RestW));
			GUILayout.FlexibleSpace();
			return chosen;
		}
	}

	/// <summary>A switch written as an on/off pair rather than a checkbox, for when the two sides carry a reading of their own.</summary>
	public static bool OnOff(string rowLabel, bool on, GUIStyle style = null) => Choice(rowLabel, on ? 0 : 1, OnOffNames, 200, style) == 0;

	public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
	{
		label.text = text;
		Rect r = GUILayoutUtility.GetRect(label, style, options);
		return GUI.Toggle(r, value, label, Theme.Fitted(style, label, r.width));
	}

	/// <summary>A button for moving on, with a steady fade between two near-white tones while it is enabled.</summary>
	public static bool NextButton(string label, float height = 36, float width = 0, bool less = false)
	{
		// An explicit width gives a fixed height and width; otherwise the button takes Wide's
		// full-width options.
		var options = width > 0 ? new[] { H(height), W(width) } : Wide(height);
		// A disabled button skips the glow and uses the plain styles.
		if (!GUI.enabled)
			return Button(label, less ? Theme.ButtonLess : Theme.Button, options);
		Color saved = GUI.backgroundColor;
		GUI.backgroundColor = Glow();
		bool go = Button(label, less ? Theme.NextLess : Theme.Next, options);
		// backgroundColor is restored so the tint reaches only this button.
		GUI.backgroundColor = saved;
		return go;
	}

	private static Color Glow()
	{
		// The tone swings between 0.84 and 1.0 on unscaled time, so it keeps moving while game
		// time is paused; one cycle lasts 2π/2.4 ≈ 2.6 seconds.
		float tone = 0.84f + 0.16f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2.4f));
		return new Color(tone, tone, tone, 1f);
	}

	/// <summary>The small action button in the same fading habit as <see cref="NextButton"/>.</summary>
	public static bool SmallGoButton(string label, params GUILayoutOption[] options)
	{
		if (!GUI.enabled)
			return Button(label, Theme.SmallButton, options);
		Color saved = GUI.backgroundColor;
		GUI.backgroundColor = Glow();
		bool go = Button(label, Theme.SmallGo, options);
		GUI.backgroundColor = saved;
		return go;
	}

	/// <summary>A layout width that shrinks with the panel, for a control that takes as much as it can get.</summary>
	public static GUILayoutOption MinW(float x) => GUILayout.MinWidth(U(x));

	/// <summary>A layout gap that shrinks with the panel.</summary>
	public static void Space(float x) => GUILayout.Space(U(x));

	/// <summary>A fold headline; its open state is kept per key once clicked, <paramref name="open"/> being the state until then.</summary>
	public static bool Foldout(string key, string title, bool open = true, bool usable = true)
	{
		if (folds.TryGetValue(key, out var held))
			open = held;
		// The flip is applied only at a Layout event, so the Layout and Repaint passes of one
		// frame see the same controls; a click during a mouse event only queues the key.
		if (Event.current.type == EventType.Layout && flips.Remove(key))
			folds[key] = open = !open;
		// A fold that is not usable always reports closed but keeps its stored state.
		bool shown = open && usable;
		bool was = GUI.enabled;
		GUI.enabled = was && usable;
		if (Button((shown ? "▾  " : "▸  ") + title, Theme.Fold))
			flips.Add(key);
		GUI.enabled = was;
		return shown;
	}

	/// <summary>A thin amber divider across the layout.</summary>
	public static void Rule()
	{
		// At least one pixel tall, however small the scale.
		float h = Mathf.Max(1, U(1.5f));
		Rect line = GUILayoutUtility.GetRect(U(10f), h, GUILayout.ExpandWidth(true), GUILayout.Height(h));
		// The rect is taken in every event so that layout stays consistent; drawing happens only
		// at Repaint.
		if (Event.current.type != EventType.Repaint)
			return;
		Color was = GUI.color;
		GUI.color = new Color(0.98f, 0.76f, 0.36f, 0.45f);
		GUI.DrawTexture(line, Texture2D.whiteTexture);
		GUI.color = was;
	}

	public static bool Check(bool value, string text)
	{
		bool shown = value;
		using (Horizontal())
		{
			// Either the box or the text flips the value; both set !value, so clicks on both in
			// one event cannot cancel out.
			if (GUILayout.Toggle(value, GUIContent.none, Theme.Toggle, W(30)) != value)
				shown = !value;
			if (GUILayout.Button(text, Theme.CheckText))
				shown = !value;
		}
		return shown;
	}

	public static int Row(string label, params string[] buttons)
	{
		int chosen = -1;
		float[] widths = new float[buttons.Length];
		float reserved = 0f;
		for (int i = 0; i < buttons.Length; i++)
		{
			// Each button gets its text width plus 16 scaled, and at least 70 scaled; reserved
			// adds another 4 scaled per button for spacing.
			widths[i] = Math.Max(U(70f), Theme.Button.CalcSize(new GUIContent(buttons[i])).x + U(16f));
			reserved += widths[i] + U(4f);
		}
		using (Horizontal(Theme.Section))
		{
			// The label takes what is left of the scaled content width less 40, so the buttons sit
			// together at the right.
			GUILayout.Label(label, Theme.Label, GUILayout.Width(U(ContentWidth - 40f) - reserved));
			for (int i = 0; i < buttons.Length; i++)
				if (GUILayout.Button(buttons[i], Theme.Button, GUILayout.Width(widths[i])))
					chosen = i;
		}
		// -1 when no button was clicked.
		return chosen;
	}

	/// <summary>A measurement scaled with the kit's selected size.</summary>
	public static float U(float x) => x * Scale;

	/// <summary>A fixed width, from a cached GUILayoutOption instead of one GUILayout.Width allocates; the caches are emptied when the scale changes.</summary>
	public static GUILayoutOption W(float x) => Option(widths, x, true);

	/// <summary>A fixed height, from a cached GUILayoutOption instead of one GUILayout.Height allocates; the caches are emptied when the scale changes.</summary>
	public static GUILayoutOption H(float x) => Option(heights, x, false);

	private static GUILayoutOption Option(Dictionary<float, GUILayoutOption> cache, float x, bool width)
	{
		// Checked on every call, so both caches are dropped together the first time either is used
		// under a new Scale.
		if (optionsScale != Scale)
		{
			widths.Clear();
			heights.Clear();
			optionsScale = Scale;
		}
		if (cache.TryGetValue(x, out var option))
			return option;
		// Past MostOptions distinct values the whole cache is dropped rather than evicting single
		// entries.
		if (cache.Count >= MostOptions)
			cache.Clear();
		// Example: at Scale 1.5, W(100) stores GUILayout.Width(150) under 100.
		return cache[x] = width ? GUILayout.Width(U(x)) : GUILayout.Height(U(x));
	}

	/// <summary>A vertical size the window's <see cref="HeightFactor">shape</see> stretches.</summary>
	public static float Tall(float height) => height * HeightFactor;

	private static bool focusDropWanted;

	/// <summary>Asks for the keyboard focus to be cleared once no control is held.</summary>
	public static void DropFocus() => focusDropWanted = true;

	/// <summary>
	/// Clears keyboard focus only once no control holds the mouse, so a drag in progress is not
	/// cut; until then the request stays pending across calls.
	/// </summary>
	public static void ApplyFocusDrop()
	{
		if (!focusDropWanted || GUIUtility.hotControl != 0)
			return;
		focusDropWanted = false;
		GUIUtility.keyboardControl = 0;
	}

	/// <summary>
	/// A third of the content width, held between 110 and 190: 556 gives 189.04, and RestW is then
	/// 556 - 189.04 - 10 = 356.96.
	/// </summary>
	public static float LabelW => Mathf.Clamp(ContentWidth * 0.34f, 110f, 190f);
	public static float RestW => ContentWidth - LabelW - 10f;

	public static bool Narrow => ContentWidth < 560f;

	/// <summary>
	/// Each Begin call returns a Scope whose Dispose ends the matching group; used in a using
	/// block, the group closes even when the body returns early.
	/// </summary>
	public static Scope Horizontal(params GUILayoutOption[] opts) { GUILayout.BeginHorizontal(opts); return new Scope(0); }
	public static Scope Horizontal(GUIStyle style, params GUILayoutOption[] opts) { GUILayout.BeginHorizontal(style, opts); return new Scope(0); }
	public static Scope Vertical(params GUILayoutOption[] opts) { GUILayout.BeginVertical(opts); return new Scope(1); }
	public static Scope Vertical(GUIStyle style, params GUILayoutOption[] opts) { GUILayout.BeginVertical(style, opts); return new Scope(1); }

	/// <summary>A vertical scroll view <paramref name="height"/> tall, stretched by the window's shape, its position kept in <paramref name="pos"/>.</summary>
	public static Scope Scroll(ref Vector2 pos, float height)
	{
		// The horizontal scrollbar gets an empty style; the height is stretched by HeightFactor
		// before H scales it.
		pos = GUILayout.BeginScrollView(pos, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, Theme.Section, H(Tall(height)));
		return new Scope(2);
	}

	/// <summary>A list entry showing a thumbnail, or a box with <paramref name="boxText"/> while there is no thumbnail.</summary>
	public static bool PictureItem(bool selected, Texture2D thumb, string label, float width, string boxText = "", bool openWhenSelected = false)
	{
		bool picked;
		using (Horizontal())
		{
			Rect thumbRect = GUILayoutUtility.GetRect(U(56f), U(44f), W(56), H(44));
			// A destroyed Unity texture tests false, so it shows the box too.
			if (thumb)
				GUI.DrawTexture(thumbRect, thumb, ScaleMode.ScaleToFit);
			else
			{
				GUI.Box(thumbRect, GUIContent.none, Theme.Section);
				if (boxText.Length > 0)
					GUI.Label(thumbRect, boxText, Theme.BoxText);
			}
			// A flip of the toggle counts as a pick, except that a click on the entry already
			// selected counts only with openWhenSelected; the label's width leaves 62 for the
			// thumbnail and the gap.
			picked = GUILayout.Toggle(selected, label, Theme.Item, W(width - 62), H(44)) != selected && (openWhenSelected || !selected);
		}
		return picked;
	}

	/// <summary>A caption where a list ends up empty, kept in place of the list's frame.</summary>
	public static void EmptyList(string text)
	{
		using (Vertical(Theme.Section))
			GUILayout.Label(text, Theme.ListEmpty);
	}

	/// <summary>
	/// The Width and Height rows of a window on its own. The window the user types stays a percent of the natural frame; a width typed takes a height in the same shape, and a height typed takes a width in the same shape, and the two rows always matched.
	/// </summary>
	public static float SizeRows(string key, float pct, Vector2 naturalM, Func<double, double> scale = null)
	{
		float result = SizeRowsRaw(key, pct, naturalM, scale, out bool dragged);
		// Without a scale function the raw percent is returned; with one, FineStep.Settle gets the
		// old and new percent, whether a slider drag moved it, and the 5 step and 25–400 range.
		return scale == null ? result : FineStep.Settle(pct, result, p => (float)(scale(p / 100d) * 100d), dragged, 5, 25, 400);
	}

	private static float SizeRowsRaw(string key, float pct, Vector2 naturalM, Func<double, double> scale, out bool dragged)
	{
		// A natural frame without a positive width and height, NaN included, falls back to a
		// single percent row.
		if (!(naturalM.x > 0 && naturalM.y > 0))
		{
			float only = Number(key + ".size", "Size", pct, 25, 400, 5, "%", "0.#", snap: scale == null ? null : p => (float)(scale(p / 100d) * 100d));
			// Slid is read straight after Number, before the next call resets it.
			dragged = Slid != 0;
			return only;
		}
		// Steps are a twentieth of the natural size, held between 0.01 and 0.05 m: a 0.6 m width
		// steps by 0.03.
		float stepWidth = Mathf.Clamp(naturalM.x / 20f, 0.01f, 0.05f);
		float stepHeight = Mathf.Clamp(naturalM.y / 20f, 0.01f, 0.05f);
		float atW = pct / 100f * naturalM.x;
		// The width row spans a quarter to four times the natural width, the same 25–400% the
		// percent is clamped to.
		float asked = Number(key + ".width", "Width", atW, naturalM.x / 4f, naturalM.x * 4f, stepWidth, "m", snap: scale == null ? null : w => (float)(scale(w / naturalM.x) * naturalM.x));
		dragged = Slid != 0;
		// Example: a natural width of 0.6 at 100% shows 0.6, and typing 0.9 gives 150%; the height
		// row below is built from that new percent in the same call, so the two rows never
		// disagree.
		if (Math.Abs(asked - atW) > 1e-4f)
			pct = Mathf.Clamp(asked / naturalM.x * 100f, 25f, 400f);
		float atH = pct / 100f * naturalM.y;
		float got = Number(key + ".height", "Height (same shape)", atH, naturalM.y / 4f, naturalM.y * 4f, stepHeight, "m", snap: scale == null ? null : v => (float)(scale(v / naturalM.y) * naturalM.y));
		dragged |= Slid != 0;
		if (Math.Abs(got - atH) > 1e-4f)
			pct = Mathf.Clamp(got / naturalM.y * 100f, 25f, 400f);
		return pct;
	}

	/// <summary>Drops what the number rows keep of typing between frames.</summary>
	public static void ForgetTyping()
	{
		buffers.Clear();
		typedFrom.Clear();
	}

	/// <summary>A bounded number, with an edittable box and a slider beside it.</summary>
	/// <remarks>
	/// Shift+wheel over the row steps the value one notch; the plain wheel is left to the scroll view behind it.
	/// </remarks>
	/// <param name="snap">While set, a drag's track follows the drag's own reading rather than the value; also handed to the wheel's notch.</param>
	public static float Number(string key, string label, float value, float min, float max, float step, string unit, string format = "0.##", float typedLimit = 0f, Func<float, float> snap = null)
	{
		// Reset on every call, so after it returns they describe only this field.
		Notched = 0;
		Slid = 0;
		// A NaN or infinite value is shown and handled as min.
		if (float.IsNaN(value) || float.IsInfinity(value))
			value = min;
		using (Horizontal())
		{
			GUILayout.Label(label, Theme.Label, W(LabelW));
			string shown = value.ToString(format, CultureInfo.InvariantCulture);
			// Focus is found by control name, and the field is named with the key, so keys must
			// differ among fields drawn together.
			bool focused = GUI.GetNameOfFocusedControl() == key;
			bool typing = buffers.TryGetValue(key, out string held);
			// typedFrom holds the display text from when typing began; if the caller's value now
			// formats differently, the typing is stale.
			if (typing && typedFrom.TryGetValue(key, out string mine) && mine != shown)
			{
				// The number has been changed elsewhere since the typing began: the typing is dropped.
				buffers.Remove(key);
				typedFrom.Remove(key);
				if (focused)
					DropFocus();
				focused = typing = false;
			}
			// Enter is seen at KeyDown while the field still has focus.
			bool enter = focused && Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter);
			// Typing is applied on Enter or once focus has moved away; a buffer that is unchanged
			// or does not parse is dropped, leaving value as it was.
			if (typing && (enter || !focused))
			{
				// Leaving the box, or Enter inside it: the typed number is applied.
				if (held != shown && float.TryParse(held.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float asked) && !float.IsNaN(asked) && !float.IsInfinity(asked))
				{
					// A comma is read as a decimal point. With typedLimit set, a typed number may
					// leave the slider's range and is held within ±typedLimit instead; otherwise
					// within min..max, so typing 2,5 with max 2 gives 2.
					value = typedLimit > 0 ? Mathf.Clamp(asked, -typedLimit, typedLimit) : Mathf.Clamp(asked, min, max);
					// The value is rounded through its display format so that what is stored
					// equals what is shown: 1.234 with "0.##" becomes 1.23.
					if (float.TryParse(value.ToString(format, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var restored))
						value = restored;
				}
				buffers.Remove(key);
				typedFrom.Remove(key);
				typing = false;
				shown = value.ToString(format, CultureInfo.InvariantCulture);
				if (enter)
					DropFocus();
			}
			// While typing, the field shows the buffer; otherwise the formatted value.
			string content = typing ? held : shown;
			GUI.SetNextControlName(key);
			string entered = GUILayout.TextField(content, Theme.Field, W(80));
			if (entered != content)
			{
				// Only the first edit records what was shown, so staleness is judged against the
				// value the typing started from.
				if (!typedFrom.ContainsKey(key))
					typedFrom[key] = shown;
				buffers[key] = entered;
			}
			// Units longer than three characters get a wider label.
			GUILayout.Label(unit, Theme.Small, W(unit.Length > 3 ? 70 : 34));
			// A drag no longer held is forgotten.
			if (slidKey == key && slidHot != 0 && GUIUtility.hotControl != slidHot)
				slidHot = 0;
			// With snap set and the drag still held, the thumb is drawn at the raw reading so it
			// follows the mouse instead of jumping between snapped values; otherwise it is drawn
			// at value, clamped either way.
			float shownTrack = Mathf.Clamp(snap != null && slidKey == key && slidHot != 0 && GUIUtility.hotControl == slidHot ? slidRaw : value, min, max);
			// The event as it was before the slider handles it.
			EventType grabType = Event.current.type;
			Vector2 barMouse = Event.current.mousePosition;
			Rect track = GUILayoutUtility.GetRect(SliderSize, Theme.Slider, MinW(60));
			float picked = GUI.HorizontalSlider(track, shownTrack, min, max, Theme.Slider, Theme.Thumb);
			// A press inside the track starts a followed drag; later MouseDrag events count only
			// for the key that started it.
			bool pickedDrag = grabType == EventType.MouseDown && track.Contains(barMouse);
			if (pickedDrag || grabType == EventType.MouseDrag && slidKey == key)
			{
				// Movement under a quarter step is ignored. On the press the direction is taken
				// against the drawn thumb, during a drag against the last raw reading; slidRaw
				// advances only when movement counted, so a slow drag builds up until it passes
				// the threshold.
				if (Math.Abs(picked - shownTrack) > step / 4)
					Slid = Math.Sign(pickedDrag ? picked - shownTrack : picked - slidRaw);
				if (pickedDrag || Slid != 0)
					slidRaw = picked;
				if (pickedDrag)
				{
					slidKey = key;
					// Read after the slider has handled the press, so it is the slider's own id.
					slidHot = GUIUtility.hotControl;
				}
			}
			if (Slid != 0)
			{
				// The reading is rounded to whole steps: picked 0.37 with step 0.05 gives
				// round(7.4) * 0.05 = 0.35. Pending typing is discarded, since the drag wins.
				value = Mathf.Clamp(Mathf.Round(picked / step) * step, min, max);
				buffers.Remove(key);
				typedFrom.Remove(key);
				if (focused)
					DropFocus();
			}
		}
		// Once the row has closed, GetLastRect is the whole row, label to slider.
		Event current = Event.current;
		// Shift+wheel over the row moves the value one notch.
		if (current.type == EventType.ScrollWheel && current.shift && GUI.enabled && GUILayoutUtility.GetLastRect().Contains(current.mousePosition))
		{
			// With BodyView set, the pointer must also be inside the visible body, so a row
			// scrolled out of view under the pointer is not stepped.
			if (BodyView == null || BodyView.Value.Contains(current.mousePosition))
			{
				// A sideways wheel carries its turn in x only.
				float turn = current.delta.y != 0 ? current.delta.y : current.delta.x;
				// The notch is bounded by ±typedLimit when that is set, as typing is.
				value = FineStep.Notch(value, turn, step, format, typedLimit > 0 ? -typedLimit : min, typedLimit > 0 ? typedLimit : max, snap);
				// A wheel turned up (negative delta) reports +1 and down -1; Use takes the event
				// so the scroll view behind does not scroll too.
				Notched = turn < 0 ? 1 : turn > 0 ? -1 : 0;
				current.Use();
				buffers.Remove(key);
				typedFrom.Remove(key);
				if (GUI.GetNameOfFocusedControl() == key)
					DropFocus();
			}
		}
		// The first call for a key only records; later calls set ChangedAt when the returned value
		// moved by more than 1e-6.
		if (returned.TryGetValue(key, out float last) && Math.Abs(last - value) > 1e-6f)
			ChangedAt = Time.unscaledTime;
		returned[key] = value;
		return value;
	}

	/// <summary>
	/// True once no number field has changed for longer than the given seconds; with ChangedAt
	/// starting at -10, it already holds at start-up for any wait under ten seconds.
	/// </summary>
	public static bool StillFor(float seconds) => Time.unscaledTime - ChangedAt > seconds;

	/// <summary>
	/// Its text width sets the slider's requested width; MinW(60) lets the slider shrink below it.
	/// </summary>
	private static readonly GUIContent SliderSize = new("mmmm");

	public static void Header(string text) => GUILayout.Label(text, Theme.Header);

	public static void Header(string text, params string[] keys)
	{
		using (Horizontal())
		{
			GUILayout.Label(text, Theme.Header, GUILayout.ExpandWidth(false));
			KeysBeside(Theme.Header, text, keys);
		}
	}

	public static void SubHeader(string text, bool first = false, params string[] keys)
	{
		// Every subheader but the first in a block gets 8 scaled units above it.
		if (!first)
			Space(8);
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

	/// <summary>Key caps pushed to the right end of the row.</summary>
	public static void Keys(params string[] caps)
	{
		GUILayout.FlexibleSpace();
		foreach (string cap in caps)
			GUILayout.Label(cap, Theme.KeyHint, GUILayout.ExpandWidth(false));
	}

	/// <summary>The offsets that centre key caps against a headline's line, cached per style, text and scale.</summary>
	private static readonly Dictionary<string, float> keyTops = new();
	private static float keyTopScale;

	private static void KeysBeside(GUIStyle title, string text, string[] caps)
	{
		GUILayout.FlexibleSpace();
		// The cache key is font size, top margin and text; the scale is not part of it, so the
		// whole cache is dropped when Scale changes.
		string key = title.fontSize + "|" + title.margin.top + "|" + text;
		if (!keyTops.TryGetValue(key, out float top) || keyTopScale != Scale)
		{
			if (keyTopScale != Scale)
				keyTops.Clear();
			keyTopScale = Scale;
			// Measured at a very wide width so that the text does not wrap.
			float headline = title.CalcHeight(new GUIContent(text), 10000f);
			float cap = Theme.KeyHint.CalcHeight(new GUIContent("X"), 10000f);
			// Pushes the caps down so their middle meets the headline's: a 24-high headline with
			// top margin 4 and 16-high caps with margin 2 give 4 + 4 - 2 = 6, never below 0.
			keyTops[key] = top = Mathf.Max(0, title.margin.top + (headline - cap) / 2 - Theme.KeyHint.margin.top);
		}
		using (Vertical(GUILayout.ExpandWidth(false)))
		{
			GUILayout.Space(top);
			using (Horizontal())
				foreach (string cap in caps)
					GUILayout.Label(cap, Theme.KeyHint, GUILayout.ExpandWidth(false));
		}
	}

	public static void Hint(string text) => GUILayout.Label(text, Theme.Small);

	/// <summary>Key-cap labels in a row, joined by small "+" labels and followed by flexible space.</summary>
	public static void KeyCaps(string[] parts)
	{
		for (int i = 0; i < parts.Length; i++)
		{
			if (i > 0)
				GUILayout.Label("+", Theme.SmallLabel, GUILayout.ExpandWidth(false));
			GUILayout.Label(parts[i], Theme.KeyCap, GUILayout.ExpandWidth(false));
		}
		GUILayout.FlexibleSpace();
	}

	public static void Field(string label, string value, GUIStyle style = null, float width = 0)
	{
		using (Horizontal())
		{
			GUILayout.Label(label, Theme.Small, W(110));
			// The value's width defaults to the content width less 150, leaving room for the 110
			// label.
			GUILayout.Label(value, style ?? Theme.Label, W(width > 0 ? width : ContentWidth - 150f));
		}
	}

	/// <summary>Ends the layout group it was opened with: 0 a row, 1 a column, otherwise a scroll view.</summary>
	public readonly struct Scope : IDisposable
	{
		private readonly int kind;

		public Scope(int kind)
		{
			this.kind = kind;
		}

		public void Dispose()
		{
			// Exceptions from the End call are caught and dropped, so Dispose never throws.
			try
			{
				if (kind == 0)
					GUILayout.EndHorizontal();
				else if (kind == 1)
					GUILayout.EndVertical();
				else
					GUILayout.EndScrollView();
			}
			catch (Exception)
			{
			}
		}
	}
}
