using System.Collections.Generic;
using SignLink.Pictures;
using UnityEngine;
using CynoVex;

namespace SignLink.UI;

/// <summary>The veils kept over the signs being worked on: their text canvases are hidden and the screens
/// are told to veil them, until End restores them.</summary>
internal sealed class HeldVeil
{
	private List<Sign> veiled;
	private readonly List<Canvas> canvases = new();

	/// <summary>Veil the target (or the whole stack) while it is previewed or the chosen change hides what
	/// is held; otherwise lift the veils. Nothing changes while busy.</summary>
	public void Follow(Session s, bool busy, bool previewing)
	{
		if (busy)
			return;
		// A non-empty stack is veiled whole; otherwise only the target. Null means nothing should
		// be veiled.
		var veil = s.HasTarget && (previewing || Change.HidesHeld(s.Held, s.Chosen)) ? s.Stack.Count > 0 ? s.Stack : new List<Sign> { s.Target } : null;
		// Same signs in the same order: the canvases are hidden again in case something turned
		// them back on.
		if (veiled != null && veil != null && Same(veiled, veil))
		{
			Off();
			return;
		}
		End();
		if (veil == null)
			return;
		// A copy, so that later changes to the stack show up as a difference.
		veiled = new List<Sign>(veil);
		foreach (var sign in veiled)
			canvases.Add(CanvasOf(sign));
		Off();
	}

	private void Off()
	{
		foreach (var canvas in canvases)
			if (canvas && canvas.enabled)
				canvas.enabled = false;
		Plugin.Screens.Veil(veiled, down: true);
	}

	/// <summary>The canvas the sign's text is drawn on.</summary>
	private static Canvas CanvasOf(Sign o)
	{
		if (!o || !o.m_textWidget)
			return null;
		return o.m_textWidget.GetComponentInParent<Canvas>();
	}

	public void End()
	{
		// Also makes a second End, or End with nothing veiled, do nothing.
		if (veiled == null)
			return;
		foreach (var canvas in canvases)
			if (canvas && !canvas.enabled)
				canvas.enabled = true;
		Plugin.Screens.Veil(veiled, down: false);
		canvases.Clear();
		veiled = null;
	}

	private static bool Same(List<Sign> a, List<Sign> b)
	{
		if (a.Count != b.Count)
			return false;
		for (int i = 0; i < a.Count; i++)
			if ((object)a[i] != (object)b[i])
				return false;
		return true;
	}
}
