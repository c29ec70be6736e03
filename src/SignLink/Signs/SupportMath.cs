using System;
using System.Collections.Generic;

namespace SignLink.Signs
{
    // A support rule in plain numbers, apart from the game types: the strongest source less its loss over
    // distance, with downward sources weakening between the horizontal and vertical loss by how steeply
    // they run, and two sources below the point on opposite sides granted the average of their supports
    // less the vertical loss.
    internal static class SupportMath
    {
        internal struct Supporter
        {
            public double Support;   // strength at the source
            public double Distance;  // straight line, metres
            public double Px, Py, Pz; // vector from point to source
        }

        // horizontalLoss and verticalLoss are the losses per metre; the result is capped at maxSupport.
        public static double Support(IList<Supporter> found, double maxSupport, double horizontalLoss, double verticalLoss)
        {
            double best = 0;
            // Sources below the point, with their supports less the vertical loss, for the pairing below.
            var below = new List<Supporter>();
            var terms = new List<double>();
            foreach (Supporter f in found)
            {
                // The loss is in proportion to the support. For example, support 100, loss 0.05
                // and 2 m give 100 − 10 = 90.
                best = Math.Max(best, f.Support - horizontalLoss * f.Distance * f.Support);
                // Counts as below for anything less than 5 cm above the point, so level sources
                // join the pairing too.
                if (f.Py < 0.05)
                {
                    double len = Math.Sqrt(f.Px * f.Px + f.Py * f.Py + f.Pz * f.Pz);
                    double rise = len > 1e-12 ? f.Py / len : 0;   // 1 vertical up, -1 vertical down
                    if (rise < 0)
                    {
                        // A downward source's loss lies between the horizontal and the vertical loss.
                        double t = Math.Max(0, Math.Min(1, Math.Acos(1 - Math.Abs(rise)) / (Math.PI / 2)));
                        double loss = horizontalLoss + (verticalLoss - horizontalLoss) * t;
                        best = Math.Max(best, f.Support - loss * f.Distance * f.Support);
                    }
                    below.Add(f);
                    terms.Add(f.Support - verticalLoss * f.Distance * f.Support);
                }
            }
            // Pairs at least 100 degrees apart seen from above get the average of their terms.
            for (int i = 0; i < below.Count - 1; i++)
                for (int j = i + 1; j < below.Count; j++)
                {
                    double pair = (terms[i] + terms[j]) * 0.5;
                    // !(pair <= best) lets a NaN pair through without comparing, but the angle
                    // test still has to pass. At 100 degrees or more the two sources lie on
                    // roughly opposite sides.
                    if (!(pair <= best) && Angle(below[i].Px, below[i].Pz, below[j].Px, below[j].Pz) >= 100)
                        best = pair;
                }
            // best starts at 0, so the result is never negative.
            return Math.Min(best, maxSupport);
        }

        // Refuses a change that leaves under 5 percent above the least support and weakens by more than 0.01.
        public static bool Refuse(double now, double after, double least)
        {
            // Both conditions must hold. For example, with least 10, an after of 10.4 is refused
            // only if now exceeds 10.41.
            return after < least * 1.05 && after < now - 0.01;
        }

        // Angle between direction vectors, degrees: 0 parallel, 180 opposite.
        private static double Angle(double ax, double az, double bx, double bz)
        {
            double la = Math.Sqrt(ax * ax + az * az), lb = Math.Sqrt(bx * bx + bz * bz);
            if (la * lb < 1e-15) return 0;      // no real direction: not an opposite pair
            return Math.Acos(Math.Max(-1, Math.Min(1, (ax * bx + az * bz) / (la * lb)))) * 180 / Math.PI;
        }
    }
}
