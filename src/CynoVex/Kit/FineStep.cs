using System;

namespace CynoVex.Kit
{
  // The fine step of a slider's wheel: a fifth of the step, but no finer than the last decimal the readout
  // shows and never more than the step. A readout with whole numbers scrolls whole.
  internal static class FineStep
  {
    public static float Of(float step, string format)
    {
      // Counts the 0 and # places after the point: "0.##" gives 2 decimals, "0" none.
      int at = format.IndexOf('.');
      int decimals = 0;
      if (at >= 0)
      {
        int i = at + 1;
        while (i < format.Length && (format[i] == '0' || format[i] == '#'))
        {
          decimals++;
          i++;
        }
      }
      double smallest = Math.Pow(10, -decimals);
      // With step 1, "0.##" gives max(0.2, 0.01) = 0.2 and "0" gives max(0.2, 1) = 1, capped at
      // the step.
      return (float)Math.Min(step, Math.Max(step / 5, smallest));
    }

    // One wheel notch onto the choices a slider offers: fine steps are taken from the current choice until
    // snap gives another choice in the wheel's direction, so every notch moves to the next choice. snap gives
    // the choice for a value, zero or negative when there is none; without snap this is a plain Nudge.
    public static float Notch(float value, float wheel, float step, string format, float lo, float hi,
      Func<float, float> snap)
    {
      if (snap == null || wheel == 0 || float.IsNaN(wheel))
      {
        return Nudge(value, wheel, step, format, lo, hi);
      }
      float was = snap(value);
      // The negated test also treats a NaN choice as none.
      if (!(was > 0))
      {
        was = value;
      }
      float at = was;
      // Ends when clamping stops progress or after 5000 fine steps, and then stays on the current
      // choice.
      for (int i = 0; i < 5000; i++)
      {
        float next = Nudge(at, wheel, step, format, lo, hi);
        if (next == at)
        {
          break;
        }
        at = next;
        float mark = snap(at);
        // A negative wheel moves up. The small margin keeps a float repeat of the current choice
        // from counting as another one.
        if (mark > 0 && (wheel < 0 ? mark > was + 0.00001f : mark < was - 0.00001f))
        {
          return mark;
        }
      }
      return was;
    }

    // The value a slider settles on after a move from was to got. A move that was not a drag and whose
    // snapped choice did not follow its direction goes one notch from the old choice in that direction
    // instead; the result stays within lo and hi.
    public static float Settle(float was, float got, Func<float, float> snap,
      bool dragged, float step, float lo, float hi)
    {
      if (snap == null || Math.Abs(got - was) < 0.0001f)
      {
        return got;
      }
      float from = snap(was);
      float reached = snap(got);
      if (!(from > 0) || !(reached > 0))
      {
        return got;
      }
      int way = Math.Sign(got - was);
      if (!dragged && Math.Sign(reached - from) != way)
      {
        // A negative way-sign means up in Notch, so this continues in the move's own direction
        // from the old choice.
        reached = Notch(from, -way, step, "0.#", lo, hi, snap);
      }
      return Math.Max(lo, Math.Min(hi, reached));
    }

    public static float Nudge(float value, float wheel, float step, string format, float lo, float hi)
    {
      if (wheel == 0 || float.IsNaN(wheel))
      {
        return value;
      }
      double s = Of(step, format);
      double n = value / s;
      // A thousandth of a step, so a value a hair off a multiple through float error counts as on
      // it.
      const double slack = 0.001;
      double moved = wheel < 0
        // Above the next multiple this already lifts onto it, below it keeps to its own (10 at step 5 up 15).
        ? Math.Floor(n + slack) + 1
        // The mirror image: a value on a multiple falls off it (10 at step 5 down 5), below it is already there.
        : Math.Ceiling(n - slack) - 1;
      // Step 1 at "0.#" is s = 0.2; 0.5 up gives n = 2.5, floor(2.501) + 1 = 3, so 0.6. Rounding
      // to six places trims float noise.
      return (float)Math.Max(lo, Math.Min(hi, Math.Round(moved * s, 6)));
    }
  }
}
