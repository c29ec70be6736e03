/*
 * Draws the Light section as a choice among glow modes, with names held in arrays parallel to
 * PictureLights or PieceLights, and writes the picked mode back to the session's choice.
 */
using SignLink.Pictures;
using CynoVex.Kit;

namespace SignLink.UI
{
    internal static class LightRow
    {
        /// <summary>
        /// Each array lines up by index with its names list, so both must change together.
        /// </summary>
        public static readonly GlowMode[] PictureLights = { GlowMode.Glowing, GlowMode.Lit };
        public static readonly GlowMode[] PieceLights = { GlowMode.AsMade, GlowMode.Glowing, GlowMode.Lit };
        private static readonly ChoiceNames pictureNames = new ChoiceNames(new[] { "Glowing", "Lit by the scene" });
        private static readonly ChoiceNames pieceNames = new ChoiceNames(new[] { "As made", "Glowing", "Lit by the scene" });
        public static string[] PictureNames { get { return pictureNames.Shown; } }
        public static string[] PieceNames { get { return pieceNames.Shown; } }
        public static void Draw(Session s, SignLinkWindow w, GlowMode[] lights, string[] names)
        {
            // A light not in this row gives -1, which is clamped to the first entry.
            int at = System.Math.Max(0, System.Array.IndexOf(lights, s.Chosen.Light));
            Widgets.Header(Lang.T("Light"));
            using (Widgets.Vertical(Theme.Section))
            {
                int i = Widgets.Choice(Lang.T("Light"), at, names, names.Length * 140f);
                // The mode is copied to a local so the deferred assignment to w.Session.Chosen
                // uses the picked value.
                if (i != at) { var light = lights[i]; w.Later(() => w.Session.Chosen.Light = light); }
            }
        }
    }
}
