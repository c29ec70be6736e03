/*
 * Tests GifDecoder against GIFs built byte by byte here, so each expected pixel follows from a
 * known palette and layout. The Gif writer makes the files and At reads one packed 0xRRGGBB colour
 * out of a decoded RGB frame. The cases cover the header check, compositing with transparency and
 * disposal, the byte cap and frame limit with their merged delays, and the errors and cancellation
 * Decode raises.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SignLink.Pictures;
using Xunit;

namespace SignLink.Tests;

public class GifDecoderTests
{
    // Palette: 0 red, 1 green, 2 blue, 3 white (the background).
    private static readonly byte[] Colours = { 255, 0, 0, 0, 255, 0, 0, 0, 255, 255, 255, 255 };
    private const int Red = 0xFF0000, Green = 0x00FF00, Blue = 0x0000FF, White = 0xFFFFFF;

    // One image for the test encoder: colour indices top row first (in file order when interlaced).
    internal sealed class Frame
    {
        /// <summary>
        /// A DelayCs or TransparentIndex of -1 leaves out the control extension or the transparent
        /// flag; the defaults give a 1x1 frame at the origin holding index 0, red.
        /// </summary>
        public int X, Y, W = 1, H = 1, DelayCs = -1, TransparentIndex = -1, Dispose;
        public bool Interlaced;
        public byte[] Pixels = { 0 }, Local;
    }

    // A minimal GIF89a writer: 4-entry colour tables, a control extension when DelayCs >= 0, and
    // uncompressed LZW (9-bit literals, a clear code every 254 so the code size never grows).
    internal static byte[] Gif(int w, int h, params Frame[] frames)
    {
        var o = new List<byte>(Encoding.ASCII.GetBytes("GIF89a"));
        void U16(int v) { o.Add((byte)v); o.Add((byte)(v >> 8)); }
        U16(w); U16(h);
        // 0x81 marks a global table with size field 1, so 2^(1+1) = 4 entries; background index 3
        // and aspect byte 0 follow.
        o.AddRange(new byte[] { 0x81, 3, 0 });
        o.AddRange(Colours);
        foreach (Frame f in frames)
        {
            if (f.DelayCs >= 0)
            {
                // The packed byte holds the disposal in bits 2 to 4 and the transparent flag in
                // bit 0, so Dispose 2 with a transparent index gives 2 << 2 | 1 = 9; the delay
                // follows, low byte first.
                o.AddRange(new byte[] { 0x21, 0xF9, 4, (byte)(f.Dispose << 2 | (f.TransparentIndex >= 0 ? 1 : 0)),
                    (byte)f.DelayCs, (byte)(f.DelayCs >> 8), (byte)Math.Max(0, f.TransparentIndex), 0 });
            }
            o.Add(0x2C);
            U16(f.X); U16(f.Y); U16(f.W); U16(f.H);
            o.Add((byte)((f.Local != null ? 0x81 : 0) | (f.Interlaced ? 0x40 : 0)));
            if (f.Local != null) o.AddRange(f.Local);
            var codes = new List<int> { 256 };
            for (int i = 0; i < f.Pixels.Length; i++)
            {
                // With a minimum code size of 8, 256 clears and 257 ends. After a clear the next
                // table entry is 258 and every literal but the first adds one, so 254 literals
                // fill 258 to 510 and no code ever needs 10 bits.
                if (i > 0 && i % 254 == 0) codes.Add(256);
                codes.Add(f.Pixels[i]);
            }
            codes.Add(257);
            var data = new List<byte>();
            int acc = 0, bits = 0;
            foreach (int c in codes)
            {
                acc |= c << bits;
                for (bits += 9; bits >= 8; bits -= 8, acc >>= 8) data.Add((byte)acc);
            }
            if (bits > 0) data.Add((byte)acc);
            o.Add(8);
            for (int i = 0; i < data.Count; i += 255)
            {
                o.Add((byte)Math.Min(255, data.Count - i));
                o.AddRange(data.GetRange(i, Math.Min(255, data.Count - i)));
            }
            o.Add(0);
        }
        o.Add(0x3B);
        return o.ToArray();
    }

    private static int At(byte[] rgb, int w, int x, int y)
    {
        int p = (y * w + x) * 3;
        return rgb[p] << 16 | rgb[p + 1] << 8 | rgb[p + 2];
    }

    [Fact]
    public void ReadsTheHeaderAndCountsFrames()
    {
        Assert.True(GifDecoder.IsGif(Encoding.ASCII.GetBytes("GIF89a")));
        Assert.True(GifDecoder.IsGif(Encoding.ASCII.GetBytes("GIF87a")));
        Assert.False(GifDecoder.IsGif(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }));
        Assert.False(GifDecoder.IsGif(Encoding.ASCII.GetBytes("GIF8")));

        byte[] gif = Gif(5, 4, new Frame(), new Frame(), new Frame());
        Assert.True(GifDecoder.IsGif(gif));
        Assert.True(GifDecoder.Inspect(gif, out int w, out int h, out int n));
        Assert.Equal((5, 4, 3), (w, h, n));
        Assert.False(GifDecoder.Inspect(Encoding.ASCII.GetBytes("not a picture"), out _, out _, out _));
    }

    [Fact]
    public void CompositesFramesOverEachOther()
    {
        // Frame 0 fills the 3x2 screen with index 0, red, and its 5 cs delay comes out as 50 ms.
        byte[] gif = Gif(3, 2,
            new Frame { W = 3, H = 2, Pixels = new byte[6], DelayCs = 5 },
            // Over the red: a green pixel and a transparent one, at an offset.
            new Frame { X = 1, Y = 1, W = 2, Pixels = new byte[] { 1, 2 }, TransparentIndex = 2, DelayCs = 0 },
            // No control extension; its own table makes index 0 a grey.
            new Frame { Local = new byte[] { 10, 20, 30, 0, 0, 0, 0, 0, 0, 0, 0, 0 } });
        GifImage g = GifDecoder.Decode(gif, long.MaxValue, int.MaxValue, null);

        Assert.Equal((3, 2, 3, 3), (g.Width, g.Height, g.SourceFrames, g.Frames.Count));
        Assert.Equal(new[] { 50, 0, 0 }, g.DelaysMs);
        Assert.Equal(new[] { Red, Red, Red, Red, Red, Red }, new[] { 0, 1, 2, 3, 4, 5 }.Select(i => At(g.Frames[0], 3, i % 3, i / 3)));
        // Row 1 of frame 1: x 0 lies outside it, x 1 takes green, and x 2 is transparent, so red
        // shows through at x 0 and x 2.
        Assert.Equal(new[] { Red, Green, Red }, new[] { At(g.Frames[1], 3, 0, 1), At(g.Frames[1], 3, 1, 1), At(g.Frames[1], 3, 2, 1) });
        Assert.Equal(0x0A141E, At(g.Frames[2], 3, 0, 0));
        // The third frame has no control extension, and frame 1's green at (1, 1) stays in place.
        Assert.Equal(Green, At(g.Frames[2], 3, 1, 1));

        // Interlaced rows come in the order 0, 4, 2, 6, 1, 3, 5, 7; each row's colour is its row % 4.
        GifImage interlaced = GifDecoder.Decode(Gif(1, 8, new Frame { H = 8, Interlaced = true, Pixels = new byte[] { 0, 0, 2, 2, 1, 3, 1, 3 } }),
            long.MaxValue, 1, null);
        // Traced: the file's values 0, 0, 2, 2, 1, 3, 1, 3 go to rows 0, 4, 2, 6, 1, 3, 5, 7, so
        // row 2 gets blue and row 7 white.
        Assert.Equal(new[] { Red, Green, Blue, White, Red, Green, Blue, White }, new[] { 0, 1, 2, 3, 4, 5, 6, 7 }.Select(y => At(interlaced.Frames[0], 1, 0, y)));
    }

    [Fact]
    public void DisposesToBackgroundAndToPrevious()
    {
        byte[] gif = Gif(2, 2,
            new Frame { W = 2, H = 2, Pixels = new byte[4] },
            new Frame { Pixels = new byte[] { 1 }, DelayCs = 0, Dispose = 2 },
            new Frame { X = 1, Pixels = new byte[] { 2 }, DelayCs = 0, Dispose = 3 },
            new Frame { X = 1, Y = 1, Pixels = new byte[] { 2 }, DelayCs = 0, TransparentIndex = 2 });
        List<byte[]> f = GifDecoder.Decode(gif, long.MaxValue, int.MaxValue, null).Frames;

        Assert.Equal((Green, Red), (At(f[1], 2, 0, 0), At(f[1], 2, 1, 0)));
        // Frame 1's disposal 2 clears (0, 0) to the background, white, before frame 2 paints (1,
        // 0) blue.
        Assert.Equal((White, Blue), (At(f[2], 2, 0, 0), At(f[2], 2, 1, 0)));
        // Frame 2's disposal 3 puts red back at (1, 0), and frame 3's transparent pixel leaves (1,
        // 1) red.
        Assert.Equal((White, Red, Red), (At(f[3], 2, 0, 0), At(f[3], 2, 1, 0), At(f[3], 2, 1, 1)));
    }

    [Fact]
    public void ACapKeepsOneFrameInStrideWithTheSkippedDelays()
    {
        // Five 1x1 frames of 3 bytes each; a cap of 6 fits two, so one frame in 3 is kept.
        int[] delaysCs = { 10, 0, 20, 30, 5 };
        byte[] gif = Gif(1, 1, new[] { 0, 1, 2, 3, 1 }.Select((c, i) => new Frame { Pixels = new[] { (byte)c }, DelayCs = delaysCs[i] }).ToArray());
        // A cap of 15 fits all five frames, so the stride is 1; a cap of 2 fits none but still
        // keeps one, so the stride is 5.
        Assert.Equal((3, 2), (GifDecoder.Stride(5, 3, 6), GifDecoder.Kept(5, 3, 6)));
        Assert.Equal((1, 5), (GifDecoder.Stride(5, 3, 15), GifDecoder.Kept(5, 3, 15)));
        Assert.Equal((5, 1), (GifDecoder.Stride(5, 3, 2), GifDecoder.Kept(5, 3, 2)));

        // Stride 3 keeps frames 0 and 3, of indices 0 and 3: red and white.
        GifImage g = GifDecoder.Decode(gif, 6, int.MaxValue, null);
        Assert.Equal(new[] { Red, White }, g.Frames.Select(f => At(f, 1, 0, 0)));
        // A 0 delay plays as 100 ms, as browsers show it: 100 + 100 + 200, then 300 + 50.
        Assert.Equal(new[] { 400, 350 }, g.DelaysMs);

        // onFrame's bytes are kept at frameBytes' cost; maxFrames and a null result keep fewer.
        g = GifDecoder.Decode(gif, 100, int.MaxValue, null, (rgb, w, h) => new[] { rgb[1] }, (w, h) => 50);
        Assert.Equal(new[] { 0, 255 }, g.Frames.Select(f => (int)f[0]));
        g = GifDecoder.Decode(gif, long.MaxValue, 1, null);
        // maxFrames 1 keeps one frame with 100 ms, while SourceFrames still counts all five.
        Assert.Equal((1, 5, 100), (g.Frames.Count, g.SourceFrames, g.DelaysMs[0]));
        Assert.Empty(GifDecoder.Decode(gif, long.MaxValue, int.MaxValue, null, (rgb, w, h) => null).Frames);
    }

    [Fact]
    public void RefusesWhatItCannotReadAndStopsWhenCancelled()
    {
        byte[] gif = Gif(1, 1, new Frame(), new Frame());
        Assert.Throws<InvalidDataException>(() => GifDecoder.Decode(Encoding.ASCII.GetBytes("not a picture at all"), long.MaxValue, 1, null));
        Assert.Throws<InvalidDataException>(() => GifDecoder.Decode(Gif(4, 4), long.MaxValue, 1, null));
        byte[] bad = (byte[])gif.Clone();
        bad[35] = 12;  // the first frame's LZW code size (after the 13-byte header and 12-byte table, the 10-byte descriptor)
        Assert.Throws<InvalidDataException>(() => GifDecoder.Decode(bad, long.MaxValue, 1, null));

        int asked = 0;
        // Decode throws once the callback returns true, which first happens on its third call.
        Assert.Throws<OperationCanceledException>(() => GifDecoder.Decode(gif, long.MaxValue, int.MaxValue, () => ++asked > 2));
        Assert.True(asked > 2);
    }
}
