/*
 * Confirm holds one armed prompt, keyed by a string, for a very large change. Arm hands the new
 * state to the window's Later. Armed compares keys only during Layout, so Layout and Repaint see
 * the same answer. Ask draws the warning with load time, save growth and largest sign size, and
 * disarms on Yes or Cancel. PreviewContent carries what the preview draws: still texts or a
 * picture, or a sequence of frames.
 */
using CynoVex.Kit;
using SignLink.Pictures;
using UnityEngine;

namespace SignLink.UI
{
/// A done change staying there, until the button is pressed again.
internal sealed class Confirm
{
	string armed;
	bool shown;
	string what;
	string lighter;
	double load;
	long save;
	long largest;

	public bool Armed(string key)
	{
		// IMGUI needs the same controls in the Layout and Repaint passes. Changing shown mid-frame
		// would break that, so it only changes on Layout or outside any event.
		if (Event.current == null || Event.current.type == EventType.Layout) shown = key != null && armed == key;
		return shown;
	}

	public bool KeepsOpen { get; private set; }

	public void Arm(SignLinkWindow w, string key, string what, double loadSeconds, long saveBytes,
		long largestBytes, string lighter, bool keepOpen = false)
	{
		w.Later(() => { this.armed = key; KeepsOpen = keepOpen; this.what = what; load = loadSeconds; save = saveBytes; largest = largestBytes; this.lighter = lighter; });
	}

	public void Disarm() { armed = null; }

	/// The button under it, held until that button is pressed again.
	public bool Ask(SignLinkWindow w, string yes, string problem)
	{
		bool go;
		using (Widgets.Vertical(Theme.Section))
		{
			if (lighter != null) GUILayout.Label(lighter, Theme.Notice);
			GUILayout.Label((what ?? "This") + " is very large. Put it on anyway?", Theme.Warn);
			// A negative save means there is no world save, so only the per-player build time is
			// shown.
			GUILayout.Label(save >= 0
				? SaveCost.WaitLine(load, save)
				: $"{load:0.#} s to build for each arriving player", Theme.Label);
			if (save >= 0) GUILayout.Label("World save: +" + SaveCost.Label(save), Theme.Label);
			// Above the network limit a warning says no server. Above 400 KB a plain note says it
			// is near the limit.
			if (largest > SignLink.Signs.SignText.NetworkLimit)
				GUILayout.Label("One sign: " + SaveCost.Label(largest) + ", over 512 KB: no server", Theme.Warn);
			else if (largest > 400 * 1024) GUILayout.Label("One sign: " + SaveCost.Label(largest) + ", near 512 KB", Theme.Label);
			using (Widgets.Horizontal())
			{
				// GUI.enabled is restored straight after, so Cancel and later widgets stay
				// clickable.
				GUI.enabled = w.HasTarget && problem == null;
				go = Widgets.Button(yes, Theme.Button, Widgets.Wide(34));
				GUI.enabled = true;
				if (Widgets.Button("Cancel", Theme.Button, Widgets.H(34), Widgets.W(120))) w.Later(Disarm);
			}
		}
		if (problem != null) Widgets.Hint(problem);
		// Pressing Yes also disarms, so the prompt goes away after this frame.
		if (go) w.Later(Disarm);
		return go;
	}
}

/// What the preview shows: a still work, or frames that move.
internal sealed class PreviewContent
{
	public System.Collections.Generic.IList<string> Texts;
	public UnityEngine.Texture Picture;
	public bool Lit;
	public double Wwu, Hwu, C0x, C0y;
	public Fit Fit;
	public string Key;
	public bool AnySize;

	public Fit TextsFit;
	public double TextsC0x, TextsC0y;
	public bool TextsMove;
	public Fit Want;

	public System.Collections.Generic.IList<string> Frames;
	public float Fps;

	/// <summary>
	/// The text fields carry over, with Fit rebuilt from TextsFit at the wanted pose. Picture and
	/// Lit are not carried over.
	/// </summary>
	public PreviewContent Posed(Fit want)
	{
		return new PreviewContent
		{
			Texts = Texts, Fit = TextsFit.WithPose(want), Key = Key, AnySize = AnySize,
			TextsFit = TextsFit, TextsC0x = TextsC0x, TextsC0y = TextsC0y, TextsMove = TextsMove,
			Want = want, Frames = Frames, Fps = Fps,
		};
	}

	public static PreviewContent Made(System.Collections.Generic.IList<string> texts, FitTexts.Result r, string key, bool anySize = false)
	{
		return new PreviewContent
		{
			Texts = texts, Fit = r.Fit, Key = key, AnySize = anySize,
			TextsFit = r.Fit, TextsC0x = r.C0x, TextsC0y = r.C0y, TextsMove = r.Movable, Want = r.Fit,
		};
	}

	public static PreviewContent Moving(System.Collections.Generic.IList<string> frames, FitTexts.Result r, string key, float fps)
	{
		// The first frame doubles as the still text, so frames must hold at least one entry.
		var c = Made(new[] { frames[0] }, r, key);
		c.Frames = frames;
		c.Fps = fps;
		return c;
	}
}
}
