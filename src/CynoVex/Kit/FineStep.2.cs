using System;

namespace CynoVex.Kit
{
    // What one scroll notch or arrow press does to a value. Unity-free, so
    // it's testable.
    internal static class FineStep
    {
        // The change one press makes: the step, or a fifth of it, but never
        // finer than the last decimal place the format shows.
        public static float Of(float step, string format)
        {
            int cut = format.IndexOf('.');
            int decimals = 0;
            if (cut >= 0)
                for (int i = cut + 1; i < format.Length && (format[i] == '0' || format[i] == '#'); i++) decimals++;
            double shown = Math.Pow(10.0, -decimals);
            // A step of 1 with "0.00" gives 0.2; with "0" it gives 1, never more than the step.
            return (float)Math.Min(step, Math.Max(step / 5.0, shown));
        }

        // What one notch does where the value snaps to anchors: from the
        // anchor the value is at, nudged in the wheel's direction until the
        // next anchor past it is reached - or back to where it started, when
        // the nudging stops against a limit first.
        public static float Notch(float value, float wheel, float step, string format,
            float lo, float hi, Func<float, float> snap)
        {
            if (snap == null || wheel == 0f || float.IsNaN(wheel)) return Nudge(value, wheel, step, format, lo, hi);
            float from = snap(value);
            // An anchor that is not above zero, or NaN, counts as none, and the nudging starts
            // from the value.
            if (!(from > 0f)) from = value;
            float got = from;
            // The cap of 5000 nudges bounds the search where no anchor is ever reached.
            for (int notches = 0; notches < 5000; notches++)
            {
                float on = Nudge(got, wheel, step, format, lo, hi);
                if (on == got) break;   // rested against the limit
                got = on;
                float anchor = snap(got);
                // A negative wheel moves up, so the anchor must lie above the start; a positive
                // wheel looks below it.
                if (anchor > 0f && (wheel < 0f ? anchor > from + 1e-5f : anchor < from - 1e-5f)) return anchor;
            }
            return from;
        }

        // Where a gesture leaves a value that snaps to anchors: on the anchor
        // it reached; a press whose anchor went against its motion goes one
        // notch on in that motion instead.
        public static float Settle(float was, float got, Func<float, float> snap, bool dragged,
            float step, float lo, float hi)
        {
            if (snap == null || Math.Abs(got - was) < 1e-4f) return got;
            float anchor = snap(was), reached = snap(got);
            if (!(anchor > 0f) || !(reached > 0f)) return got;
            int motion = Math.Sign(got - was);
            if (!dragged && Math.Sign(reached - anchor) != motion)
                reached = Notch(anchor, -motion, step, "0.#", lo, hi, snap);
            return Math.Max(lo, Math.Min(hi, reached));
        }

        // The value moved to the next multiple of one press - up for a
        // negative wheel, down for a positive one - within the limits.
        public static float Nudge(float value, float wheel, float step, string format,
            float lo, float hi)
        {
            if (wheel == 0f || float.IsNaN(wheel)) return value;
            double quantum = Of(step, format);
            double multiple = value / quantum;
            // The 0.001 margins keep a value that sits on a multiple from being taken for the one
            // below or above; with a quantum 0.2 and a value 0.4, going up gives 0.6.
            double got = Math.Round((wheel < 0f
                ? Math.Floor(multiple + 0.001) + 1
                : Math.Ceiling(multiple - 0.001) - 1) * quantum, 6);
            return (float)Math.Max(lo, Math.Min(hi, got));
        }
    }
}
