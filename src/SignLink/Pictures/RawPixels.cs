using System;

namespace SignLink.Pictures;

/// <summary>
/// Reads bottom-up raw texture bytes in four channel orders and writes top-down straight-alpha
/// RGBA, four bytes per pixel.
/// </summary>
internal static class RawPixels
{
	/// <summary>
	///   The byte layout of a raw texture buffer: <c>Rgb24</c> has three bytes per pixel and no alpha, the others four.
	/// </summary>
	public enum Format { Rgba32, Rgb24, Argb32, Bgra32 }

	public static int BytesPerPixel(Format f) => f == Format.Rgb24 ? 3 : 4;

	/// <summary>
	///   The number of 2x2 halvings that brings <paramref name="w" />*<paramref name="h" /> under
	///   <paramref name="limit" />. Computed in 64-bit so large sizes cannot overflow.
	/// </summary>
	public static int Halvings(int w, int h, long limit)
	{
		int n = 0;
		// Tests the current size, so the loop stops once that size has fallen under
		// the limit. Example: 1000x1000 with limit 100000 gives 500x500 (250000), then 250x250
		// (62500), so n is 2.
		while ((long)w * h >= limit)
		{
			w /= 2;
			h /= 2;
			n++;
		}

		return n;
	}

	/// <summary>
	///   Bytes to a top-down straight-alpha RGBA buffer, then <paramref name="halvings" /> 2x2 box averages. The first
	///   halving is done while converting, so the full-size buffer is never built in that case.
	/// </summary>
	public static byte[] ToRgba(byte[] raw, Format f, int w, int h, int halvings, out int W, out int H)
	{
		int bpp = BytesPerPixel(f);
		if (raw == null || w <= 0 || h <= 0 || (long)w * h * bpp > raw.Length)
		{
			throw new ArgumentException("the texture's bytes are short");
		}

		// Byte offsets of each channel within one source pixel. An alpha offset of -1 means there
		// is no alpha byte and the output alpha is 255.
		int ri = 0, gi = 1, bi = 2, ai = 3;
		switch (f)
		{
			case Format.Rgb24: ai = -1; break;
			case Format.Argb32: ai = 0; ri = 1; gi = 2; bi = 3; break;
			case Format.Bgra32: bi = 0; gi = 1; ri = 2; ai = 3; break;
		}

		byte[] dst;
		if (halvings > 0)
		{
			W = w / 2;
			H = h / 2;
			if (W == 0 || H == 0)
			{
				throw new ArgumentException("too small to halve");
			}

			dst = new byte[W * H * 4];
			for (int y = 0; y < H; y++)
			{
				// The source's row 0 is the bottom, so output row y averages source rows h-1-2y and h-2-2y.
				int ra = (h - 1 - 2 * y) * w * bpp, rb = (h - 2 - 2 * y) * w * bpp;
				for (int x = 0; x < W; x++)
				{
					// p and o are neighbouring pixels on the upper output row, q and s the pixels
					// below them. The +2 rounds the four-way average to nearest.
					int p = ra + 2 * x * bpp, o = p + bpp, q = rb + 2 * x * bpp, s = q + bpp;
					int a = (y * W + x) * 4;
					dst[a] = (byte)((raw[p + ri] + raw[o + ri] + raw[q + ri] + raw[s + ri] + 2) / 4);
					dst[a + 1] = (byte)((raw[p + gi] + raw[o + gi] + raw[q + gi] + raw[s + gi] + 2) / 4);
					dst[a + 2] = (byte)((raw[p + bi] + raw[o + bi] + raw[q + bi] + raw[s + bi] + 2) / 4);
					dst[a + 3] = ai < 0 ? (byte)255 : (byte)((raw[p + ai] + raw[o + ai] + raw[q + ai] + raw[s + ai] + 2) / 4);
				}
			}

			// The first halving has already been done during conversion, so the loop below runs
			// one fewer time.
			halvings--;
		}
		else
		{
			W = w;
			H = h;
			dst = new byte[W * H * 4];
			for (int y = 0; y < H; y++)
			{
				// The source is flipped in Y and [0] is the bottom row, so the buffer we return reads top-down.
				int s = (h - 1 - y) * w * bpp;
				for (int x = 0; x < W; x++, s += bpp)
				{
					int d = (y * W + x) * 4;
					dst[d] = raw[s + ri];
					dst[d + 1] = raw[s + gi];
					dst[d + 2] = raw[s + bi];
					dst[d + 3] = ai < 0 ? (byte)255 : raw[s + ai];
				}
			}
		}

		while (halvings-- > 0)
		{
			dst = Halve(dst, ref W, ref H);
		}

		return dst;
	}

	/// <summary>
	///   2x2 box average on an RGBA buffer. Odd edge pixels are dropped, not filled in.
	/// </summary>
	public static byte[] Halve(byte[] rgba, ref int w, ref int h)
	{
		int W = w / 2, H = h / 2;
		var dst = new byte[W * H * 4];
		for (int y = 0; y < H; y++)
		{
			for (int x = 0; x < W; x++)
			{
				for (int c = 0; c < 4; c++)
				{
					// j is the same channel one source row further down, since the row stride is
					// w*4 bytes.
					int i = (2 * y * w + 2 * x) * 4 + c, j = i + w * 4;
					dst[(y * W + x) * 4 + c] = (byte)((rgba[i] + rgba[i + 4] + rgba[j] + rgba[j + 4] + 2) / 4);
				}
			}
		}

		w = W;
		h = H;
		return dst;
	}
}
