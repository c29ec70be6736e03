/*
 * Draws the window's two cost bars. The area bar compares the bytes of SignLink content around the
 * target with SaveCost.AreaLimit, before and after the pending change, and appears only when there
 * is a target and SignText.Shared() is true. Gifs compares the memory used by moving GIF frames,
 * plus a picture being added, with ScreenPlayer.Budget.
 */
using SignLink.Pictures;
using Lang = CynoVex.Kit.Lang;

namespace SignLink.UI
{
    internal static class AreaMeter
    {
        public static void Draw(Session s, long newBytes, bool underButton = false)
        {
            if (!s.HasTarget)
            {
                return;
            }

            if (!SignLink.Signs.SignText.Shared())
            {
                return;
            }

            if (underButton)
            {
                CynoVex.Kit.Widgets.Space(8f);
            }

            long now = s.AreaNow;
            // A negative newBytes means the change writes nothing, so after equals now. Otherwise
            // the other signs' bytes are added to the new content: with AreaOthers 300000 and
            // newBytes 100000, after is 400000. If now is 350000, the bar then spans 350000 to
            // 400000.
            long after = newBytes >= 0 ? s.AreaOthers + newBytes : now;
            long drawn = System.Math.Max(now, after);
            // The colour is taken from the larger of the two values, above 460800 bytes it turns
            // Near, and above the limit it turns Over.
            var color = drawn > SaveCost.AreaLimit
                ? CynoVex.Kit.Meter.Over
                : drawn > 460800L ? CynoVex.Kit.Meter.Near : CynoVex.Kit.Meter.Good;
            string mark = SaveCost.Label(after) + " / " + SaveCost.Label(SaveCost.AreaLimit);
            string already = after != now ? " · " + Lang.F("already {0}", SaveCost.Label(now)) : "";
            string count = " · " + (s.AreaCount == 1 ? Lang.T("1 SignLink sign") : Lang.F("{0} SignLink signs", s.AreaCount));

            // Four captions are passed, from the longest to the shortest.
            CynoVex.Kit.Meter.Bar(Lang.T("Area"), System.Math.Min(now, after), drawn, SaveCost.AreaLimit, color, new[]
            {
                Lang.F("{0} within {1} m", mark, 100) + already + count,
                mark + already + count,
                mark + already,
                mark
            });

            if (!underButton)
            {
                CynoVex.Kit.Widgets.Space(10f);
            }
        }

        // the pictures' playback cost: the MB moving GIFs may fill, the share this
        // window's held picture would take too
        public static void Gifs(long adding)
        {
            long budget = SignLink.Animation.ScreenPlayer.Budget;
            // Usage is the budget minus the room still free. With 256 MB of budget and 100 MB of
            // room, now is 156 MB.
            long now = budget - Plugin.Screens.Room;
            long after = now + System.Math.Max(0, adding);
            var color = after > budget ? CynoVex.Kit.Meter.Over : after > budget * 3 / 4 ? CynoVex.Kit.Meter.Near : CynoVex.Kit.Meter.Good;
            // Shifting right by 20 turns bytes into whole MB, rounding down.
            string mark = string.Format("{0} / {1} MB", after >> 20, budget >> 20);
            string already = after != now ? " · " + Lang.F("already {0} MB", now >> 20) : "";
            CynoVex.Kit.Meter.Bar(Lang.T("GIFs"), now, after, budget, color, new[]
            {
                Lang.F("{0} of moving GIF frames here", mark) + already,
                mark + already,
                mark
            });
        }
    }
}
