using System.IO;

namespace SignLink.Pictures;

/// <summary>
/// Reads an image's size from the start of the file, without decoding it.
///
/// PNG and GIF say what their size is in the first 24 bytes. A JPEG does not — the size is in a
/// frame header somewhere after whatever metadata precedes it — so the stream is walked, segment
/// by segment, without reading any pixels.
/// </summary>
internal static class ImageHeader
{
    public static bool ImageSize(string path, out int w, out int h)
    {
        using (FileStream f = File.OpenRead(path))
        {
            int orientation;
            bool ok = Read(f, out w, out h, out orientation);
            // EXIF orientations 5 to 8 turn the picture a quarter, so the displayed width is the
            // stored height; a 640x480 frame with orientation 6 reports 480x640.
            if (ok && orientation >= 5) Swap(ref w, ref h);
            return ok;
        }
    }

    /// <summary>
    /// The pixel size of an image held in memory, and its EXIF orientation — the same
    /// questions <see cref="ImageSize"/> answers by reading the file.
    /// </summary>
    public static bool Size(byte[] data, out int w, out int h, out int orientation)
    {
        using (var m = new MemoryStream(data, false))
        {
            // Unlike ImageSize, the size is left as stored and the orientation handed back, so the
            // caller turns the pixels with Orient and the swapped size.
            return Read(m, out w, out h, out orientation);
        }
    }

    private static void Swap(ref int a, ref int b) { int t = a; a = b; b = t; }

    private static bool Read(Stream f, out int w, out int h, out int orientation)
    {
        w = h = 0;
        orientation = 1;
        byte[] b = new byte[24];
        // Every format checked needs 24 bytes, so a shorter file is rejected before any index is
        // read.
        if (f.Read(b, 0, 24) < 24) return false;

        if (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47)
        {
            // width and height, big-endian, in the IHDR chunk that always comes first
            if (b[12] != 0x49 || b[13] != 0x48 || b[14] != 0x44 || b[15] != 0x52) return false;
            // Bytes 16 to 23 follow the 8-byte signature, the 4-byte chunk length and the 4-byte
            // "IHDR" type.
            w = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
            h = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
            return w > 0 && h > 0;
        }
        if (b[0] == 'G' && b[1] == 'I' && b[2] == 'F')
        {
            // "GIF87a" / "GIF89a", then width and height, little-endian
            w = b[6] | (b[7] << 8);
            h = b[8] | (b[9] << 8);
            return w > 0 && h > 0;
        }
        // Only the JPEG start-of-image marker is tested; anything else is not a size this reader
        // knows.
        if (b[0] != 0xFF || b[1] != 0xD8) return false;     // not a JPEG either

        // The orientation of a JPEG is in EXIF — an APP1 segment, which comes before the frame
        // header.
        f.Position = 2;
        int sof;
        byte[] app1 = App1(f, out sof);
        if (app1 != null)
        {
            int o = ExifOrientation(app1);
            if (o > 0) orientation = o;
        }
        // An EXIF orientation found without a frame header still leaves the size unknown, so the
        // read fails.
        if (sof < 0) return false;
        f.Position = sof;
        if (f.Read(b, 0, 5) < 5) return false;
        // After the frame marker come the 2-byte length, then 1 byte of sample precision, then
        // height before width.
        h = (b[1] << 8) | b[2];
        w = (b[3] << 8) | b[4];
        return w > 0 && h > 0;
    }

    // ---- EXIF ------------------------------------------------------------

    /// <summary>
    /// The raw bytes of a JPEG's EXIF, if it has any, and the position of its frame header —
    /// the one place its pixel size is written. EXIF sits before that, so both are found in the
    /// same walk; a file with none still says where its size is.
    /// </summary>
    private static byte[] App1(Stream f, out int sof)
    {
        sof = -1;
        byte[] exif = null;

        byte[] s = new byte[2];
        while (true)
        {
            int x = f.ReadByte();
            if (x < 0) return exif;
            if (x != 0xFF) continue;
            int m = f.ReadByte();
            while (m == 0xFF) m = f.ReadByte();                  // extra fill bytes before a marker
            if (m < 0) return exif;
            // These markers carry no length field, so there are no bytes to skip after them.
            if (m == 0xD8 || m == 0x01 || (m >= 0xD0 && m <= 0xD7)) continue;
            // Past start of scan come entropy-coded bytes, where a frame header is no longer
            // looked for.
            if (m == 0xD9 || m == 0xDA) return exif;             // end of image, start of scan

            if (f.Read(s, 0, 2) < 2) return exif;
            int len = (s[0] << 8) | s[1];
            // Only the first APP1 is kept; a second one, such as XMP, does not replace it. Below
            // 16 bytes it cannot hold the EXIF header and one directory.
            if (m == 0xE1 && len >= 16 && exif == null)
            {
                byte[] data = new byte[len - 2];
                // A segment cut short by the end of the stream gives no EXIF at all, even if an
                // earlier check passed.
                if (!ReadFully(f, data)) return null;
                if (data.Length >= 6 && data[0] == 'E' && data[1] == 'x' && data[2] == 'i' && data[3] == 'f')
                    exif = data;
                continue;
            }
            // C0 to CF are frame headers except C4 (Huffman tables), C8 (reserved) and CC
            // (arithmetic conditioning).
            if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
            {
                // The position is just past the length field, where precision, height and width
                // begin.
                sof = (int)f.Position;
                return exif;
            }
            if (len < 2) return exif;
            // The length counts its own two bytes, which are already read.
            f.Position += len - 2;
        }
    }

    /// <summary>
    /// The picture inside a JPEG's EXIF, as it comes out of the file: the JPEG thumbnail stored
    /// with it.
    /// </summary>
    public static bool Thumbnail(byte[] jpeg, out byte[] thumb)
    {
        thumb = null;
        if (jpeg == null || jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8) return false;

        byte[] app1;
        using (var f = new MemoryStream(jpeg, false))
        {
            f.Position = 2;
            app1 = App1(f, out _);
        }
        if (app1 == null || app1.Length < 14) return false;
        if (app1[0] != 'E' || app1[1] != 'x' || app1[2] != 'i' || app1[3] != 'f') return false;

        bool le = app1[6] == 0x49 && app1[7] == 0x49;
        if (!le && !(app1[6] == 0x4D && app1[7] == 0x4D)) return false;

        // Offsets are from the TIFF header, which starts 6 bytes in after "Exif\0\0"; out-of-range
        // reads give -1 instead of throwing.
        int U16(long p) { return (p < 0 || p + 1 >= app1.Length) ? -1 : (le ? app1[p] | app1[p + 1] << 8 : app1[p] << 8 | app1[p + 1]); }
        long U32(long p) { return (p < 0 || p + 3 >= app1.Length) ? -1L : (le ? (uint)(app1[p] | app1[p + 1] << 8 | app1[p + 2] << 16 | app1[p + 3] << 24) : (uint)(app1[p] << 24 | app1[p + 1] << 16 | app1[p + 2] << 8 | app1[p + 3])); }

        long ifd0 = U32(10);
        if (ifd0 < 0) return false;
        int n0 = U16(6 + ifd0);
        // The 512-entry cap stops a corrupt count from sending the walk far past the data.
        if (n0 < 0 || n0 > 512) return false;
        // The link to the next directory (IFD1, the thumbnail's) follows the IFD0 entries at 12
        // bytes each; 0 means there is none.
        long ifd1 = U32(6 + ifd0 + 2 + n0 * 12L);
        if (ifd1 <= 0) return false;
        int n1 = U16(6 + ifd1);
        if (n1 < 0 || n1 > 512) return false;

        long off = -1, len = -1;
        // Without a Compression tag the thumbnail is taken to be JPEG.
        int compression = 6;                    // 6 = old style JPEG; 1 = strips, which make no file
        for (int i = 0; i < n1; i++)
        {
            long at = 6 + ifd1 + 2 + i * 12L;
            int tag = U16(at);
            if (tag < 0) return false;
            // 0x201 and 0x202 are the thumbnail's JPEG offset and byte length, kept in the entry's
            // value field 8 bytes in.
            if (tag == 0x201) off = U32(at + 8);
            else if (tag == 0x202) len = U32(at + 8);
            else if (tag == 0x103) compression = U16(at + 8);
        }
        // The bounds check keeps BlockCopy inside app1, and the 4,000,000 cap keeps the int casts
        // below in range.
        if (compression != 6 || off < 0 || len <= 4 || len > 4_000_000 || 6 + off + len > app1.Length) return false;

        thumb = new byte[len];
        System.Buffer.BlockCopy(app1, (int)(6 + off), thumb, 0, (int)len);
        // The first two bytes must be a JPEG start-of-image marker, or the bytes are not handed
        // out as one.
        return thumb[0] == 0xFF && thumb[1] == 0xD8;        // and it is a JPEG
    }

    private static bool ReadFully(Stream f, byte[] buf)
    {
        int got = 0;
        while (got < buf.Length)
        {
            int n = f.Read(buf, got, buf.Length - got);
            if (n <= 0) return false;
            got += n;
        }
        return true;
    }

    /// <summary>
    /// The orientation of a JPEG's EXIF data, as the displayed picture needs it: 1 — good as it
    /// is — to 8; 0 if there is no EXIF, or none of its orientation.
    /// </summary>
    private static int ExifOrientation(byte[] a)
    {
        // "Exif\0\0", then the TIFF header: its byte order, and the offset of the first directory.
        if (a.Length < 14 || a[0] != 'E' || a[1] != 'x' || a[2] != 'i' || a[3] != 'f' || a[4] != 0 || a[5] != 0) return 0;
        bool le;
        if (a[6] == 'I' && a[7] == 'I') le = true;
        else if (a[6] == 'M' && a[7] == 'M') le = false;
        else return 0;

        int U16(long p) { return (p < 0 || p + 1 >= a.Length) ? -1 : (le ? a[p] | a[p + 1] << 8 : a[p] << 8 | a[p + 1]); }
        long U32(long p) { return (p < 0 || p + 3 >= a.Length) ? -1L : (le ? (uint)(a[p] | (a[p + 1] << 8) | (a[p + 2] << 16) | (a[p + 3] << 24)) : (uint)((a[p] << 24) | (a[p + 1] << 16) | (a[p + 2] << 8) | a[p + 3])); }
        long ifd = U32(10);
        if (ifd < 0) return 0;
        long at = 6 + ifd;
        int n = U16(at);
        // Only IFD0 is searched, which is where the picture's own orientation is stored.
        for (int i = 0; i < n && i < 512; i++)
        {
            long e = at + 2 + i * 12L;
            int tag = U16(e);
            if (tag < 0) return 0;
            if (tag != 0x0112) continue;            // Orientation
            int o = U16(e + 8);
            // Values outside 1 to 8 read as no orientation, so the caller keeps its default of 1.
            return o >= 1 && o <= 8 ? o : 0;
        }
        return 0;
    }

    /// <summary>
    /// The picture turned and mirrored the way its EXIF orientation says it is to be shown.
    /// </summary>
    public static byte[] Orient(byte[] rgba, int w, int h, int orientation, out int W, out int H)
    {
        W = w; H = h;
        if (orientation < 2 || orientation > 8) return rgba;       // there is nothing to turn
        // W and H are the displayed size; w and h stay the decoded size, which s indexes.
        if (orientation >= 5) Swap(ref W, ref H);           // 5..8 turn a picture on its side
        byte[] o = new byte[rgba.Length];
        for (int y = 0; y < H; y++)
        {
            for (int x = 0; x < W; x++)
            {
                // the displayed pixel (x, y) came out of the decoded one (u, v)
                int u, v;
                switch (orientation)
                {
                    case 2: u = w - 1 - x; v = y; break;
                    case 3: u = w - 1 - x; v = h - 1 - y; break;
                    case 4: u = x; v = h - 1 - y; break;
                    // Orientation 5 is a transpose: the source row becomes the displayed column.
                    case 5: u = y; v = x; break;
                    case 6: u = y; v = h - 1 - x; break;
                    case 7: u = w - 1 - y; v = h - 1 - x; break;
                    default: u = w - 1 - y; v = x; break;      // 8
                }
                // Four bytes per pixel in rows; rgba must hold at least w*h*4 bytes.
                int s = (v * w + u) * 4, d = (y * W + x) * 4;
                o[d] = rgba[s]; o[d + 1] = rgba[s + 1]; o[d + 2] = rgba[s + 2]; o[d + 3] = rgba[s + 3];
            }
        }
        return o;
    }
}
