/*
 * Arithmetic for a panel's window rectangle in screen pixels, keeping nothing between calls. Size
 * turns width and height shares of the screen into pixels and may lower the scale so the least
 * width fits. Drag moves the chosen edges by a mouse delta while keeping the window on the screen
 * and no smaller than the minimum. BodyLeast picks the least height the body is given.
 */
using System;

namespace CynoVex.Kit;

/// <summary>The window rectangle of a panel: its size from screen shares and scale, and edge dragging.</summary>
internal static class WindowSizing
{
	/// <summary>The least width, in unscaled pixels.</summary>
	public const float MinWidth = 620f;
	/// <summary>The least height, in unscaled pixels.</summary>
	public const float MinHeight = 560f;
	/// <summary>
	/// Width and height as shares of the screen, the bounds Size clamps the asked shares to.
	/// </summary>
	public const float WidthLeast = 0.2f;
	public const float WidthMost = 1f;
	public const float HeightLeast = 0.4f;
	public const float HeightMost = 1f;

	/// <summary>A width not set on its own is this share of the screen's height.</summary>
	public const float AutoWidthOfHeight = 0.8f;
	/// <summary>
	/// Edge flags for Drag that combine: Left | Top is 5.
	/// </summary>
	public const int Left = 1;
	public const int Right = 2;
	public const int Top = 4;
	public const int Bottom = 8;

	/// <summary>The width share: the one asked for, or the automatic one from the screen's height.</summary>
	public static float WidthShare(float screenW, float screenH, float width) => width > 0 ? width : AutoWidthOfHeight * screenH / Math.Max(1, screenW);

	/// <summary>The size and scale a window is put at: the shares clamped and turned into pixels, never below the least size at the scale;
	/// where the least width does not fit the screen, the scale is lowered to fit it.</summary>
	/// <param name="scale">The scale asked for; lowered, never raised.</param>
	public static void Size(float screenW, float screenH, float width, float height, float scale, out float w, out float h, out float s)
	{
		s = scale;
		float cap = Cap(screenW);
		// Example: on 1920x1080 with width 0, the share is 0.8 * 1080 / 1920 = 0.45, so w is 864
		// px, above 620 at scale 1.
		w = Math.Max(Math.Min(Clamp(WidthShare(screenW, screenH, width), WidthLeast, WidthMost) * screenW, cap), MinWidth * s);
		// Only the least width can push w past the cap: a 500-wide screen at scale 1 gives 620, so
		// the scale drops to 500/620 ≈ 0.81 and w to 500; the scale never goes below 0.5.
		if (w > cap)
		{
			s = Math.Max(0.5f, cap / MinWidth);
			w = cap;
		}
		// The height uses the scale as possibly lowered and never exceeds the screen's height.
		h = Math.Min(Math.Max(Clamp(height, HeightLeast, HeightMost) * screenH, MinHeight * s), screenH);
	}

	/// <summary>The widest a window is given: the screen's width, but no less than 300.</summary>
	private static float Cap(float screenW) => Math.Max(300f, screenW);

	/// <summary>A drag with the given mouse movement, moving the asked edges</summary>
	/// <remarks>The right edge goes before the left, and the bottom before the top.</remarks>
	public static void Drag(float x, float y, float w, float h, float dx, float dy, int edges, float minW, float minH, float screenW, float screenH, out float nx, out float ny, out float nw, out float nh)
	{
		nx = x;
		ny = y;
		nw = w;
		nh = h;
		// Right wins over Left when both flags are set, and Bottom over Top.
		if ((edges & Right) != 0)
			nw = Math.Min(Math.Max(w + dx, minW), screenW - x);
		else if ((edges & Left) != 0)
		{
			// A left drag keeps the right edge fixed; x stays at or above 0 and at least minW to
			// the left of that edge.
			float right = x + w;
			nx = Math.Max(0, Math.Min(x + dx, right - minW));
			nw = right - nx;
		}
		if ((edges & Bottom) != 0)
			nh = Math.Min(Math.Max(h + dy, minH), screenH - y);
		else if ((edges & Top) != 0)
		{
			float bottom = y + h;
			ny = Math.Max(0, Math.Min(y + dy, bottom - minH));
			nh = bottom - ny;
		}
	}

	/// <summary>Puts a float into its range - never NaN into a comparison</summary>
	public static float Clamp(float v, float least, float most)
	{
		// NaN fails every comparison, so it takes the least
		return float.IsNaN(v) ? least : Math.Max(least, Math.Min(most, v));
	}

	/// <summary>The least height the body is given: the last height while steady, and otherwise as much as the scroll position and view reach of it.</summary>
	public static float BodyLeast(float scrollY, float viewHeight, float last, bool steady)
		=> Math.Max(steady ? last : 0f, scrollY > 0.5f ? Math.Min(scrollY + viewHeight, last) : 0f);
}
