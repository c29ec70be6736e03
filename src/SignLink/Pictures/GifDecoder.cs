using System;
using System.Collections.Generic;
using System.IO;

namespace SignLink.Pictures;

/// <summary>A decoded GIF: the screen's size and the frames that were kept.</summary>
internal sealed class GifImage
{
    public int Width, Height;
    /// <summary>Per kept frame, what onFrame returned (or the RGB canvas, top row first).</summary>
    public List<byte[]> Frames = new List<byte[]>();
    /// <summary>Per kept frame, in ms, as the file keeps them (0 when none; the player shows 10 ms
    /// or less as 100, as browsers do). A frame standing for skipped ones holds their time too.</summary>
    public List<int> DelaysMs = new List<int>();
    /// <summary>The file's own frame count, however many were kept.</summary>
    public int SourceFrames;
}

/// <summary>GIF87a/89a reader: block walk, LZW, and the frames composited on the screen.</summary>
internal static class GifDecoder
{
    // One image of the file as the block walk finds it; Data is the offset of its LZW code size.
    private struct Part
    {
        public int X, Y, W, H, Data, Table, TableSize, DelayMs, Dispose, Trans;
        public bool Interlaced;
    }

    public static bool IsGif(byte[] head)
    {
        return head != null && head.Length >= 6 && head[0] == 'G' && head[1] == 'I' && head[2] == 'F'
            && head[3] == '8' && (head[4] == '7' || head[4] == '9') && head[5] == 'a';
    }

    /// <summary>The screen size and the frame count from the blocks alone; false when it is not a
    /// readable GIF.</summary>
    public static bool Inspect(byte[] file, out int w, out int h, out int count)
    {
        var parts = new List<Part>();
        bool ok = Walk(file, parts, out w, out h, out _, out _, out _);
        count = parts.Count;
        return ok && count > 0;
    }

    /// <summary>The step between kept frames: 1 when all fit in cap, otherwise the smallest step
    /// whose frames fit (the first frame is always kept).</summary>
    public static int Stride(int count, long frameBytes, long cap)
    {
        if (count <= 1 || frameBytes <= 0 || frameBytes * count <= cap)
        {
            return 1;
        }
        long fit = Math.Max(1, cap / frameBytes);
        return (int)((count + fit - 1) / fit);
    }

    /// <summary>How many frames Decode keeps at that cost and cap (before maxFrames).</summary>
    public static int Kept(int count, long frameBytes, long cap)
    {
        if (count <= 0)
        {
            return 0;
        }
        int s = Stride(count, frameBytes, cap);
        return (count + s - 1) / s;
    }

    /// <summary>Composites the frames and keeps one in <see cref="Stride"/> of them, at most maxFrames.
    /// onFrame gets the live RGB canvas (top row first, reused: copy what you keep) and returns the
    /// bytes to keep, null for none; frameBytes(w, h) is what one kept frame costs against maxBytes.
    /// Throws InvalidDataException for a damaged file and OperationCanceledException once cancelled.</summary>
    public static GifImage Decode(byte[] file, long maxBytes, int maxFrames, Func<bool> cancelled,
        Func<byte[], int, int, byte[]> onFrame = null, Func<int, int, long> frameBytes = null)
    {
        var parts = new List<Part>();
        if (!Walk(file, parts, out int W, out int H, out int bg, out int globalAt, out int globalSize))
        {
            throw new InvalidDataException("not a GIF");
        }
        if (parts.Count == 0)
        {
            throw new InvalidDataException("the GIF has no pictures in it");
        }
        if ((long)W * H * 3 > int.MaxValue)
        {
            throw new InvalidDataException("the GIF is too large (" + W + " x " + H + ")");
        }
        Stop(cancelled);
        var g = new GifImage { Width = W, Height = H, SourceFrames = parts.Count };
        int count = parts.Count;
        long cost = frameBytes != null ? frameBytes(W, H) : (long)W * H * 3;
        int stride = Stride(count, cost, maxBytes);
        int keep = Math.Min(maxFrames, Kept(count, cost, maxBytes));

        // Cleared areas take the global table's background colour, as the format says (black without one).
        byte[] pal = new byte[768];
        Palette(file, globalAt, globalSize, pal);
        byte[] back = new byte[3];
        if (bg < globalSize)
        {
            Buffer.BlockCopy(pal, bg * 3, back, 0, 3);
        }
        byte[] canvas = new byte[W * H * 3];
        Fill(canvas, W, 0, 0, W, H, back);
        byte[] px = new byte[0], saved = null;

        // Frames after the last kept one are never drawn; the ones between are, for disposal's sake.
        for (int i = 0; i <= (keep - 1) * stride; i++)
        {
            Stop(cancelled);
            Part q = parts[i];
            if ((long)q.W * q.H * 3 > int.MaxValue)
            {
                throw new InvalidDataException("a GIF frame is too large (" + q.W + " x " + q.H + ")");
            }
            int x0 = Math.Min(q.X, W), y0 = Math.Min(q.Y, H), x1 = Math.Min(q.X + q.W, W), y1 = Math.Min(q.Y + q.H, H);
            if (q.Dispose == 3)
            {
                saved = Rect(canvas, W, x0, y0, x1, y1, saved, false);
            }
            Palette(file, q.Table >= 0 ? q.Table : globalAt, q.Table >= 0 ? q.TableSize : globalSize, pal);
            if (px.Length < q.W * q.H)
            {
                px = new byte[q.W * q.H];
            }
            Draw(canvas, W, H, q, pal, px, Lzw(file, q.Data, px, q.W * q.H));

            if (i % stride == 0)
            {
                byte[] kept = onFrame != null ? onFrame(canvas, W, H) : (byte[])canvas.Clone();
                if (kept != null)
                {
                    g.Frames.Add(kept);
                    g.DelaysMs.Add(stride == 1 ? q.DelayMs : Merged(parts, i, Math.Min(count, i + stride)));
                }
            }
            if (q.Dispose == 2)
            {
                Fill(canvas, W, x0, y0, x1, y1, back);
            }
            else if (q.Dispose == 3)
            {
                Rect(canvas, W, x0, y0, x1, y1, saved, true);
            }
        }
        return g;
    }

    private static void Stop(Func<bool> cancelled)
    {
        if (cancelled != null && cancelled())
        {
            throw new OperationCanceledException("no longer wanted");
        }
    }

    // The playing time of frames [from, to), each counted as a browser shows it (10 ms or less is 100),
    // so the merged frame lasts as long as those it stands for.
    private static int Merged(List<Part> parts, int from, int to)
    {
        int sum = 0;
        for (int j = from; j < to; j++)
        {
            sum += parts[j].DelayMs <= 10 ? 100 : parts[j].DelayMs;
        }
        return sum;
    }

    // Walks the blocks: the screen descriptor, then extensions and images up to the trailer. A file cut
    // short or followed by junk ends where it stops making sense; false only when the header is unreadable.
    private static bool Walk(byte[] f, List<Part> parts, out int w, out int h, out int bg, out int globalAt, out int globalSize)
    {
        w = h = bg = globalSize = 0;
        globalAt = -1;
        if (!IsGif(f) || f.Length < 13)
        {
            return false;
        }
        w = f[6] | f[7] << 8;
        h = f[8] | f[9] << 8;
        bg = f[11];
        int p = 13;
        if ((f[10] & 0x80) != 0)
        {
            globalAt = p;
            globalSize = 2 << (f[10] & 7);
            p += globalSize * 3;
        }
        int delay = 0, dispose = 0, trans = -1;
        while (p < f.Length && f[p] != 0x3B)
        {
            if (f[p] == 0x21 && p + 1 < f.Length)
            {
                // A graphic control extension sets timing, disposal and transparency of the next image.
                if (f[p + 1] == 0xF9 && p + 6 < f.Length && f[p + 2] >= 4)
                {
                    dispose = (f[p + 3] >> 2) & 7;
                    delay = (f[p + 4] | f[p + 5] << 8) * 10;
                    trans = (f[p + 3] & 1) != 0 ? f[p + 6] : -1;
                }
                else if (f[p + 1] == 0x01)
                {
                    delay = dispose = 0;
                    trans = -1;
                }
                p = SkipBlocks(f, p + 2);
            }
            else if (f[p] == 0x2C && p + 10 < f.Length)
            {
                var q = new Part
                {
                    X = f[p + 1] | f[p + 2] << 8, Y = f[p + 3] | f[p + 4] << 8,
                    W = f[p + 5] | f[p + 6] << 8, H = f[p + 7] | f[p + 8] << 8,
                    Interlaced = (f[p + 9] & 0x40) != 0, Table = -1,
                    DelayMs = delay, Dispose = dispose, Trans = trans
                };
                p += 10;
                if ((f[p - 1] & 0x80) != 0)
                {
                    q.Table = p;
                    q.TableSize = 2 << (f[p - 1] & 7);
                    p += q.TableSize * 3;
                }
                if (p >= f.Length)
                {
                    break;
                }
                q.Data = p;
                parts.Add(q);
                delay = dispose = 0;
                trans = -1;
                p = SkipBlocks(f, p + 1);
            }
            else
            {
                break;
            }
        }
        // A screen of size 0 (some encoders write it) takes the first image's extent, as viewers do.
        if ((w == 0 || h == 0) && parts.Count > 0)
        {
            w = parts[0].X + parts[0].W;
            h = parts[0].Y + parts[0].H;
        }
        return true;
    }

    // Past a chain of sub-blocks (length byte, data) and its 0 terminator.
    private static int SkipBlocks(byte[] f, int p)
    {
        while (p < f.Length && f[p] != 0)
        {
            p += f[p] + 1;
        }
        return Math.Min(f.Length, p + 1);
    }

    // A colour table into a 256-entry palette; entries past it stay black.
    private static void Palette(byte[] f, int at, int size, byte[] pal)
    {
        Array.Clear(pal, 0, pal.Length);
        if (at >= 0)
        {
            Buffer.BlockCopy(f, at, pal, 0, Math.Max(0, Math.Min(size * 3, f.Length - at)));
        }
    }

    // Decodes the LZW data at p (code size byte, then sub-blocks) into px; gives how many pixels came
    // out, so a frame cut short keeps what it has.
    private static int Lzw(byte[] f, int p, byte[] px, int want)
    {
        int min = f[p++];
        if (min < 1 || min > 11)
        {
            throw new InvalidDataException("the GIF's picture data is damaged (code size " + min + ")");
        }
        int clear = 1 << min, size = min + 1, next = clear + 2, prev = -1;
        var prefix = new short[4096];
        var suffix = new byte[4096];
        var stack = new byte[4097];
        for (int i = 0; i < clear; i++)
        {
            suffix[i] = (byte)i;
        }
        int n = 0, acc = 0, bits = 0, left = 0;
        while (n < want)
        {
            while (bits < size)
            {
                if (left == 0)
                {
                    // The next sub-block; the terminator or the end of the file ends the data.
                    if (p >= f.Length || f[p] == 0)
                    {
                        return n;
                    }
                    left = f[p++];
                }
                if (p >= f.Length)
                {
                    return n;
                }
                acc |= f[p++] << bits;
                bits += 8;
                left--;
            }
            int code = acc & ((1 << size) - 1);
            acc >>= size;
            bits -= size;
            if (code == clear)
            {
                size = min + 1;
                next = clear + 2;
                prev = -1;
                continue;
            }
            if (code == clear + 1)
            {
                break;
            }
            if (prev < 0 ? code >= clear : code > next)
            {
                throw new InvalidDataException("the GIF's picture data is damaged (code " + code + ")");
            }
            // The string is read backwards from its last code to its first byte c; a code not yet in
            // the table (KwKwK) is the previous string plus its own first byte.
            int sp = 0, c = code == next ? prev : code;
            while (c >= clear)
            {
                stack[sp++] = suffix[c];
                c = prefix[c];
            }
            stack[sp++] = (byte)c;
            while (sp > 0 && n < want)
            {
                px[n++] = stack[--sp];
            }
            if (code == next && n < want)
            {
                px[n++] = (byte)c;
            }
            if (prev >= 0 && next < 4096)
            {
                prefix[next] = (short)prev;
                suffix[next] = (byte)c;
                if (++next == 1 << size && size < 12)
                {
                    size++;
                }
            }
            prev = code;
        }
        return n;
    }

    // An interlaced image sends rows 0, 8, 16.. then 4, 12.. then 2, 6.. then 1, 3..
    private static readonly int[] PassStart = { 0, 4, 2, 1 }, PassStep = { 8, 8, 4, 2 };

    // Puts the first n decoded pixels of image q on the canvas: clipped to the screen, the transparent
    // index left out, interlaced rows put back in place.
    private static void Draw(byte[] canvas, int W, int H, Part q, byte[] pal, byte[] px, int n)
    {
        int pass = 0, row = 0;
        for (int r = 0, i = 0; r < q.H && i < n; r++)
        {
            int y = q.Y + r;
            if (q.Interlaced)
            {
                // The four passes hold q.H rows in all, so pass stays within 3.
                while (row >= q.H)
                {
                    row = PassStart[++pass];
                }
                y = q.Y + row;
                row += PassStep[pass];
            }
            int end = Math.Min(n, i + q.W);
            for (int x = q.X; i < end; i++, x++)
            {
                int v = px[i];
                if (v != q.Trans && x < W && y < H)
                {
                    int o = (y * W + x) * 3;
                    canvas[o] = pal[v * 3];
                    canvas[o + 1] = pal[v * 3 + 1];
                    canvas[o + 2] = pal[v * 3 + 2];
                }
            }
        }
    }

    private static void Fill(byte[] canvas, int W, int x0, int y0, int x1, int y1, byte[] rgb)
    {
        for (int y = y0; y < y1; y++)
        {
            for (int o = (y * W + x0) * 3, e = (y * W + x1) * 3; o < e; o += 3)
            {
                Buffer.BlockCopy(rgb, 0, canvas, o, 3);
            }
        }
    }

    // Copies a rectangle of the canvas out to a buffer (grown when needed), or back when restore is set.
    private static byte[] Rect(byte[] canvas, int W, int x0, int y0, int x1, int y1, byte[] buf, bool restore)
    {
        int rowBytes = (x1 - x0) * 3;
        if (!restore && (buf == null || buf.Length < rowBytes * (y1 - y0)))
        {
            buf = new byte[rowBytes * (y1 - y0)];
        }
        for (int y = y0, k = 0; y < y1; y++, k += rowBytes)
        {
            if (restore)
            {
                Buffer.BlockCopy(buf, k, canvas, (y * W + x0) * 3, rowBytes);
            }
            else
            {
                Buffer.BlockCopy(canvas, (y * W + x0) * 3, buf, k, rowBytes);
            }
        }
        return buf;
    }
}
