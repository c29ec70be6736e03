using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using SignLink.Pictures;
using SignLink.Presets;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SignLink.Tests;

// Art pieces, pictures, moving GIFs and text put on signs: the Content tab's three sources (Art, Picture, Text),
// driven as a player drives the window.
public class ContentTests
{
    // The window opened on sign 2 (PageUp, look at it, E), with the Content tab's page of this source shown.
    internal static void Open(HostWorld world, string source, int sign = 1)
    {
        world.Key(KeyCode.PageUp);
        world.Player.LookAt(world.Signs[sign].transform.position);
        world.Frames(1);
        world.Key(KeyCode.E);
        world.Click("2 Content");
        world.Click(source);
    }

    // Frames run until an enabled control answers (the window's own work runs on worker threads); its number.
    private static int Wait(HostWorld world, Func<GuiDriver.Control, bool> want, string what)
    {
        int at = 0;
        world.Until(() => (at = GuiDriver.Controls.ToList().FindIndex(c => c.Enabled && want(c)) + 1) > 0, "no " + what + " on the screen");
        return at;
    }

    internal static void Press(HostWorld world, Func<GuiDriver.Control, bool> want, string what)
    {
        Assert.True(GuiDriver.Press(Wait(world, want, what)));
        world.Frames(3);
    }

    private static void Press(HostWorld world, string text) => Press(world, c => c.Text == text, text);

    // From the Content page on: Next, then the verb button on Place, until the sign's text changes.
    private static string Put(HostWorld world, Sign sign)
    {
        string before = sign.GetText();
        Press(world, "Next ▸");
        Press(world, c => c.Kind == GuiDriver.Kind.Button && c.Text.StartsWith("Update"), "the verb button");
        world.Until(() => sign.GetText() != before, "the sign's text changed");
        return sign.GetText();
    }

    // A picture file picked on the Picture page, once its row shows the size its header gave: a GIF's row
    // reads "two.gif   moving" before that, and a press on it is lost when the header job renames the row.
    internal static void Pick(HostWorld world, string file, bool open = true)
    {
        if (open) Open(world, "Picture");
        Press(world, c => c.Kind == GuiDriver.Kind.Toggle && c.Text.StartsWith(file + "   ") && c.Text.Contains(" x "), file);
    }

    // The images folder under a world's folder, made if it is not there yet.
    internal static string Images(string folder)
    {
        string images = Path.Combine(folder, "GameData", "SignLink", "images");
        Directory.CreateDirectory(images);
        return images;
    }

    // An RGBA PNG (no filter, one zlib stream).
    internal static byte[] Png(int w, int h, Func<int, int, uint> rgba)
    {
        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            for (int y = 0; y < h; y++)
            {
                z.WriteByte(0);
                for (int x = 0; x < w; x++)
                {
                    uint p = rgba(x, y);
                    z.Write(new[] { (byte)(p >> 24), (byte)(p >> 16), (byte)(p >> 8), (byte)p });
                }
            }
        var o = new MemoryStream();
        o.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        void Chunk(string type, byte[] data)
        {
            byte[] t = Encoding.ASCII.GetBytes(type);
            o.Write(Be(data.Length));
            o.Write(t);
            o.Write(data);
            o.Write(Be((int)Crc(t.Concat(data).ToArray())));
        }
        Chunk("IHDR", Be(w).Concat(Be(h)).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray());
        Chunk("IDAT", raw.ToArray());
        Chunk("IEND", Array.Empty<byte>());
        return o.ToArray();
    }

    private static byte[] Be(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

    private static uint Crc(byte[] data)
    {
        uint c = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            c ^= b;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        return ~c;
    }

    // An 8 x 8 GIF, each frame its colour indices top row first, 10 cs apart.
    private static byte[] Gif(byte[][] frames) =>
        GifDecoderTests.Gif(8, 8, frames.Select(px => new GifDecoderTests.Frame { W = 8, H = 8, DelayCs = 10, Pixels = px }).ToArray());

    private static int Count(string text, string part)
    {
        int n = 0;
        for (int i = text.IndexOf(part, StringComparison.Ordinal); i >= 0; i = text.IndexOf(part, i + part.Length, StringComparison.Ordinal)) n++;
        return n;
    }

    // Picture import: an 8x8 PNG (left half red, bottom right blue, top right see-through) becomes glyphs in its
    // colours; with PNG transparency off the see-through pixels are drawn too, and a picture lit by the scene has
    // no glow.
    [Fact]
    public void PngBecomesGlyphsInItsColours()
    {
        using var world = new HostWorld(folder => File.WriteAllBytes(Path.Combine(Images(folder), "small.png"),
            Png(8, 8, (x, y) => x < 4 ? 0xFF0000FFu : y >= 4 ? 0x0000FFFFu : 0x00FF0000u)));
        Pick(world, "small.png");
        Wait(world, c => c.Text == "Next ▸", "Next");
        string text = Put(world, world.Signs[1]);
        Assert.Contains("<#f00>", text);
        Assert.Contains("<#00f>", text);
        Assert.DoesNotContain("<#0f0>", text);
        Assert.Equal(48, Count(text, "■"));
        Assert.StartsWith("pic|", SignLink.Signs.SignMarks.Source(world.Signs[1]));

        PluginConfig.PngTransparency.Value = false;
        Open(world, "Picture", 2);
        Pick(world, "small.png", false);
        Press(world, "Lit by the scene");
        Wait(world, c => c.Text == "Next ▸", "Next");
        text = Put(world, world.Signs[2]);
        Assert.Equal(64, Count(text, "■"));
        Assert.False(SignGlow.IsGlowing(text));
        var recipe = SignLink.Signs.SignRecipe.Parse(SignLink.Signs.SignMarks.Source(world.Signs[2]));
        Assert.False(recipe.Transparent || recipe.Glow);
    }

    // Picture import: a picture of more pixels than one sign takes is split over a stack of signs.
    [Fact]
    public void LargePictureIsSplitOverAStack()
    {
        using var world = new HostWorld(folder => File.WriteAllBytes(Path.Combine(Images(folder), "large.png"),
            Png(240, 240, (x, y) => (uint)(x << 24 | y << 16 | 0x80FF))));
        Pick(world, "large.png");
        Press(world, "Native: 240 px");
        Wait(world, c => c.Text == "2, stacked", "a stack of 2");
        // the grid the page plans, e.g. "213 x 213, from 240 x 240 (1.1 to one)"
        string[] grid = GuiDriver.Controls[Wait(world, c => c.Text.Contains(", from 240 x 240"), "the grid") - 1].Text.Split(' ');
        Put(world, world.Signs[1]);
        List<Sign> pictures = Object.FindObjectsByType<Sign>(FindObjectsSortMode.None)
            .Where(s => s.GetText().Contains("■")).ToList();
        Assert.Equal(2, pictures.Count);
        Assert.Equal(int.Parse(grid[0]) * int.Parse(grid[2].TrimEnd(',')), pictures.Sum(s => Count(s.GetText(), "■")));
        Assert.Contains(world.Signs[1], pictures);
        // a decoded picture is halved until it is under 4,000,000 pixels: 4,000 x 3,000 once, to 2,000 x 1,500
        Assert.Equal(1, RawPixels.Halvings(4000, 3000, 4000000L));
    }

    // Moving GIF: one put with Moving ticked plays as a screen over the sign.
    [Fact]
    public void MovingGifPlaysAsAScreen()
    {
        byte[][] frames = Enumerable.Range(0, 4).Select(f => Enumerable.Range(0, 64).Select(i => (byte)((i % 8 / 2 + f) % 4)).ToArray()).ToArray();
        using var world = new HostWorld(folder => File.WriteAllBytes(Path.Combine(Images(folder), "moving.gif"), Gif(frames)));
        Pick(world, "moving.gif");
        Wait(world, c => c.Text == "Next ▸", "Next");
        int moving = Wait(world, c => c.Text == "Moving", "Moving");
        if (GuiDriver.Controls[moving - 2].Value == 0) Press(world, "Moving");
        Wait(world, c => c.Text == "4 frames, all of them move.", "the frame count");
        Sign sign = world.Signs[1];
        Put(world, sign);
        // A put that waited for its import (the count not done at the press) lands before the window has read
        // the sign back, and the window's veil keeps the new screen hidden until it has.
        UnityEngine.UI.RawImage image = null;
        world.Until(() => (image = sign.m_textWidget.GetComponentInChildren<UnityEngine.UI.RawImage>()) != null, "the screen shown");
        Assert.True(Plugin.Screens.Plays(sign));
        Assert.False(sign.m_textWidget.enabled);
        var screen = (Texture2D)image.texture;
        byte[] shown = screen.GetRawTextureData();
        world.Frames(5);
        Assert.NotEqual(shown, screen.GetRawTextureData());
    }

    // Text with templates: each template inserted into the text (the QR's modules as glyphs), undo and redo,
    // glowing, put.
    [Fact]
    public void TemplatesAreInsertedUndoneRedoneAndPut()
    {
        using var world = new HostWorld();
        Open(world, "Text");
        foreach (string template in new[] { "Block", "Label", "Symbol", "Pattern", "QR" })
        {
            Press(world, c => c.Kind == GuiDriver.Kind.Toggle && c.Text == template, template);
            if (template == "QR")
            {
                int label = Wait(world, c => c.Text == "Link or text", "the link field");
                Assert.True(GuiDriver.Type(label + 1, "https://example.org"));
                world.Frames(3);
            }
            Press(world, "Insert");
        }
        int area = Wait(world, c => c.Kind == GuiDriver.Kind.Area, "the text");
        string all = GuiDriver.Controls[area - 1].Text;
        int dark = Snippets.Qr(QrCode.Encode("https://example.org", QrCode.Ecc.M).Modules, 1, 0, 0xFFFFFF).Count - 1;
        Assert.Equal(dark, Count(all, "<#000>■"));
        Assert.Equal(16, Count(all, "█"));
        Assert.Contains("Skål", all);
        Assert.Contains("★", all);

        Press(world, "Undo");
        Assert.DoesNotContain("<#000>", GuiDriver.Controls[area - 1].Text);
        Press(world, "Redo");
        Assert.Equal(all, GuiDriver.Controls[area - 1].Text);
        Press(world, "Glowing");
        string put = Put(world, world.Signs[1]);
        Assert.True(SignGlow.IsGlowing(put));
        Assert.Equal(dark, Count(put, "<#000>■"));
        Assert.StartsWith("text", SignLink.Signs.SignMarks.Source(world.Signs[1]));
    }

    // Text with templates: the too-long check weighs the pattern's glyph and Colour B opacity, which its
    // description leaves out (16 x 16 chessboard, about 16.9 k characters, 17.4 k with ■, 17.2 k at 50 %, with
    // 17.05 k left).
    [Fact]
    public void PatternTooLongWeighsGlyphAndColourBOpacity()
    {
        using var world = new HostWorld();
        Open(world, "Text");
        Press(world, c => c.Kind == GuiDriver.Kind.Toggle && c.Text == "Pattern", "Pattern");
        List<int> sliders = Enumerable.Range(1, GuiDriver.Controls.Count).Where(n => GuiDriver.Controls[n - 1].Kind == GuiDriver.Kind.Slider).ToList();
        Assert.True(GuiDriver.Slide(sliders[0], 16) && GuiDriver.Slide(sliders[1], 16));
        world.Frames(3);
        Assert.True(GuiDriver.Type(Wait(world, c => c.Kind == GuiDriver.Kind.Area, "the text"), new string('x', 32950)));
        world.Frames(3);
        Wait(world, c => c.Text == "Insert", "Insert");
        Press(world, "■");
        Wait(world, c => c.Text.StartsWith("Too long"), "the too-long line for ■");
        Press(world, "█");
        Wait(world, c => c.Text == "Insert", "Insert");
        Assert.True(GuiDriver.Slide(sliders[^1], 50));
        world.Frames(3);
        Wait(world, c => c.Text.StartsWith("Too long"), "the too-long line");
    }

    // Files that cannot go on a sign say why on the page, and Next stays off: one that does not decode, one
    // with nothing drawn.
    [Fact]
    public void UnusablePicturesSayWhy()
    {
        byte[] png = Png(4, 4, (x, y) => 0u);
        using var world = new HostWorld(folder =>
        {
            File.WriteAllBytes(Path.Combine(Images(folder), "broken.png"), png.Take(40).ToArray());
            File.WriteAllBytes(Path.Combine(Images(folder), "clear.png"), png);
        });
        Pick(world, "broken.png");
        Wait(world, c => c.Text == "cannot read: not a PNG, JPG or GIF picture", "the read error");
        Assert.False(GuiDriver.Controls.Single(c => c.Text == "Next ▸").Enabled);
        world.Click("Browse pictures");
        Pick(world, "clear.png", false);
        Wait(world, c => c.Text == "the picture is fully transparent: nothing to put on a sign", "the empty picture");
        Assert.False(GuiDriver.Controls.Single(c => c.Text == "Next ▸").Enabled);
        Assert.Equal("Sign 2", world.Signs[1].GetText());
    }

    // Moving GIF: one put with Moving unticked stays a still; a moving one whose file is gone stays a still after
    // a restart, and plays once the file is back (looked for again every minute).
    [Fact]
    public void GifStaysStillWithoutMovingOrItsFile()
    {
        byte[][] frames = { Enumerable.Repeat((byte)0, 64).ToArray(), Enumerable.Repeat((byte)2, 64).ToArray() };
        string gif = null;
        using var world = new HostWorld(folder => File.WriteAllBytes(gif = Path.Combine(Images(folder), "two.gif"), Gif(frames)));
        Pick(world, "two.gif");
        Press(world, "Moving");
        Wait(world, c => c.Text == "Next ▸", "Next");
        Put(world, world.Signs[1]);
        Assert.False(Plugin.Screens.Plays(world.Signs[1]));
        Assert.False(PluginConfig.MovingGifs.Value);

        PluginConfig.MovingGifs.Value = true;
        Open(world, "Picture", 2);
        Pick(world, "two.gif", false);
        Wait(world, c => c.Text == "2 frames, all of them move.", "the frame count");
        Put(world, world.Signs[2]);
        Assert.True(Plugin.Screens.Plays(world.Signs[2]));
        byte[] kept = File.ReadAllBytes(gif);
        File.Delete(gif);
        world.Restart();
        world.Frames(30 * 10);
        Assert.False(Plugin.Screens.Plays(world.Signs[2]));
        File.WriteAllBytes(gif, kept);
        world.Frames(30 * 60);
        world.Until(() => Plugin.Screens.Plays(world.Signs[2]), "the GIF playing again");
        Assert.False(Plugin.Screens.Plays(world.Signs[1]));
    }

    // Art library: a one-sign piece put with each light: as made, glowing, lit by the scene.
    [Fact]
    public void ArtPieceIsPutWithEachLight()
    {
        using var world = new HostWorld();
        Preset piece = ArtLibrary.Items.First(p => p.Kind == Preset.Kinds.Text);
        string made = piece.ReadText();
        string[] lights = { "As made", "Glowing", "Lit by the scene" };
        for (int i = 0; i < 3; i++)
        {
            Open(world, "Art", i);
            if (!GuiDriver.Controls.Any(c => c.Text.StartsWith(piece.Name + "   (")))
                Press(world, c => c.Kind == GuiDriver.Kind.Button && c.Text.Contains(" " + piece.Category + " "), piece.Category);
            Press(world, c => c.Kind == GuiDriver.Kind.Toggle && c.Text.StartsWith(piece.Name + "   ("), piece.Name);
            Press(world, lights[i]);
            string put = Put(world, world.Signs[i]);
            if (i == 0) Assert.Equal(made, put);
            Assert.Equal(Count(made, "■"), Count(put, "■"));
            Assert.Equal(i == 1 || i == 0 && SignGlow.IsGlowing(made), SignGlow.IsGlowing(put));
            Assert.Equal("art|" + (GlowMode)i + "|" + piece.Path, SignLink.Signs.SignMarks.Source(world.Signs[i]));
        }
    }
}
