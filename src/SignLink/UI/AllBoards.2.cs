/*
 * Keeps a faint grey ghost on each of the nearest signs around the local player, so several boards
 * can be lined up by eye. Step looks at most every half second. It gathers loaded signs within 30
 * units, sorts them by distance and shows ghosts on the nearest 64. Ghosts on signs that dropped
 * out of that set are destroyed. Turning it off, or having no local player, clears everything.
 */
using System;
using System.Collections.Generic;
using SignLink.Signs;
using UnityEngine;

namespace SignLink.UI
{
/// A ghost on every board in reach, for laying several signs out straight.
internal sealed class AllBoards
{
	const float Reach = 30f;
	const int MostBoards = 64;

	readonly Dictionary<Sign, Ghost> boards = new Dictionary<Sign, Ghost>();
	readonly List<KeyValuePair<float, Sign>> near = new List<KeyValuePair<float, Sign>>();
	readonly HashSet<Sign> shown = new HashSet<Sign>();
	readonly List<Sign> gone = new List<Sign>();
	float nextLook;
	static readonly Color Grey = new Color(0.55f, 0.57f, 0.60f, 0.28f);

	/// Look only now and then, not each frame.
	public void Step(float now, bool on)
	{
		if (!on || !Player.m_localPlayer)
		{
			if (boards.Count > 0) Clear();
			return;
		}
		if (now < nextLook) return;
		// The throttle time is set before the search.
		nextLook = now + 0.5f;

		var at = Player.m_localPlayer.transform.position;
		near.Clear();
		foreach (var b in SignFinder.Loaded())
		{
			var z = b ? SignFinder.Zdo(b) : null;
			// Signs without a network record, signs marked with the copy key, and signs without a
			// text widget are skipped.
			if (z == null || z.GetInt(SignBuilder.CopyKey, 0) != 0 || !b.m_textWidget) continue;
			var d = Vector3.Distance(at, b.transform.position);
			if (d <= Reach) near.Add(new KeyValuePair<float, Sign>(d, b));
		}
		near.Sort((x, y) => x.Key.CompareTo(y.Key));

		shown.Clear();
		for (var i = 0; i < near.Count && i < MostBoards; i++)
		{
			var b = near[i].Value;
			Ghost g;
			if (!boards.TryGetValue(b, out g))
				boards[b] = g = new Ghost(Color.clear, Color.clear, Grey);
			g.ShowBoard(b);
			shown.Add(b);
		}
		// Signs to drop are collected into a list first, because removing from the dictionary
		// while enumerating it would throw.
		gone.Clear();
		foreach (var kv in boards) if (!shown.Contains(kv.Key)) gone.Add(kv.Key);
		foreach (var b in gone) { boards[b].Destroy(); boards.Remove(b); }
	}

	public void Clear()
	{
		foreach (var g in boards.Values) g.Destroy();
		boards.Clear();
		// Resetting the timer makes the next Step that is on search at once.
		nextLook = 0f;
	}
}
}
