using System;

namespace SignLink.Pictures;

/// <summary>
///   Picture resampling: a Lanczos window with support <c>3 * max(1, src / dst)</c>, applied to premultiplied,
///   linear-light values in two separable passes with one buffer between them.
/// </summary>
internal static class Resampler
{
	public const int MinAlpha = 8;
	public const int SolidAlpha = 248;

	private static readonly float[] LinearOf = BuildLinear();

	/// <summary>
	///   A rectangle whose area is at most <paramref name="maxPixels" /> and whose shape is the source's.
	/// </summary>
	public static void Fit(int w, int h, long maxPixels, out int W, out int H)
	{
		// The width is chosen so that W*W*h/w is about maxPixels. Example: 400x200 with maxPixels
		// 20000 gives W = sqrt(40000) = 200.
		W = (int)Math.Sqrt((double)(maxPixels * w) / h);
		if (W < 1)
		{
			W = 1;
		}

		long H0 = maxPixels / W;
		// The height keeps the aspect ratio, rounded, but is capped at maxPixels/W so the area
		// never goes over. In the example above it is min(100, 100) = 100.
		H = (int)Math.Min(H0, Math.Max(1L, PyMath.RoundInt((double)((long)W * h) / w)));
	}

	/// <summary>
	///   Averages whole-pixel blocks so the longer side is at most <paramref name="max" />. A block overhanging the edge
	///   reuses the border pixel.
	/// </summary>
	public static byte[] Box(byte[] rgba, int w, int h, int max, out int W, out int H)
	{
		// The integer block factor is rounded up so the longer side ends up at most max. Example:
		// 1000x600 with max 256 gives f = 4, so the output is 250x150.
		int f = Math.Max(1, (int)Math.Ceiling((double)Math.Max(w, h) / max));
		W = Math.Max(1, w / f);
		H = Math.Max(1, h / f);
		// If no reduction is needed, the method returns a copy, so the caller never shares the
		// input array.
		if (f == 1 && W == w && H == h)
		{
			return (byte[])rgba.Clone();
		}

		var dst = new byte[W * H * 4];
		for (int y = 0; y < H; y++)
		{
			for (int x = 0; x < W; x++)
			{
				for (int c = 0; c < 4; c++)
				{
					long sum = 0;
					// A factor overhanging the edge resamples the border pixel rather than counting phantoms.
					for (int j = 0; j < f; j++)
					{
						for (int i = 0; i < f; i++)
						{
							sum += rgba[(Math.Min(h - 1, y * f + j) * w + Math.Min(w - 1, x * f + i)) * 4 + c];
						}
					}

					// Adding half of f*f before the division rounds the block mean to nearest.
					dst[(y * W + x) * 4 + c] = (byte)((sum + f * f / 2) / (f * f));
				}
			}
		}

		return dst;
	}

	/// <summary>
	///   Resamples to <paramref name="W" />x<paramref name="H" /> in premultiplied linear light and packs each pixel:
	///   plain RGB when opaque or nearly so, <c>-1</c> when almost transparent, otherwise RGB with its alpha.
	/// </summary>
	public static int[] Grid(byte[] rgba, int w, int h, int W, int H, bool opaque, Func<bool> stale = null)
	{
		Passes horiz = new Passes(w, h, W, H);
		// When alpha is the same everywhere, its resample reduces to a constant. That lets Flat do
		// the work from a single row instead of a full two-pass resize.
		float[] al = opaque || OneAlpha(rgba, w * h)
			? horiz.Flat(opaque ? 1f : rgba[3] / 255f, stale)
			: horiz.Resize((y, row) =>
			{
				for (int x = 0, i = y * row.Length * 4 + 3; x < row.Length; x++, i += 4)
				{
					row[x] = rgba[i] / 255f;
				}
			}, stale);

		float[][] ch = new float[3][];
		for (int c = 0; c < 3; c++)
		{
			// The loop variable is copied so each lambda uses its own channel index.
			int cc = c;
			ch[c] = horiz.Resize((y, row) =>
			{
				float[] lut = LinearOf;
				for (int x = 0, i = y * row.Length * 4; x < row.Length; x++, i += 4)
				{
					float a = opaque ? 1f : rgba[i + 3] / 255f;
					// Colour is turned to linear light and multiplied by alpha before filtering,
					// so transparent pixels add no colour to their neighbours.
					row[x] = lut[rgba[i + cc]] * a;
				}
			}, stale);
		}

		int[] o = new int[W * H];
		for (int i = 0; i < W * H; i++)
		{
			// The Lanczos lobes can push alpha outside 0 to 1, so it is clamped here.
			float a = Math.Min(1f, Math.Max(0f, al[i]));
			int rgb = 0;
			for (int c = 0; c < 3; c++)
			{
				// Dividing by the filtered alpha undoes the premultiplication. A pixel with
				// near-zero alpha gets black rather than a division by about zero.
				float lin = a > 1e-6f ? ch[c][i] / Math.Max(a, 1e-6f) : 0f;
				double v = Math.Round(ToSrgb(lin) * 255f, MidpointRounding.ToEven);
				rgb = (rgb << 8) | (int)Math.Min(255, Math.Max(0, v));
			}

			if (opaque)
			{
				o[i] = rgb;
				continue;
			}

			int al8 = (int)Math.Round(a * 255f, MidpointRounding.ToEven);
			// Alpha under MinAlpha becomes -1, meaning transparent. Alpha of SolidAlpha or more is
			// packed as plain RGB.
			o[i] = al8 < MinAlpha ? -1 : al8 >= SolidAlpha ? rgb : PixelText.Pack(rgb, al8);
		}

		return o;
	}

	/// <summary>
	///   From sRGB to linear light.
	/// </summary>
	private static float ToLinear(float c) => c <= 0.04045f ? c / 12.92f : (float)Math.Pow((c + 0.055f) / 1.055f, 2.4f);

	/// <summary>
	///   All 256 codes, so the channel loops read indices.
	/// </summary>
	private static float[] BuildLinear()
	{
		float[] o = new float[256];
		for (int i = 0; i < 256; i++)
		{
			o[i] = ToLinear(i / 255f);
		}

		return o;
	}

	private static float ToSrgb(float c)
	{
		c = Math.Min(1f, Math.Max(0f, c));
		return c <= 0.0031308f ? c * 12.92f : 1.055f * (float)Math.Pow(c, 1f / 2.4f) - 0.055f;
	}

	/// <summary>
	///   Whether every texel has the same alpha.
	/// </summary>
	private static bool OneAlpha(byte[] rgba, int n)
	{
		byte a0 = rgba[3];
		for (int i = 1; i < n; i++)
		{
			if (rgba[i * 4 + 3] != a0)
			{
				return false;
			}
		}

		return true;
	}

	private static void Ask(Func<bool> stale)
	{
		if (stale != null && stale())
		{
			throw new OperationCanceledException("no longer wanted");
		}
	}

	/// <summary>
	///   A single-channel two-pass resample of a float buffer.
	///   <para><paramref name="stale" /> is asked per row so an abandoned resample stops early.</para>
	/// </summary>
	public static float[] Resize(float[] src, int w, int h, int W, int H, Func<bool> stale = null) =>
		new Passes(w, h, W, H).Resize((y, row) => Array.Copy(src, y * w, row, 0, w), stale);

	/// <summary>
	///   The taps for one axis, <paramref name="ksize" /> wide each with the window's ends truncated, and two entries of
	///   <paramref name="bounds" /> per output line: the first source index and the number of taps.
	/// </summary>
	private static void Coeffs(int inSize, int outSize, out int ksize, out int[] bounds, out double[] kk)
	{
		double scale = (double)inSize / outSize;
		double filterScale = Math.Max(1, scale);
		double support = 3.0 * filterScale;
		// Example: a scale of 2 gives a support of 6, so each output line has ceil(6)*2+1 = 13 tap
		// slots.
		ksize = (int)Math.Ceiling(support) * 2 + 1;
		bounds = new int[outSize * 2];
		kk = new double[outSize * ksize];
		for (int i = 0; i < outSize; i++)
		{
			double center = (i + 0.5) * scale;
			double ww = 0.0;
			double ss = 1.0 / filterScale;
			// Adding 0.5 and then truncating rounds toward the window edges. Indices are clamped
			// to 0 and inSize, so taps at the image edges are cut off.
			int xmin = (int)(center - support + 0.5);
			if (xmin < 0)
			{
				xmin = 0;
			}

			int xmax = (int)(center + support + 0.5);
			if (xmax > inSize)
			{
				xmax = inSize;
			}

			// From here on xmax holds the tap count, not the end index.
			xmax -= xmin;
			for (int x = 0; x < xmax; x++)
			{
				double wgt = Lanczos((x + xmin - center + 0.5) * ss);
				kk[i * ksize + x] = wgt;
				ww += wgt;
			}

			// The weights are normalised to sum to 1, so a flat input stays flat, even for windows
			// cut short at the edges.
			for (int x = 0; x < xmax; x++)
			{
				if (ww != 0.0)
				{
					kk[i * ksize + x] /= ww;
				}
			}

			bounds[i * 2] = xmin;
			bounds[i * 2 + 1] = xmax;
		}
	}

	private static double Sinc(double x)
	{
		if (x == 0.0)
		{
			return 1.0;
		}

		x *= Math.PI;
		return Math.Sin(x) / x;
	}

	/// <summary>
	///   The Lanczos window with three lobes.
	/// </summary>
	private static double Lanczos(double x) => x is >= -3.0 and < 3.0 ? Sinc(x) * Sinc(x / 3.0) : 0.0;

	/// <summary>
	///   The two passes for one source and output size. When both dimensions change, only the source rows the vertical
	///   pass reads are run through the horizontal pass.
	/// </summary>
	private sealed class Passes
	{
		private readonly int w, h, W, H, kh, kv, yFirst, th;
		private readonly int[] bh, bv;
		private readonly double[] ch, cv;
		private readonly float[] row;
		private float[] between;

		public Passes(int w, int h, int W, int H)
		{
			this.w = w;
			this.h = h;
			this.W = W;
			this.H = H;
			row = new float[w];
			if (w == W && h == H)
			{
				return;
			}

			Coeffs(w, W, out kh, out bh, out ch);
			Coeffs(h, H, out kv, out bv, out cv);
			if (W == w)
			{
				// Vertical only.
				return;
			}

			// Only rows from the first to the last one the vertical taps touch are filled, so the vertical bounds are
			// made relative to the first of them.
			yFirst = bv[0];
			// The end is taken from the last output line, because the windows move forward as y
			// grows.
			int last = bv[(H - 1) * 2] + bv[(H - 1) * 2 + 1];
			for (int yy = 0; yy < H; yy++)
			{
				// Bounds are shifted so that row 0 of the intermediate is source row yFirst.
				bv[yy * 2] -= yFirst;
			}

			// th is the number of source rows the horizontal pass has to produce.
			th = last - yFirst;
		}

		/// <summary>
		///   Runs <paramref name="fill" /> for each needed source row and resamples the result.
		/// </summary>
		public float[] Resize(Action<int, float[]> fill, Func<bool> stale)
		{
			if (w == W && h == H)
			{
				var o = new float[w * h];
				for (int y = 0; y < h; y++)
				{
					Ask(stale);
					fill(y, row);
					Array.Copy(row, 0, o, y * w, w);
				}

				return o;
			}

			float[] mid;
			if (W != w)
			{
				// Where both dimensions shrink the intermediate is reused across calls; it is only read by the vertical
				// pass, which writes its own output.
				bool widthOnly = H == h;
				// Where only the width changes, this buffer is the result, so it is newly
				// allocated and not reused.
				mid = widthOnly ? new float[W * th] : between ?? (between = new float[W * th]);
				for (int y = 0; y < th; y++)
				{
					Ask(stale);
					fill(y + yFirst, row);
					Horizontal(mid, y * W);
				}

				if (widthOnly)
				{
					return mid;
				}
			}
			else
			{
				// Vertical only: the source rows are copied into the reused intermediate.
				mid = between ?? (between = new float[w * h]);
				for (int y = 0; y < h; y++)
				{
					Ask(stale);
					fill(y, row);
					Array.Copy(row, 0, mid, y * w, w);
				}
			}

			return Vertical(mid, false, stale);
		}

		/// <summary>
		///   A constant picture: the same answer <see cref="Resize" /> gives, computed from a single row.
		/// </summary>
		public float[] Flat(float v, Func<bool> stale)
		{
			if (w == W && h == H)
			{
				var o = new float[w * h];
				for (int i = 0; i < o.Length; i++)
				{
					o[i] = v;
				}

				return o;
			}

			var row = new float[W];
			if (W != w)
			{
				for (int x = 0; x < w; x++)
				{
					this.row[x] = v;
				}

				// In Flat, row is the W-wide local array, not the field; the field this.row was
				// just filled as the source for Horizontal.
				Horizontal(row, 0);
				if (H == h)
				{
					var o = new float[W * h];
					for (int y = 0; y < h; y++)
					{
						Array.Copy(row, 0, o, y * W, W);
					}

					return o;
				}
			}
			else
			{
				for (int x = 0; x < w; x++)
				{
					row[x] = v;
				}
			}

			return Vertical(row, true, stale);
		}

		/// <summary>
		///   One source row through the horizontal taps into <paramref name="o" />[<paramref name="at" />..+W].
		/// </summary>
		private void Horizontal(float[] o, int at)
		{
			float[] src = row;
			for (int x = 0; x < W; x++)
			{
				int xmin = bh[x * 2], n = bh[x * 2 + 1];
				double ww = 0.0;
				for (int k = 0; k < n; k++)
				{
					ww += src[k + xmin] * ch[x * kh + k];
				}

				o[at + x] = (float)ww;
			}
		}

		/// <summary>
		///   The vertical taps down each column of the intermediate, into a new output. With <paramref name="same" /> every
		///   source row is the single row <paramref name="img" />.
		/// </summary>
		private float[] Vertical(float[] img, bool same, Func<bool> stale)
		{
			var o = new float[W * H];
			for (int y = 0; y < H; y++)
			{
				Ask(stale);
				int top = bv[y * 2], n = bv[y * 2 + 1];
				for (int x = 0; x < W; x++)
				{
					double ss = 0.0;
					if (same)
					{
						for (int k = 0; k < n; k++)
						{
							// Because every source row is identical, only the tap count and
							// weights matter here, not the row offset.
							ss += img[x] * cv[y * kv + k];
						}
					}
					else
					{
						for (int k = 0; k < n; k++)
						{
							ss += img[(k + top) * W + x] * cv[y * kv + k];
						}
					}

					o[y * W + x] = (float)ss;
				}
			}

			return o;
		}
	}
}
