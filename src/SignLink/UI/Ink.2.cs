using System.Reflection;
using SignLink.Pictures;
using TMPro;
using UnityEngine;

namespace SignLink.UI;

/// <summary>Where a sign's writing falls: the rectangle around its visible ink, in the text's own local
/// frame, so it only holds while the text keeps the layout it had when it was measured.</summary>
internal static class Ink
{
	private const char Block = '■';

	// TMP's private padding: how far each glyph's quad overhangs its ink.
	private static readonly FieldInfo PaddingField = typeof(TMP_Text).GetField("m_padding", BindingFlags.Instance | BindingFlags.NonPublic);

	public static bool Rect(TMP_Text t, out Vector2 min, out Vector2 max)
	{
		// Start inverted so the first point sets both corners. They are left that way when false
		// is returned.
		min = new Vector2(float.MaxValue, float.MaxValue);
		max = new Vector2(float.MinValue, float.MinValue);
		var info = t ? t.textInfo : null;
		if (info == null || info.characterInfo == null)
			return false;
		float overhang;
		try { overhang = PaddingField != null ? (float)PaddingField.GetValue(t) : 0; }
		catch (System.Exception) { overhang = 0; }
		bool found = false;
		// Guards against a character array shorter or longer than the count.
		int count = Mathf.Min(info.characterCount, info.characterInfo.Length);
		for (int i = 0; i < count; i++)
		{
			var c = info.characterInfo[i];
			// Fully transparent characters leave no ink.
			if (!c.isVisible || c.color.a == 0)
				continue;
			var bl = c.vertex_BL.position;
			var tl = c.vertex_TL.position;
			var tr = c.vertex_TR.position;
			var br = c.vertex_BR.position;
			var x = br - bl;
			var y = tl - bl;
			// The padding is in font units, scaled to each character's size.
			float pad = overhang * Mathf.Abs(c.scale);
			// Insetting by more than half the quad would pass its middle, so the inset stops
			// there.
			var mx = x.magnitude > 2 * pad ? x.normalized * pad : x / 2;
			var my = y.magnitude > 2 * pad ? y.normalized * pad : y / 2;
			if (c.character == Block)
			{
				// A block's ink is measured from its quad's size rather than from the padding.
				Snippets.BlockInkOfQuad(x.magnitude, y.magnitude, out var inkW, out var inkH);
				// Clamped so the inset neither goes negative nor crosses the middle.
				mx = x.normalized * Mathf.Clamp((x.magnitude - (float)inkW) / 2, 0, x.magnitude / 2);
				my = y.normalized * Mathf.Clamp((y.magnitude - (float)inkH) / 2, 0, y.magnitude / 2);
			}
			Add(bl + mx + my, ref min, ref max);
			Add(br - mx + my, ref min, ref max);
			Add(tl + mx - my, ref min, ref max);
			Add(tr - mx - my, ref min, ref max);
			found = true;
		}
		// Fails when nothing visible was found or the ink has no width or height.
		return found && max.x > min.x && max.y > min.y;
	}

	private static void Add(Vector3 p, ref Vector2 min, ref Vector2 max)
	{
		if (p.x < min.x) min.x = p.x;
		if (p.y < min.y) min.y = p.y;
		if (p.x > max.x) max.x = p.x;
		if (p.y > max.y) max.y = p.y;
	}
}
