/*
 * Held records what the sign carries now, and Choice what the user has picked. Change compares the
 * two to name the button's verb and which parts differ. With no sign, Decide gives None. With no
 * recipe chosen, it gives Apply when the fit or light differs, or only when the pose differs on an
 * empty board. A different item gives Put for art and Place otherwise. Changed settings, or art
 * with old layers, give Update. Otherwise it gives Refit, unless fit and light already match.
 */
using SignLink.Pictures;
using SignLink.Signs;

namespace SignLink.UI
{
/// What is on the board now, and what is chosen.
internal sealed class Held
{
	public bool HasSign, Movable;
	public bool Empty = true;
	public SignRecipe Recipe = SignRecipe.None;
	public Fit Fit = Fit.AsMade;
	public string Text = "";
	public string Made = "";
	public long Bytes;
	public bool OldLayers;
}

internal sealed class Choice
{
	public SignRecipe Recipe = SignRecipe.None;
	public Fit Fit = Fit.AsMade;
	public GlowMode Light;
	public string Text = "";
	public bool Still;

	public Choice Copy()
	{
		// The recipe is copied through its own Copy; the other fields are values or strings.
		return new Choice { Recipe = Recipe.Copy(), Fit = Fit, Light = Light, Text = Text, Still = Still };
	}
}

/// What the button would cost: nothing, or a rebuild.
internal static class Change
{
	public const long LiveBytes = 150 * 1024;

	public static Verb Decide(Held h, Choice c)
	{
		if (!h.HasSign) return Verb.None;

		if (c.Recipe.Kind == SignRecipe.Kinds.None)
		{
			// A board with content compares the whole fit and requires the light to stay as made.
			// An empty board compares only the pose.
			if (!h.Empty) return c.Fit.Same(h.Fit) && c.Light == GlowMode.AsMade ? Verb.None : Verb.Apply;
			return SamePose(h.Fit, c.Fit) ? Verb.None : Verb.Apply;
		}

		if (!h.Recipe.SameItem(c.Recipe)) return c.Recipe.Kind == SignRecipe.Kinds.Art ? Verb.Put : Verb.Place;
		if (!SameSettings(h, c)) return Verb.Update;
		// Art on old layers is rebuilt even when its settings match.
		if (h.OldLayers && c.Recipe.Kind == SignRecipe.Kinds.Art) return Verb.Update;
		if (c.Fit.Same(h.Fit) && LightOf(h) == c.Light) return Verb.None;
		return Verb.Refit;
	}

	/// Small enough to watch its new shape come up.
	public static bool Live(Held h, Choice c, Verb v)
	{
		// A held sign of 100 KB refitted in the same pose is live; one of 200 KB is not.
		return (v == Verb.Refit || v == Verb.Apply) && h.Bytes < LiveBytes && SamePose(h.Fit, c.Fit);
	}

	public static bool SizeChanged(Held h, Choice c) { return System.Math.Abs(c.Fit.Scale - h.Fit.Scale) > 0.0001; }

	public static bool PlaceChanged(Held h, Choice c)
	{
		return System.Math.Abs(c.Fit.Right - h.Fit.Right) >= 0.001
			|| System.Math.Abs(c.Fit.Up - h.Fit.Up) >= 0.001
			|| System.Math.Abs(c.Fit.Out - h.Fit.Out) >= 0.001;
	}

	public static bool LightChanged(Held h, Choice c)
	{
		if (c.Recipe.Kind == SignRecipe.Kinds.None) return c.Light != GlowMode.AsMade;
		return c.Light != LightOf(h);
	}

	public static bool SamePose(Fit a, Fit b)
	{
		// Tilt and turn must each differ by less than 0.05, and the turn difference is first
		// passed through Fit.Angle.
		return System.Math.Abs(a.Tilt - b.Tilt) < 0.05
			&& System.Math.Abs(Fit.Angle(a.Turn - b.Turn)) < 0.05
			&& a.SamePivot(b);
	}

	internal static bool SameSettings(Held h, Choice c)
		{ return h.Recipe.SameSettings(c.Recipe) && (c.Recipe.Kind != SignRecipe.Kinds.Text || c.Text == h.Made); }

	public static GlowMode PictureLight(GlowMode chosen, bool picked, bool glow)
	{
		// A picked picture left as made takes its glow flag: glow gives Glowing, no glow gives
		// Lit. Otherwise the chosen mode is kept.
		return picked && chosen == GlowMode.AsMade ? (glow ? GlowMode.Glowing : GlowMode.Lit) : chosen;
	}

	/// What the in-place paths peek for the world save.
	public static long AreaBytes(Verb v, long bytes)
	{
		// Returns -1 for verbs that write nothing new, which AreaMeter.Draw reads as no change.
		return v == Verb.Place || v == Verb.Put || v == Verb.Update ? bytes : -1;
	}

	public static bool HidesHeld(Held h, Choice c)
	{
		return h.HasSign && !h.Empty
			&& (c.Recipe.Kind == SignRecipe.Kinds.Picture || c.Recipe.Kind == SignRecipe.Kinds.Art)
			&& !h.Recipe.SameItem(c.Recipe);
	}

	public static GlowMode LightOf(Held h) { return LightOf(h.Recipe); }

	public static GlowMode LightOf(SignRecipe r)
	{
		if (r.Kind == SignRecipe.Kinds.Picture) return r.Glow ? GlowMode.Glowing : GlowMode.Lit;
		if (r.Kind == SignRecipe.Kinds.Art) return r.Light;
		return GlowMode.AsMade;
	}
}
}
