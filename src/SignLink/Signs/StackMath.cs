using System;
using System.Globalization;

namespace SignLink.Signs
{
    // Spacing and sanity checks for stacks of signs, in plain numbers.
    internal static class StackMath
    {
        // The run of samples around `me` whose neighbours lie no more than maxGap apart along the chain.
        public static int[] Chain(float[] along, int me, float maxGap)
        {
            int lo = me, hi = me;
            while (lo > 0 && along[lo] - along[lo - 1] <= maxGap) lo--;
            while (hi + 1 < along.Length && along[hi + 1] - along[hi] <= maxGap) hi++;
            var marks = new int[hi - lo + 1];
            for (int i = 0; i < marks.Length; i++) marks[i] = lo + i;
            return marks;
        }

        // Why cloning count copies of text onto a sign would not work, or null. Step is the distance each
        // copy advances by, 0 for the default spacing; all copies together must fit within depth.
        public static string CloneProblem(float step, long count, float maxGap, float depth)
        {
            const float lo = 0.0003f;
            // Written in the !(x >= lo) form so that a NaN step is refused. 0 is allowed and means
            // the default spacing.
            if (step != 0 && (!(step >= lo) || !(step <= maxGap)))
                return String.Format(CultureInfo.InvariantCulture, "step is 0 (the default spacing) or {0}..{1} m: copies must stay one stack", lo, Math.Round(maxGap, 6));
            double effective = step == 0 ? lo : step;
            // The default counts as 0.3 mm per copy. For example, 100 copies need 0.03 m, so depth
            // must exceed that. count is a long, so the product does not overflow.
            if (count * effective >= depth)
                return String.Format(CultureInfo.InvariantCulture, "too many copies for one sign ({0} at {1:0.###} mm apart)", count, effective * 1000);
            return null;
        }

        // A pose from outside: tilt up to 90 degrees, turn up to a full circle, shift within maxShift.
        public static bool SanePose(float tilt, float turn, float shift, float maxShift)
        {
            // The 0.01 above 90 allows float noise at a right angle. A NaN in any value fails the
            // test.
            return Math.Abs(tilt) <= 90.01f && Math.Abs(turn) <= 360f && Math.Abs(shift) <= maxShift;
        }

        // A base transform from outside: a translation up to maxM metres, and a unit quaternion within
        // float noise. Non finite values compare as false and are refused.
        public static bool SaneBase(float dx, float dy, float dz, float qx, float qy, float qz, float qw, float maxM)
        {
            double t = (double)dx * dx + (double)dy * dy + (double)dz * dz;
            double q = (double)qx * qx + (double)qy * qy + (double)qz * qz + (double)qw * qw;
            // Both sides are squared, so no square root is needed. With maxM 10, t may reach 100.
            // |q| between about 0.995 and 1.005 passes.
            return t <= (double)maxM * maxM && Math.Abs(q - 1.0) <= 0.01;
        }
    }
}
