using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SignLink.Tests;

// Highlights and previews: the ones the open window makes in the world (board outlines, content footprints, the
// local preview, the veil over the old text, the board double), gone again when it closes; thumbnails cached on disk.
public class PreviewTests
{
    // The live objects of this name, shown or not.
    static Transform[] Named(string name) => Resources.FindObjectsOfTypeAll<Transform>().Where(t => t.name == name).ToArray();

    static Transform[] Shown(string name) => Named(name).Where(t => t.gameObject.activeInHierarchy).ToArray();

    // The parts of the highlight hanging on this sign that show.
    static string[] Parts(Sign s) => s.GetComponentsInChildren<Transform>().Where(t => t.parent && t.parent.name == "SignLinkGhost")
        .Select(t => t.name).OrderBy(n => n).ToArray();

    // Window open with no sign: an outline on every board; a sign chosen: its board and its content's footprint.
    [Fact]
    public void OutlinesAndFootprintsShowWhileTheWindowIsOpen()
    {
        using var world = new HostWorld();
        world.Key(KeyCode.PageUp);
        Input.SetMouse(new Vector2(100, UnityEngine.Screen.height - 100));   // over the window: no hover outline
        world.Frames(2);
        foreach (Sign s in world.Signs)
            Assert.Equal(new[] { "board", "board", "board", "board" }, Parts(s));
        Transform top = world.Signs[0].GetComponentsInChildren<Transform>().Where(t => t.name == "board" && t.parent.name == "SignLinkGhost")
            .OrderBy(t => t.position.y).Last();
        Assert.Equal(1.75f, top.position.y, 3);   // the board's top edge, 0.5 m high about 1.5 m
        Assert.Equal(1.022f, top.lossyScale.x, 3);

        world.Player.LookAt(world.Signs[1].transform.position);
        world.Key(KeyCode.E);
        world.Frames(2);
        Assert.Empty(Parts(world.Signs[0]));
        Assert.Empty(Parts(world.Signs[2]));
        Assert.Contains("fill", Parts(world.Signs[1]));
        Transform fill = Shown("fill").Single();
        TMPro.TMP_Text text = world.Signs[1].m_textWidget;
        Assert.Equal(text.transform.TransformPoint(text.bounds.center).x, fill.position.x, 3);   // over the ink of "Sign 2"

        world.Key(KeyCode.PageUp);
        Assert.Empty(Shown("SignLinkGhost"));
    }

    // A picture chosen for sign 2: its preview over the sign, the old text veiled; both gone once the window closes.
    [Fact]
    public void PicturePreviewAndVeilLastWhileTheWindowIsOpen()
    {
        using var world = new HostWorld();
        PlaceTests.Stock(world, "heart.png");
        Sign sign = world.Signs[1];
        world.Key(KeyCode.PageUp);
        world.Player.LookAt(sign.transform.position);
        world.Key(KeyCode.E);
        world.Click("Picture");
        ContentTests.Press(world, c => c.Text.StartsWith("heart.png   8 x 7"), "heart.png");
        world.Until(() => Shown("SignLinkPreviewPicture").Length == 1, "the preview");
        Transform picture = Shown("SignLinkPreviewPicture")[0];
        Assert.Equal(sign.m_textWidget.transform.position, picture.position);
        Assert.NotNull(picture.GetComponent<UnityEngine.UI.RawImage>().texture);
        Assert.False(PlaceTests.CanvasOf(sign).enabled);

        world.Key(KeyCode.PageUp);
        Assert.Empty(Named("SignLinkPreview"));
        Assert.True(PlaceTests.CanvasOf(sign).enabled);
    }

    // A new pose for sign 2: a double of its board at that pose stands in for the board, which hides until the
    // window closes.
    [Fact]
    public void BoardDoubleStandsInForANewPose()
    {
        using var world = new HostWorld();
        Sign sign = world.Signs[1];
        // the board's mesh, as the game's sign has one
        GameObject board = sign.transform.Find("board").gameObject;
        Mesh plank = new Mesh();
        board.AddComponent<MeshFilter>().sharedMesh = plank;
        MeshRenderer own = board.AddComponent<MeshRenderer>();
        world.Key(KeyCode.PageUp);
        world.Player.LookAt(sign.transform.position);
        world.Key(KeyCode.E);
        world.Click("3 Place");
        world.Click("Face up");
        Transform copy = Shown("SignLinkBoardDouble").Single();
        Assert.Equal(1f, copy.forward.y, 3);
        Assert.Same(plank, copy.Find("board").GetComponent<MeshFilter>().sharedMesh);
        Assert.True(copy.Find("board").GetComponent<MeshRenderer>().enabled);
        Assert.False(own.enabled);

        world.Key(KeyCode.PageUp);
        Assert.Empty(Named("SignLinkBoardDouble"));
        Assert.True(own.enabled);
    }

    // The art list's thumbnails are written to the cache folder; the next session shows what the files hold
    // rather than making them again.
    [Fact]
    public void ThumbnailsAreCachedOnDisk()
    {
        using var world = new HostWorld();
        string folder = Path.Combine(world.Folder, "BepInEx", "cache", "SignLink", "thumbs");
        void ShapesShown()
        {
            world.Key(KeyCode.PageUp);
            world.Player.LookAt(world.Signs[1].transform.position);
            world.Key(KeyCode.E);
            world.Click("Art");
            if (!GuiDriver.Controls.Any(c => c.Text.StartsWith("Heart   (")))
                ContentTests.Press(world, c => c.Text.Contains(" Shapes "), "Shapes");
        }
        ShapesShown();
        // the heart's file (8 x 7; the moving group may be open too) replaced by a 2 x 2 one
        string Heart() => Directory.Exists(folder) ? Directory.GetFiles(folder).SingleOrDefault(f => File.ReadAllBytes(f).Length == 8 + 8 * 7 * 4) : null;
        world.Until(() => Heart() != null, "the heart's thumbnail on disk");
        string heart = Heart();
        File.WriteAllBytes(heart, new byte[] { 2, 0, 0, 0, 2, 0, 0, 0 }.Concat(Enumerable.Repeat((byte)255, 16)).ToArray());

        world.Restart();
        ShapesShown();
        world.Until(() => GuiDriver.Controls.Any(c => c.Text == "2x2"), "the cached heart");
        Assert.Equal(24, new FileInfo(heart).Length);
    }
}
