// Stand-in for Unity's ImageConversion module: PNG/JPG (and a GIF's first frame) decoded by StbImageSharp into a Texture2D.
using System;
using StbImageSharp;

namespace UnityEngine;

public static class ImageConversion
{
    // Unity reads PNG and JPG; StbImageSharp also reads a GIF's first frame. Other formats it knows are turned down, as Unity does.
    private static bool Known(byte[] d)
        => d.Length > 8
           && ((d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
               || (d[0] == 0xFF && d[1] == 0xD8)
               || (d[0] == 'G' && d[1] == 'I' && d[2] == 'F' && d[3] == '8'));

    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
    {
        if (tex == null) throw new ArgumentNullException(nameof(tex));
        if (data == null || !Known(data)) return false;
        ImageResult image;
        try
        {
            image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
        }
        catch (Exception)
        {
            return false;   // broken or cut-off data: the texture keeps what it had
        }
        if (image?.Data == null || image.Width <= 0 || image.Height <= 0) return false;
        // StbImageSharp gives the top row first; Unity's raw data starts with the bottom row.
        int row = image.Width * 4;
        var raw = new byte[row * image.Height];
        for (int y = 0; y < image.Height; y++)
            Buffer.BlockCopy(image.Data, y * row, raw, (image.Height - 1 - y) * row, row);
        tex.Reinitialize(image.Width, image.Height, TextureFormat.RGBA32, false);
        tex.LoadRawTextureData(raw);
        tex.Apply(false, markNonReadable);
        return true;
    }
}
