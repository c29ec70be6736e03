using SignLink.Pictures;
using SignLink.Signs;

namespace SignLink.UI
{
    // what the selected sign holds now
    internal sealed class Held
    {
        public bool Empty = true;        // carries no content
        public SignRecipe Recipe = SignRecipe.None;  // the content this works on
        public Fit Fit = Fit.AsMade;     // size and pose this works on
        public string Text = "";         // as asked this time
        public string Made = "";         // its exact text (same Text asked again is not a change)
        public bool HasSign;             // at least one sign to work on
        public bool Movable;
        public long Bytes;               // its content's data size
        public bool OldLayers;           // an art piece still on its old layers
    }

    // the player's choice before its Change click
    internal sealed class Choice
    {
        public SignRecipe Recipe = SignRecipe.None;
        public Fit Fit = Fit.AsMade;
        public GlowMode Light;
        public string Text = "";
        public bool Still;   // the GIF pick's Moving switch

        public Choice Copy()
        {
            return new Choice { Recipe = Recipe.Copy(), Fit = Fit, Light = Light, Text = Text, Still = Still };
        }
    }

    // the Change button's decision and what it touches, from what the sign holds
    // and what the player chose
    internal static class Change
    {
        // content up to this size applies live
        public const long LiveBytes = 150 * 1024;

        /// <summary>
        /// Nothing chosen is checked before content identity, so it only ever yields None or
        /// Apply; a text goes on as content.
        /// </summary>
        public static Verb Decide(Held h, Choice c)
        {
            if (!h.HasSign)
            {
                return Verb.None;
            }

            if (c.Recipe.Kind == SignRecipe.Kinds.None)
            {
                if (!h.Empty)
                {
                    // over held content nothing chosen applies when its fit or light changes
                    return c.Fit.Same(h.Fit) && c.Light == GlowMode.AsMade ? Verb.None : Verb.Apply;
                }

                // on an empty sign only a new pose applies
                return SamePose(h.Fit, c.Fit) ? Verb.None : Verb.Apply;
            }

            // Another item is a new placement even when the settings match.
            if (!h.Recipe.SameItem(c.Recipe))
            {
                // new content: an art piece is put, anything else placed
                return c.Recipe.Kind == SignRecipe.Kinds.Art ? Verb.Put : Verb.Place;
            }

            // the same content with other settings (or another exact text)
            if (!SameSettings(h, c))
            {
                return Verb.Update;
            }

            // an art piece on its old layers is written anew
            if (h.OldLayers && c.Recipe.Kind == SignRecipe.Kinds.Art)
            {
                return Verb.Update;
            }

            // Same content and settings: only a changed fit or light refits.
            return c.Fit.Same(h.Fit) && LightOf(h) == c.Light ? Verb.None : Verb.Refit;
        }

        /// <summary>
        /// LiveBytes is 153600 bytes. Content of exactly that size is not live, since the test is
        /// strict.
        /// </summary>
        public static bool Live(Held h, Choice c, Verb v)
        {
            // a refit or an apply of small content, its pose unchanged
            return (v == Verb.Refit || v == Verb.Apply) && h.Bytes < LiveBytes &&
                SamePose(h.Fit, c.Fit);
        }

        public static bool SizeChanged(Held h, Choice c)
        {
            // the epsilon keeps a float drift from reading as a change
            return System.Math.Abs(c.Fit.Scale - h.Fit.Scale) > 0.0001;
        }

        /// <summary>
        /// A shift of 0.001 or more on any axis counts, so exactly 0.001 is a change.
        /// </summary>
        public static bool PlaceChanged(Held h, Choice c)
        {
            return System.Math.Abs(c.Fit.Right - h.Fit.Right) >= 0.001 ||
                System.Math.Abs(c.Fit.Up - h.Fit.Up) >= 0.001 ||
                System.Math.Abs(c.Fit.Out - h.Fit.Out) >= 0.001;
        }

        public static bool LightChanged(Held h, Choice c)
        {
            // text: any light choice; other content: a light other than its own
            return c.Recipe.Kind == SignRecipe.Kinds.Text ? c.Light != GlowMode.AsMade : c.Light != LightOf(h);
        }

        public static bool SamePose(Fit a, Fit b)
        {
            // tilt and turn within 0.05 (the turn read around its full circle),
            // and the same pivot
            return System.Math.Abs(a.Tilt - b.Tilt) < 0.05 &&
                System.Math.Abs(Fit.Angle(a.Turn - b.Turn)) < 0.05 && a.SamePivot(b);
        }

        // the same content's settings, and for a text its exact wording
        internal static bool SameSettings(Held h, Choice c)
        {
            return h.Recipe.SameSettings(c.Recipe) && (c.Recipe.Kind != SignRecipe.Kinds.Text || c.Text == h.Made);
        }

        // the light a picture gets: without a choice a picked one is lit, or
        // glowing when it glows
        public static GlowMode PictureLight(GlowMode chosen, bool picked, bool glow)
        {
            // Only an unchosen light on a picked picture takes the picture's own light. An
            // explicit choice always stays.
            if (picked && chosen == GlowMode.AsMade)
            {
                return glow ? GlowMode.Glowing : GlowMode.Lit;
            }

            return chosen;
        }

        public static long AreaBytes(Verb v, long bytes)
        {
            // the bytes a change writes to the sign for the area meter; -1: none
            return v == Verb.Place || v == Verb.Put || v == Verb.Update ? bytes : -1;
        }

        public static bool HidesHeld(Held h, Choice c)
        {
            // a new picture or art piece replaces the held content
            return h.HasSign && !h.Empty &&
                (c.Recipe.Kind == SignRecipe.Kinds.Picture || c.Recipe.Kind == SignRecipe.Kinds.Art) && !h.Recipe.SameItem(c.Recipe);
        }

        public static GlowMode LightOf(Held h)
        {
            return LightOf(h.Recipe);
        }

        // the content's own light mode: a picture's glow, an art piece's light,
        // AsMade for anything else
        public static GlowMode LightOf(SignRecipe r)
        {
            if (r.Kind == SignRecipe.Kinds.Picture)
            {
                return r.Glow ? GlowMode.Glowing : GlowMode.Lit;
            }

            return r.Kind == SignRecipe.Kinds.Art ? r.Light : GlowMode.AsMade;
        }
    }
}
