/*
 * Draws usage bars under the sign controls. The area bar compares the save bytes around the
 * session target now with what they would be once newBytes replaced the target's own share. The
 * GIF bar shows how much of the screen player's frame budget is used, plus any frames about to be
 * added.
 */
using System;
using CynoVex.Kit;
using SignLink.Pictures;
using SignLink.Signs;
using UnityEngine;

namespace SignLink.UI
{
internal static class AreaMeter
{
	public static void Draw(Session s, long newBytes, bool underButton = false)
	{
		if (!s.HasTarget) return;
		var shared = SignText.Shared();
		if (underButton) Widgets.Space(8f);

		var here = s.AreaNow;
		// A negative newBytes means nothing new is written, so the after value equals the current
		// one.
		var after = newBytes >= 0 ? s.AreaOthers + newBytes : here;
		var total = Math.Max(here, after);
		// Over the limit shows Over only when text is shared, and Near otherwise. Unshared text
		// always shows Info. Shared text above 460800 bytes shows Near.
		var color = total > SaveCost.AreaLimit ? (shared ? Meter.Over : Meter.Near)
			: !shared ? Meter.Info
			: total > 460800L ? Meter.Near : Meter.Good;

		var mark = SaveCost.Label(after) + " / " + SaveCost.Label(SaveCost.AreaLimit) + (shared ? "" : " on a server");
		var already = after != here ? " · already " + SaveCost.Label(here) : "";
		var signs = $" · {s.AreaCount} SignLink sign{(s.AreaCount == 1 ? "" : "s")}";
		// The labels run from longest to shortest.
		Meter.Bar("Area", Math.Min(here, after), total, SaveCost.AreaLimit, color, new[]
		{
			mark + $" within {100} m" + already + signs,
			mark + already + signs,
			mark + already,
			mark,
		});
		if (!underButton) Widgets.Space(10f);
	}

	public static void Gifs(long adding)
	{
		var pool = SignLink.Animation.ScreenPlayer.Budget;
		var here = pool - Plugin.Screens.Room;
		var used = here + Math.Max(0, adding);
		var color = used > pool ? Meter.Over : used > pool * 3 / 4 ? Meter.Near : Meter.Good;

		// Shifting by 20 gives whole megabytes, so 3,670,016 bytes shows as 3.
		var text = $"{used >> 20} / {pool >> 20} MB";
		var already = used != here ? $" · already {(here) >> 20} MB" : "";
		Meter.Bar("GIFs", here, used, pool, color, new[]
		{
			text + " of moving GIF frames here" + already,
			text + already,
			text,
		});
	}
}
}
