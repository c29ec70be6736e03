using System.Collections.Generic;
using SignLink.Pictures;
using UnityEngine;
using CynoVex;

namespace SignLink.UI;

internal static class Hatch
{
	/// <summary>How many stripes at most. Past it, pitch and width are scaled up together, so a larger
	/// rectangle gets wider stripes rather than more of them.</summary>
	public const int MostStripes = 400;

	/// <summary>The diagonal stripes of a w×h rectangle, each as its corners' fractions of the rectangle,
	/// measured from its middle.</summary>
	public static List<double[]> Stripes(double w, double h, double pitch, double width)
	{
		// Empty when any size, pitch or width is zero or negative.
		var stripes = new List<double[]>();
		if (w <= 0 || h <= 0 || pitch <= 0 || width <= 0)
			return stripes;
		// x+y over the rectangle runs from -cross to +cross, so bands are stepped across that
		// range.
		double cross = (w + h) / 2;
		// Stripes run at 45°, so moving one pitch across them moves x+y by pitch·√2.
		double period = pitch * System.Math.Sqrt(2);
		// A large rectangle scales pitch and width up together, keeping the stripe count within the limit.
		double scale = System.Math.Max(1, 2 * cross / period / MostStripes);
		period *= scale;
		// A width over the pitch is capped at the pitch, so neighbouring bands never overlap.
		double bandWidth = System.Math.Min(width * scale, pitch * scale) * System.Math.Sqrt(2);
		var all = new List<double[]> {
			new[] { -w / 2, -h / 2 }, new[] { w / 2, -h / 2 }, new[] { w / 2, h / 2 }, new[] { -w / 2, h / 2 },
		};
		// Starting on a whole multiple of the period keeps the bands aligned to the middle
		// whatever the rectangle's size.
		for (double t = System.Math.Floor(-cross / period) * period; t < cross; t += period)
		{
			// Keeps the part of the rectangle with t ≤ x+y ≤ t+bandWidth.
			var band = Clip(Clip(all, t, above: true), t + bandWidth, above: false);
			if (band.Count < 3)
				continue;
			var corners = new double[band.Count * 2];
			for (int i = 0; i < band.Count; i++)
			{
				corners[2 * i] = band[i][0] / w;
				corners[2 * i + 1] = band[i][1] / h;
			}
			// Drops slivers left where a band only grazes a corner. The corners keep the
			// rectangle's turning order, so the area is positive.
			if (Area(corners) > 1e-9)
				stripes.Add(corners);
		}
		return stripes;
	}

	/// <summary>
	/// Cuts a convex polygon by the line x+y=d and keeps the side asked for, adding the crossing
	/// point on each edge that crosses.
	/// </summary>
	private static List<double[]> Clip(List<double[]> poly, double d, bool above)
	{
		var kept = new List<double[]>();
		for (int i = 0; i < poly.Count; i++)
		{
			var a = poly[i];
			var b = poly[(i + 1) % poly.Count];
			double da = a[0] + a[1] - d;
			double db = b[0] + b[1] - d;
			bool ina = above ? da >= 0 : da <= 0;
			bool inb = above ? db >= 0 : db <= 0;
			if (ina)
				kept.Add(a);
			if (ina != inb)
			{
				// The ends lie on opposite sides here, so da-db is never zero.
				double f = da / (da - db);
				kept.Add(new[] { a[0] + (b[0] - a[0]) * f, a[1] + (b[1] - a[1]) * f });
			}
		}
		return kept;
	}

	private static double Area(double[] p)
	{
		double twice = 0;
		for (int i = 0; i < p.Length; i += 2)
			twice += p[i] * p[(i + 3) % p.Length] - p[(i + 2) % p.Length] * p[i + 1];
		return twice / 2;
	}
}
