/*
 * Covers a w by h rectangle centred on the origin with diagonal stripe polygons. Each stripe is
 * the rectangle clipped between the lines x + y = d and x + y = d + band, and its corners are
 * divided by w and h so the result runs from -0.5 to 0.5 on each axis.
 */
using System;
using System.Collections.Generic;

namespace SignLink.UI
{
    // Cuts parallel 45-degree stripes across a w by h rectangle, returned relative to its size.
    internal static class Hatch
    {
        
        /// <summary>
        /// Cap on how many stripe positions the sweep may visit; past it, step and band are scaled
        /// up by the same factor.
        /// </summary>
        public const int MostStripes = 400;
        public static List<double[]> Stripes(double w, double h, double pitch, double width)
        {
            var result = new List<double[]>();
            if (w <= 0 || h <= 0 || pitch <= 0 || width <= 0) return result;
            double half = (w + h) / 2.0; // x + y in [-half, half]
            // Lines x + y = d lie d / sqrt 2 apart, so this step in d gives a perpendicular
            // spacing of pitch.
            double step = pitch * Math.Sqrt(2);
            double by = Math.Max(1, 2 * half / step / MostStripes); // keep the stripe count sane
            step *= by;
            // Width is capped at pitch so neighbouring stripes never overlap.
            double band = Math.Min(width * by, pitch * by) * Math.Sqrt(2);
            List<double[]> rect = new List<double[]> { new[] { -w / 2, -h / 2 }, new[] { w / 2, -h / 2 }, new[] { w / 2, h / 2 }, new[] { -w / 2, h / 2 } };
            // With w = 2, h = 1, pitch = 0.5 and width = 0.2, half is 1.5, by stays 1 and band is
            // 0.283. d then starts at -2.121 and takes six positions, and the first clips to
            // nothing.
            for (double d = Math.Floor(-half / step) * step; d < half; d += step)
            {
                var poly = Clip(Clip(rect, d, true), d + band, false);
                if (poly.Count < 3) continue;
                var stripe = new double[poly.Count * 2];
                for (int i = 0; i < poly.Count; i++) { stripe[2 * i] = poly[i][0] / w; stripe[2 * i + 1] = poly[i][1] / h; }
                if (Area(stripe) > 1e-9) result.Add(stripe);
            }
            return result;
        }
        private static List<double[]> Clip(List<double[]> poly, double d, bool above)
        {
            var result = new List<double[]>();
            for (int i = 0; i < poly.Count; i++)
            {
                double[] cur = poly[i], next = poly[(i + 1) % poly.Count];
                double a = cur[0] + cur[1] - d, b = next[0] + next[1] - d;
                bool inCur = above ? a >= 0 : a <= 0, inNext = above ? b >= 0 : b <= 0;
                if (inCur) result.Add(cur);
                if (inCur != inNext)
                {
                    // a and b have opposite signs here, so t lies in 0..1 and marks where the edge
                    // crosses the line.
                    double t = a / (a - b);
                    result.Add(new[] { cur[0] + (next[0] - cur[0]) * t, cur[1] + (next[1] - cur[1]) * t });
                }
            }
            return result;
        }
        private static double Area(double[] p)
        {
            double s = 0;
            // Shoelace sum. The rectangle is wound counter-clockwise, so kept stripes have
            // positive area.
            for (int i = 0; i < p.Length; i += 2) s += p[i] * p[(i + 3) % p.Length] - p[(i + 2) % p.Length] * p[i + 1];
            return s / 2;
        }
    }
}
