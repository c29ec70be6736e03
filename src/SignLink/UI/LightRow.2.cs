/*
 * Draws a Light header and a choice among the given glow modes, labelled by the parallel names
 * array, and queues the picked mode onto the session's chosen change.
 */
using SignLink.Pictures;
using CynoVex;
using CynoVex.Kit;
using UnityEngine;

namespace SignLink.UI;

internal static class LightRow
{
	public static readonly GlowMode[] PictureLights = { GlowMode.Glowing, GlowMode.Lit };
	public static readonly GlowMode[] PieceLights = { GlowMode.AsMade, GlowMode.Glowing, GlowMode.Lit };
	public static readonly string[] PictureNames = { "Glowing", "Lit by the scene" };
	public static readonly string[] PieceNames = { "As made", "Glowing", "Lit by the scene" };

	public static void Draw(Session s, SignLinkWindow w, GlowMode[] lights, string[] names)
	{
		// A light missing from the list shows as the first entry, because IndexOf gives -1 and Max
		// lifts it to 0.
		var sel = System.Math.Max(0, System.Array.IndexOf(lights, s.Chosen.Light));
		Widgets.Header("Light");
		using (Widgets.Vertical(Theme.Section))
		{
			var pick = Widgets.Choice("Light", sel, names, names.Length * 140f);
			if (pick != sel)
				w.Later(() => w.Session.Chosen.Light = lights[pick]);
		}
	}
}
