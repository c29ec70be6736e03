using System.IO;
using System.Linq;
using System.Reflection;
using SignLink.Pictures;
using SignLink.Presets;
using Xunit;

namespace SignLink.Tests;

public class ArtLibraryTests
{
    // The pieces embedded in the plug-in, in groups.tsv's group order and by name within a group.
    [Fact]
    public void LibraryListsEachPieceWithItsKindAndGroup()
    {
        var items = ArtLibrary.Items;
        Assert.Equal(new[] { "Flag Stack Shapes False", "Heart Text Shapes False", "Blink Anim Moving True" },
            items.Select(p => p.Name + " " + p.Kind + " " + p.Category + " " + p.Pixel));
        Assert.StartsWith("SignLink.Art.glyph/", items[0].Path);
        Assert.Equal(new[] { false, true, false }, items.Select(p => p.ReadPicture != null));
    }

    // One piece of each kind reads apart as a put takes it, and its .fit gives the encoder's size.
    [Fact]
    public void EachKindLoads()
    {
        var items = ArtLibrary.Items;
        Preset heart = items.Single(p => p.Name == "Heart"), flag = items.Single(p => p.Name == "Flag"), blink = items.Single(p => p.Name == "Blink");

        string[] one = heart.Load().Texts;
        Assert.True(TextReadback.Read(one, out int w, out int h, out _));
        Assert.Equal((8, 7), (w, h));
        Assert.True(heart.Size(out double sw, out double sh));
        Assert.True(heart.Centre(out double cx, out double cy));
        Assert.Equal((32.0, 28.0, 0.0, 0.0), (sw, sh, cx, cy));

        string[] signs = flag.Load().Texts;
        Assert.Equal(3, signs.Length);
        Assert.True(TextReadback.Read(signs, out w, out h, out _));
        Assert.Equal((12, 9), (w, h));

        Preset.Content clip = blink.Load();
        Assert.Equal(2, clip.Texts.Length);
        Assert.Equal(4f, clip.Fps);
        Assert.All(clip.Texts, f => Assert.StartsWith("<line-height", f));
    }

    // The start puts the stock pictures into the images folder and marks them; one the player deletes stays gone.
    [Fact]
    public void StockPicturesArePlacedOnce()
    {
        // Place runs once per process: the flag is cleared so this test does not hang on which world came first.
        FieldInfo done = typeof(StockPictures).GetField("done", BindingFlags.NonPublic | BindingFlags.Static);
        using var world = new HostWorld(_ => done.SetValue(null, false));
        string images = PictureFolder.Images;
        string marker = Path.Combine(images, ".signlink-stock");
        Assert.True(File.Exists(Path.Combine(images, "heart.png")) && File.Exists(Path.Combine(images, "blink.gif")));
        Assert.Equal(new[] { "blink.gif", "heart.png" }, File.ReadAllLines(marker).OrderBy(n => n));

        File.Delete(Path.Combine(images, "heart.png"));
        done.SetValue(null, false);
        StockPictures.Place(images);
        Assert.False(File.Exists(Path.Combine(images, "heart.png")));
        Assert.Equal(2, File.ReadAllLines(marker).Length);
    }
}
