using System;

namespace SignLink.Signs
{
    /// <summary>
    /// The depths at which a sign's board, collider and text sit, and how a tilt
    /// moves them.
    /// </summary>
    internal static class FloorPlan
    {
        public const double Lift = 0.008;
        public const double Step = 0.0003;
        public const double TextZ = 0.07;
        public const double BoardHalf = 0.05;
        public const double ColliderHalf = 0.0445;

        /// <summary>How far a point at <paramref name="foot"/> below the text moves when tilted.</summary>
        public static void Tip(double tiltDeg, double foot, double textZ, out double forward, out double up)
        {
            // A worked tilt turns about the point Lift in front of the board, depth textZ - Lift
            // behind the text face.
            double rad = tiltDeg * Math.PI / 180;
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);
            double depth = textZ - Lift;
            // At 0 degrees cos is 1 and sin is 0, so both moves are zero.
            forward = depth - depth * cos - foot * sin;
            up = -foot - depth * sin + foot * cos;
        }

        /// <summary>How far the text's face moves when tilted.</summary>
        public static void FaceTip(double tiltDeg, double textZ, out double forward, out double up)
        {
            double rad = tiltDeg * Math.PI / 180;
            // Unlike Tip, the face turns about the board itself, with no Lift.
            forward = textZ - textZ * Math.Cos(rad);
            up = -textZ * Math.Sin(rad);
        }

        /// <summary>The top of the <paramref name="k"/>th stacked board.</summary>
        public static double BoardTop(int k)
        {
            // Each stacked board sits Step higher than the one below it, e.g. the third (k = 2) at
            // -0.012 + 0.0006.
            return BoardHalf - TextZ + Lift + k * Step;
        }

        /// <summary>The top of the <paramref name="k"/>th stacked collider.</summary>
        public static double ColliderTop(int k)
        {
            return ColliderHalf - TextZ + Lift + k * Step;
        }
    }
}
