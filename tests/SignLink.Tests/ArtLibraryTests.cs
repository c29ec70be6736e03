using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SignLink.Pictures;
using SignLink.Presets;
using Xunit;

namespace SignLink.Tests;

public class ArtLibraryTests
{
    // The pieces embedded in the plug-in: groups in groups.tsv's order (Shapes before Moving, against the alphabet),
    // by name within a group; pixel art by its folder; a picture where a .png of the same name stands beside.
    [Fact]
    public void LibraryListsPiecesByGroupThenName()
    {
        List<Preset> items = ArtLibrary.Items;
        Assert.True(items.FindLastIndex(p => p.Category == "Shapes") < items.FindIndex(p => p.Category == "Moving"));
        Assert.All(items.GroupBy(p => p.Category),
            g => Assert.Equal(g.Select(p => p.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase), g.Select(p => p.Name)));
        Assert.All(items, p => Assert.Equal(p.Path.StartsWith("SignLink.Art.pixel/"), p.Pixel));
        Assert.All(items, p => Assert.Equal(p.ReadPicture != null,
            typeof(Plugin).Assembly.GetManifestResourceInfo(p.Path.Remove(p.Path.LastIndexOf('/') + 1) + p.Name + ".png") != null));
    }

    // A stack reads apart into its signs, and each piece's .fit gives the encoder's size and centre.
    [Fact]
    public void AStackReadsApartAndEachFitGivesSizeAndCentre()
    {
        Assert.True(ArtLibrary.Items.First(p => p.Kind == Preset.Kinds.Stack).Load().Texts.Length > 1);
        Assert.All(ArtLibrary.Items, p => Assert.True(p.Size(out _, out _) && p.Centre(out _, out _), p.Name));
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
