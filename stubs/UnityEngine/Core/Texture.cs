// Stand-in for UnityEngine's Texture, Texture2D and Font: textures hold real pixels, nothing is uploaded or drawn.
using System;

namespace UnityEngine;

public class Texture : Object
{
    public virtual int width { get; set; }
    public virtual int height { get; set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
}

public sealed class Texture2D : Texture
{
    static Texture2D white;
    int w, h;
    bool mips;

    // One Color32 per texel, row 0 at the bottom (Unity's order); every supported format is 8 bits per channel.
    Color32[] texels;

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
    {
    }

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Reinitialize(width, height, textureFormat, mipChain);

    /// <summary>
    /// linear is ignored here and nothing records it; in Unity it marks the texels as linear rather
    /// than sRGB data.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain)
    {
    }

    public override int width
    {
        get => w;
        set => throw new UnityException("Can't set width of a Texture2D; use Reinitialize");
    }

    public override int height
    {
        get => h;
        set => throw new UnityException("Can't set height of a Texture2D; use Reinitialize");
    }

    public TextureFormat format { get; private set; }
    public bool isReadable { get; private set; } = true;
    public int mipmapCount => mips ? (int)Math.Floor(Math.Log(Math.Max(w, h), 2)) + 1 : 1;

    // Unity's 4x4 white texture, made again if something destroyed it.
    public static Texture2D whiteTexture
    {
        get
        {
            if (!white)
            {
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite", hideFlags = HideFlags.HideAndDontSave };
                white.Fill(new Color32(255, 255, 255, 255));
            }
            return white;
        }
    }

    // New size and format; the old pixels are gone (cleared to transparent black). The image decoder uses this too.
    public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
    {
        if (width <= 0 || height <= 0 || !Supported(format))
        {
            throw new UnityException($"Texture2D: size {width}x{height} or format {format} is not supported");
        }
        w = width;
        h = height;
        this.format = format;
        mips = hasMipMap;
        texels = new Color32[w * h];
        isReadable = true;
        return true;
    }

    public bool Reinitialize(int width, int height) => Reinitialize(width, height, format, mips);
    public bool Resize(int width, int height) => Reinitialize(width, height);
    public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) => Reinitialize(width, height, format, hasMipMap);

    static bool Supported(TextureFormat f) => BytesPerPixel(f) > 0;

    static int BytesPerPixel(TextureFormat f) => f switch
    {
        TextureFormat.Alpha8 => 1,
        TextureFormat.RGB24 => 3,
        TextureFormat.RGBA32 or TextureFormat.ARGB32 or TextureFormat.BGRA32 => 4,
        _ => 0,
    };

    void Fill(Color32 c)
    {
        for (int i = 0; i < texels.Length; i++) texels[i] = c;
    }

    void CheckReadable()
    {
        if (!isReadable)
        {
            throw new UnityException("Texture '" + name + "' is not readable, the memory for it is not accessible from scripts.");
        }
    }

    // What a texel reads back as once stored in this format.
    Color32 Stored(Color32 c) => format switch
    {
        TextureFormat.RGB24 => new Color32(c.r, c.g, c.b, 255),
        TextureFormat.Alpha8 => new Color32(255, 255, 255, c.a),
        _ => c,
    };

    public void SetPixel(int x, int y, Color color)
    {
        CheckReadable();
        if (x >= 0 && y >= 0 && x < w && y < h)
        {
            texels[y * w + x] = Stored(color);
        }
    }

    public Color32[] GetPixels32()
    {
        CheckReadable();
        return (Color32[])texels.Clone();
    }

    public void SetPixels(Color[] colors) => SetPixels(0, 0, w, h, colors);

    public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
    {
        CheckReadable();
        if (colors == null || colors.Length < blockWidth * blockHeight || x < 0 || y < 0 || x + blockWidth > w || y + blockHeight > h)
        {
            throw new ArgumentException("Texture2D.SetPixels: array or block does not fit the texture");
        }
        for (int j = 0; j < blockHeight; j++)
        {
            for (int i = 0; i < blockWidth; i++) texels[(y + j) * w + x + i] = Stored(colors[j * blockWidth + i]);
        }
    }

    public void SetPixels32(Color32[] colors)
    {
        CheckReadable();
        if (colors == null || colors.Length < texels.Length)
        {
            throw new ArgumentException("Texture2D.SetPixels32: array size is too small");
        }
        for (int i = 0; i < texels.Length; i++) texels[i] = Stored(colors[i]);
    }

    // Level 0 in the byte layout of the format, followed by the smaller mip levels when the texture has them.
    public byte[] GetRawTextureData()
    {
        CheckReadable();
        int bpp = BytesPerPixel(format);
        int total = 0;
        // The smaller levels are box-filtered afresh from level 0 on every call, so they follow
        // SetPixel changes even without Apply, whereas Unity returns the mip data last built by
        // Apply.
        for (int lw = w, lh = h, l = 0; l < mipmapCount; l++, lw = Math.Max(1, lw / 2), lh = Math.Max(1, lh / 2)) total += lw * lh * bpp;
        var data = new byte[total];
        Color32[] level = texels;
        int levelW = w, levelH = h, at = 0;
        for (int l = 0; l < mipmapCount; l++)
        {
            foreach (Color32 c in level)
            {
                Write(c, data, at);
                at += bpp;
            }
            (level, levelW, levelH) = Half(level, levelW, levelH);
        }
        return data;
    }

    static (Color32[], int, int) Half(Color32[] src, int sw, int sh)
    {
        int dw = Math.Max(1, sw / 2), dh = Math.Max(1, sh / 2);
        var dst = new Color32[dw * dh];
        for (int y = 0; y < dh; y++)
        {
            for (int x = 0; x < dw; x++)
            {
                int r = 0, g = 0, b = 0, a = 0, n = 0;
                for (int j = 0; j < 2; j++)
                {
                    for (int i = 0; i < 2; i++)
                    {
                        int sx = Math.Min(sw - 1, x * 2 + i), sy = Math.Min(sh - 1, y * 2 + j);
                        Color32 c = src[sy * sw + sx];
                        r += c.r;
                        g += c.g;
                        b += c.b;
                        a += c.a;
                        n++;
                    }
                }
                dst[y * dw + x] = new Color32((byte)(r / n), (byte)(g / n), (byte)(b / n), (byte)(a / n));
            }
        }
        return (dst, dw, dh);
    }

    void Write(Color32 c, byte[] d, int i)
    {
        switch (format)
        {
            case TextureFormat.Alpha8: d[i] = c.a; break;
            case TextureFormat.RGB24: d[i] = c.r; d[i + 1] = c.g; d[i + 2] = c.b; break;
            case TextureFormat.RGBA32: d[i] = c.r; d[i + 1] = c.g; d[i + 2] = c.b; d[i + 3] = c.a; break;
            case TextureFormat.ARGB32: d[i] = c.a; d[i + 1] = c.r; d[i + 2] = c.g; d[i + 3] = c.b; break;
            case TextureFormat.BGRA32: d[i] = c.b; d[i + 1] = c.g; d[i + 2] = c.r; d[i + 3] = c.a; break;
        }
    }

    Color32 Read(byte[] d, int i) => format switch
    {
        TextureFormat.Alpha8 => new Color32(255, 255, 255, d[i]),
        TextureFormat.RGB24 => new Color32(d[i], d[i + 1], d[i + 2], 255),
        TextureFormat.ARGB32 => new Color32(d[i + 1], d[i + 2], d[i + 3], d[i]),
        TextureFormat.BGRA32 => new Color32(d[i + 2], d[i + 1], d[i], d[i + 3]),
        _ => new Color32(d[i], d[i + 1], d[i + 2], d[i + 3]),
    };

    // Reads level 0 from bytes in the format's layout; mip levels after it are ignored (made again by Apply).
    public void LoadRawTextureData(byte[] data)
    {
        int bpp = BytesPerPixel(format);
        if (data == null || data.Length < w * h * bpp)
        {
            throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
        }
        for (int i = 0; i < texels.Length; i++) texels[i] = Read(data, i * bpp);
        isReadable = true;
    }

    // Nothing to upload; makeNoLongerReadable does take away script access, as in Unity.
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
    {
        // updateMipmaps is ignored, because GetRawTextureData rebuilds the mip levels each time
        // anyway.
        if (makeNoLongerReadable)
        {
            isReadable = false;
        }
    }
}

public sealed class Font : Object
{
    public Font()
    {
    }

    public Font(string name)
    {
        this.name = name;
    }
}

public enum TextureFormat
{
    Alpha8 = 1,
    RGB24 = 3,
    RGBA32 = 4,
    ARGB32 = 5,
    BGRA32 = 14,
}

public enum FilterMode
{
    Point,
    Bilinear,
    Trilinear,
}

public enum TextureWrapMode
{
    Repeat,
    Clamp,
    Mirror,
    MirrorOnce,
}
