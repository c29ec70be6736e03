using System;

namespace SignLink.Signs
{
    /// <summary>
    /// Where a face's line of words and its board sit once the face has been tipped: everything
    /// turns about the face's own middle.
    /// </summary>
    internal static class FloorPlan
    {
        /// <summary>A board's clearance above the collider.</summary>
        public const double Lift = 0.008;

        /// <summary>The height added for each step up.</summary>
        public const double Step = 0.0003;

        /// <summary>Where a line's words render in its own frame.</summary>
        public const double TextZ = 0.07;

        /// <summary>Half the board's thickness.</summary>
        public const double BoardHalf = 0.05;

        /// <summary>Half the collider's thickness.</summary>
        public const double ColliderHalf = 0.0445;

        /// <summary>Where the board's top stands after k steps.</summary>
        public static double BoardTop(int k) { return BoardHalf - TextZ + Lift + k * Step; }
        /// <summary>Where the collider's top stands after k steps.</summary>
        public static double ColliderTop(int k) { return ColliderHalf - TextZ + Lift + k * Step; }

        /// <summary>
        /// How far a line at the given foot moves forward and up once its face has been tipped
        /// about its own middle by tiltDeg.
        /// </summary>
        public static void Tip(double tiltDeg, double foot, double textZ, out double forward, out double up)
        {
            var a = tiltDeg * Math.PI / 180.0;
            var c = Math.Cos(a);
            var s = Math.Sin(a);
            // The turn is about the face's middle, so Lift is taken off the text's depth.
            var centre = textZ - Lift;
            // This turns the point (centre, foot) by the tilt. At 90° with foot 0 and textZ 0.07,
            // centre is 0.062, so forward is 0.062 and up is −0.062.
            forward = centre - centre * c - foot * s;
            up = -foot - centre * s + foot * c;
        }

        /// <summary>How far the face's text moves forward and up once tipped by tiltDeg.</summary>
        public static void FaceTip(double tiltDeg, double textZ, out double forward, out double up)
        {
            // Unlike Tip, no Lift is taken off here. At 0° both results are 0.
            var a = tiltDeg * Math.PI / 180.0; forward = textZ - textZ * Math.Cos(a); up = -textZ * Math.Sin(a);
        }
    }
}
