using System;
using System.IO;
using System.Linq;
using SignLink.Animation;
using SignLink.Signs;
using SignLink.UI;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SignLink.Tests;

// The Place tab's content and sign rows (and the patches and previews they use), the verb button, a SignLink sign
// opened again, the Playing and Settings tabs, stored animations and the fast refresh, each as a player does it
// (keys through Input, the window through GuiDriver).
public class PlaceTests
{
    static Session Session => WindowTests.Window.Session;

    static string Screen => GuiDriver.Print();

    static int Find(Func<GuiDriver.Control, bool> what) => GuiDriver.Controls.ToList().FindIndex(c => what(c)) + 1;

    // The slider of the row with this label.
    static void Slide(HostWorld world, string label, float value)
    {
        int row = Find(c => c.Kind == GuiDriver.Kind.Label && c.Text == label);
        int slider = GuiDriver.Controls.Skip(row).ToList().FindIndex(c => c.Kind == GuiDriver.Kind.Slider) + row + 1;
        Assert.True(row > 0 && GuiDriver.Slide(slider, value), "no row " + label + ":\n" + Screen);
        world.Frames(3);
    }

    // The last control showing this text (the sign's rows come after the content's, with the same words).
    static void ClickLast(HostWorld world, string text)
    {
        Assert.True(GuiDriver.Press(GuiDriver.Controls.ToList().FindLastIndex(c => c.Text == text) + 1), "no " + text);
        world.Frames(3);
    }

    // The wheel turned over the middle of the window by steps (positive = down).
    static void Wheel(HostWorld world, float steps)
    {
        GuiDriver.Scroll(GuiDriver.Controls[0].Rect.center, new Vector2(0f, steps));
        world.Frames(2);
    }

    static bool Enabled(string text) => GuiDriver.Controls.Last(c => c.Text == text).Enabled;

    // What the Content tab has chosen put on the sign with the verb button; the window closes after the put and
    // opens again on the sign (the Place tab, a SignLink sign).
    static Sign Put(HostWorld world)
    {
        world.Until(() => Screen.Contains("button  Next ▸\n"), "ready to go on");
        world.Click("Next ▸");
        world.Click("Update content");
        world.Until(() => !SignLinkWindow.IsOpen, "the put closes the window");
        world.Key(KeyCode.PageUp);
        world.Frames(3);
        Assert.Contains("toggle [x] 3 Place", Screen);
        return Session.Target;
    }

    // A sized text on sign 2, put through Content > Text.
    static Sign PutText(HostWorld world, string text = "<size=20>Hello world")
    {
        ContentTests.Open(world, "Text");
        GuiDriver.Type(Find(c => c.Kind == GuiDriver.Kind.Area), text);
        world.Frames(15);
        return Put(world);
    }

    static ZDO Zdo(Sign s) => SignFinder.Zdo(s);


    // A stock picture in the images folder (the plug-in places them once a process, so only the first world has them).
    internal static void Stock(HostWorld world, string name)
    {
        using Stream from = typeof(Plugin).Assembly.GetManifestResourceStream("SignLink.Stock." + name);
        using FileStream to = File.Create(Path.Combine(ContentTests.Images(world.Folder), name));
        from.CopyTo(to);
    }

    internal static Canvas CanvasOf(Sign s) => s.m_textWidget.GetComponentInParent<Canvas>();

    // Content place and size: offsets and size show on the local preview only (the old text veiled), then Apply
    // writes them.
    [Fact]
    public void ContentOffsetsShowInThePreviewUntilApplied()
    {
        using var world = new HostWorld();
        Sign sign = PutText(world);
        Slide(world, "Right", 1f);
        Slide(world, "Width", 3.3f);
        world.Frames(10);
        Assert.Contains("size, place changed · only you see it", Screen);
        Assert.True(Plugin.Preview.Showing);
        Assert.Equal("<pos=40><size=10>Hello world", Plugin.Preview.First.text);
        Assert.False(CanvasOf(sign).enabled);
        Assert.Equal("<size=20>Hello world", sign.GetText());

        world.Click("Apply content changes");
        world.Frames(5);
        Assert.Equal("<pos=40><size=10>Hello world", Session.Target.GetText());
        Assert.True(CanvasOf(Session.Target).enabled);
        Assert.False(Plugin.Preview.Showing);
        // Reset to default (the content's): back to the middle, a change again
        world.Click("Reset to default");
        Assert.Contains("place changed", Screen);
        Assert.Equal("0", GuiDriver.Controls[Find(c => c.Text == "Right")].Text);
    }

    static readonly int PoseKey = "signlink_pose".GetStableHashCode();

    // Pose: it shows on a board double until Update sign writes it: the sign stands anew, face up, for everyone.
    [Fact]
    public void PoseIsWrittenToTheSignForEveryone()
    {
        using var world = new HostWorld();
        Sign sign = PutText(world);
        world.Click("Face up");
        world.Frames(3);
        Assert.Contains("face up · only you see it", Screen);
        Transform board = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Single(t => t.name == "SignLinkBoardDouble");
        Assert.Equal(1f, (board.rotation * Vector3.forward).y, 3);
        Assert.Equal(0f, (sign.transform.rotation * Vector3.forward).y, 3);

        world.Click("Update sign");
        world.Until(() => !SignLinkWindow.IsOpen, "the pose closes the window");
        Assert.False(sign);
        Sign posed = Object.FindObjectsByType<Sign>(FindObjectsSortMode.None).Single(s => s.GetText().Contains("Hello"));
        Assert.Equal(1f, (Zdo(posed).GetRotation() * Vector3.forward).y, 3);
        Assert.Equal(new Vector3(90f, 0f, 0f), Zdo(posed).GetVec3(PoseKey, Vector3.zero));
        Assert.Equal(Zdo(posed).GetPosition(), posed.transform.position);
        Assert.DoesNotContain(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name == "SignLinkBoardDouble");
        // opened again, the text is measured on the sign that now holds it: its size shows in metres
        world.Key(KeyCode.PageUp);
        world.Until(() => Find(c => c.Text == "Width") > 0, "the size row in metres");
    }

    // Pose, the support check: a sign held from below by the ground may not lie face up above it. (Sign 3: a pose
    // that passed is remembered per sign id and place, and the ids come again in every fresh world.)
    [Fact]
    public void PoseWithoutSupportIsRefused()
    {
        using var world = new HostWorld();
        var ground = new GameObject("ground") { layer = LayerMask.NameToLayer("terrain") };
        ground.transform.position = new Vector3(2f, 1f, 3f);
        ground.AddComponent<BoxCollider>().size = new Vector3(2f, 0.4f, 2f);
        world.Player.LookAt(world.Signs[2].transform.position);
        world.Key(KeyCode.PageUp);
        world.Key(KeyCode.E);
        world.Click("3 Place");
        world.Click("Face up");
        Assert.Contains("The sign cannot take this pose: nothing holds it there.", Screen);
        Assert.False(Enabled("Update sign"));
        Assert.False(Enabled("Apply sign coord changes"));
        world.Click("Standing");
        Assert.DoesNotContain("cannot take this pose", Screen);
    }

    // The window opened on the Place tab of one of the three signs as built.
    static Sign OpenPlace(HostWorld world, int index)
    {
        world.Player.LookAt(world.Signs[index].transform.position);
        world.Key(KeyCode.PageUp);
        world.Key(KeyCode.E);
        world.Click("3 Place");
        return world.Signs[index];
    }

    static void Near(Vector3 want, Vector3 got) => Assert.True(Vector3.Distance(want, got) < 0.0005f, want + " wanted, " + got + " found");

    // Steps (and the paused wear): steps move the sign here only, its wear held; Apply writes them for everyone;
    // Undo steps drops open steps; Reset goes back to as built, and Undo steps brings the applied place back.
    [Fact]
    public void StepsMoveTheSignOnlyLocallyUntilApplied()
    {
        using var world = new HostWorld();
        Sign sign = OpenPlace(world, 1);
        Vector3 built = sign.transform.position;
        world.Key(KeyCode.RightArrow);
        world.Key(KeyCode.LeftShift, KeyCode.UpArrow);
        world.Click("◄");
        Near(built + new Vector3(0f, 0f, 0.05f), sign.transform.position);
        Near(built, Zdo(sign).GetPosition());
        Assert.Contains("5 cm away · only you see it", Screen);
        var wear = sign.GetComponent<WearNTear>();
        int worn = wear.m_wearUpdates;
        world.Frames(5);
        Assert.Equal(worn, wear.m_wearUpdates);

        world.Click("Apply sign coord changes");
        Sign moved = Session.Target;
        Assert.False(sign);
        Near(built + new Vector3(0f, 0f, 0.05f), Zdo(moved).GetPosition());
        Near(new Vector3(0f, 0f, 0.05f), Zdo(moved).GetVec3(SignMove.NudgeKey, Vector3.zero));
        worn = moved.GetComponent<WearNTear>().m_wearUpdates;
        world.Frames(2);
        Assert.True(moved.GetComponent<WearNTear>().m_wearUpdates > worn);

        world.Key(KeyCode.DownArrow);
        world.Click("Undo steps");
        Near(built + new Vector3(0f, 0f, 0.05f), moved.transform.position);
        ClickLast(world, "Reset to default");
        Near(built, Zdo(Session.Target).GetPosition());
        world.Click("Undo steps");
        Near(built + new Vector3(0f, 0f, 0.05f), Zdo(Session.Target).GetPosition());
    }

    // The steps' limits: a step that leaves the sign without what held it blocks Apply; no step goes past 5 m.
    [Fact]
    public void StepsStopWhereTheSignWouldNotHoldOrGoTooFar()
    {
        using var world = new HostWorld();
        OpenPlace(world, 1);
        world.Click("1 m");
        world.Key(KeyCode.LeftArrow);
        world.Click("Apply sign coord changes");
        world.Key(KeyCode.RightArrow);
        Assert.Contains("No support: nothing holds it there", Screen);
        Assert.False(Enabled("Apply sign coord changes"));
        world.Click("Undo steps");

        // 1 m left (applied) and 5 m up would stand 5.1 m from where it was built: the fifth step up is refused
        for (int i = 0; i < 5; i++) world.Key(KeyCode.UpArrow);
        Assert.Contains("Could not: at most 5 m from where it was built", Screen);
        Assert.Equal(5.5f, Session.Target.transform.position.y, 3);
    }

    // The verb button names what changes and commits it all; Undo changes drops it all.
    [Fact]
    public void VerbButtonCommitsOrUndoesThePendingChange()
    {
        using var world = new HostWorld();
        PutText(world);
        Slide(world, "Right", 1f);
        world.Click("Face up");
        world.Click("Undo changes");
        Assert.Contains("button  As it is  (disabled)", Screen);
        Assert.Contains("toolbar [x] Standing", Screen);
        Assert.False(Plugin.Preview.Showing);

        Slide(world, "Right", 1f);
        world.Click("Face up");
        world.Click("Update sign and content");
        world.Until(() => !SignLinkWindow.IsOpen, "the change closes the window");
        Sign done = Object.FindObjectsByType<Sign>(FindObjectsSortMode.None).Single(s => s.GetText().Contains("Hello"));
        Assert.Equal("<pos=40><size=20>Hello world", done.GetText());
        Assert.Equal(new Vector3(90f, 0f, 0f), Zdo(done).GetVec3(PoseKey, Vector3.zero));
    }

    // The verb button: content that keeps arriving players waiting over 10 s asks first; Cancel puts nothing on.
    [Fact]
    public void HeavyContentAsksBeforeItGoesOn()
    {
        using var world = new HostWorld();
        var random = new System.Random(7);   // a picture of noise
        File.WriteAllBytes(Path.Combine(ContentTests.Images(world.Folder), "noise.png"), ContentTests.Png(512, 512, (x, y) => (uint)random.Next() | 0xFF));
        ContentTests.Pick(world, "noise.png");
        world.Until(() => Enabled("Native: 512 px"), "the picture read");
        world.Click("Native: 512 px");
        world.Until(() => Screen.Contains("button  Next ▸\n") && !Screen.Contains("counting"), "the picture counted");
        world.Click("Next ▸");
        world.Click("Update content");
        Assert.Contains("This picture (320 x 320 pixels) is very large. Put it on anyway?", Screen);
        world.Click("Cancel");
        Assert.DoesNotContain("Put it on anyway", Screen);
        Assert.Equal("Sign 2", world.Signs[1].GetText());

        world.Click("Update content");
        world.Click("Put it on anyway");
        world.Until(() => !SignLinkWindow.IsOpen, "the picture put");
        Assert.Equal(4, SignFinder.Stack(Object.FindObjectsByType<Sign>(FindObjectsSortMode.None).Single(s => SignMarks.IsSignLinks(SignFinder.Zdo(s)) && SignFinder.Root(s) == s)).Count);
    }

    // SignLink content edited again: a SignLink sign picked again opens on Place with its recipe loaded: the text as
    // written, unfitted.
    [Fact]
    public void ASignLinkSignOpensWithItsRecipeLoaded()
    {
        using var world = new HostWorld();
        PutText(world);
        Slide(world, "Right", 1f);
        world.Click("Apply content changes");
        world.Key(KeyCode.PageUp);
        world.Player.LookAt(world.Signs[0].transform.position);
        world.Key(KeyCode.PageUp);
        world.Key(KeyCode.E);
        world.Player.LookAt(new Vector3(0f, 1.5f, 3f));
        world.Key(KeyCode.E);
        Assert.Contains("toggle [x] 3 Place", Screen);
        Assert.Equal("1", GuiDriver.Controls[Find(c => c.Text == "Right")].Text);
        world.Click("2 Content");
        Assert.Contains("toolbar [x] Text", Screen);
        Assert.Equal("<size=20>Hello world", GuiDriver.Controls.Single(c => c.Kind == GuiDriver.Kind.Area).Text);
    }

    // SignLink content edited again: a picture whose file is gone is read back from the glyphs on the sign.
    [Fact]
    public void APictureWithoutItsFileIsReadFromTheSign()
    {
        using var world = new HostWorld();
        Stock(world, "heart.png");
        ContentTests.Pick(world, "heart.png");
        Put(world);
        world.Key(KeyCode.PageUp);
        File.Delete(Path.Combine(ContentTests.Images(world.Folder), "heart.png"));
        world.Key(KeyCode.PageUp);
        world.Click("2 Content");
        world.Until(() => Screen.Contains("image  8x7"), "the picture read from the sign");
        Assert.Contains("No file here: read from the sign", Screen);
        Assert.Contains("heart.png   8 x 7   · on the sign", Screen);
        Assert.Contains("button  Next ▸", Screen);
    }

    // Playing tab (and stored animations): a moving art piece plays its stored frames; Pause holds it on the sign's
    // own text here, Play moves it again, the Moving switch stops it for everyone and starts it again.
    [Fact]
    public void PlayingTabPausesPlaysAndStopsAGlyphAnimation()
    {
        using var world = new HostWorld();
        ContentTests.Open(world, "Art");
        world.Click("▸  Moving   (1)");
        world.Click("Blink   (animation, 1 KB)");
        Sign sign = Put(world);
        world.Until(() => Plugin.Stored.Drives(sign), "the animation playing");
        world.Click("Playing");
        Assert.Contains("2 frames at 4 fps · Blink, 3 m away", Screen);

        world.Click("Pause");
        Assert.True(Plugin.Stored.Paused(sign));
        world.Frames(10);
        Assert.Equal(sign.GetText(), sign.m_textWidget.text);
        world.Click("Play");
        Assert.False(Plugin.Stored.Paused(sign));

        world.Click("Moving");
        Assert.True(StoredAnims.Still(Zdo(sign)));
        world.Until(() => Screen.Contains("not moving · Blink"), "the still row");
        world.Click("Moving");
        Assert.False(StoredAnims.Still(Zdo(sign)));
        world.Until(() => Plugin.Stored.Drives(sign), "the animation playing again");
    }

    // Playing tab (and the GIF screens): a moving GIF; Pause holds its still picture here, the Moving switch writes the
    // recipe (every SignLink player follows it) and Pause all freezes every GIF here.
    [Fact]
    public void PlayingTabPausesAndStopsAGif()
    {
        using var world = new HostWorld();
        Stock(world, "blink.gif");
        ContentTests.Pick(world, "blink.gif");
        Sign sign = Put(world);
        world.Until(() => Plugin.Screens.Plays(sign), "the GIF playing");
        world.Click("Playing");
        world.Click("Pause");
        Assert.True(Plugin.Screens.Paused(sign));
        world.Click("Play");
        Assert.False(Plugin.Screens.Paused(sign));

        world.Click("Moving");
        Assert.False(SignRecipe.Parse(SignMarks.Source(sign)).Animate);
        Assert.False(Plugin.Screens.Plays(sign));
        world.Click("Moving");
        Assert.True(SignRecipe.Parse(SignMarks.Source(sign)).Animate);
        world.Until(() => Plugin.Screens.Plays(sign), "the GIF playing again");

        world.Click("Pause all GIFs");
        Assert.False(PluginConfig.PlayGifs.Value);
        Assert.Contains("frozen (Play all GIFs)", Screen);
    }

    static string Config(HostWorld world) => File.ReadAllText(Path.Combine(world.Folder, "BepInEx", "config", Plugin.Guid + ".cfg"));

    // Settings tab: each setting on it is saved in the config file; Reset to defaults (pressed twice) takes them back.
    [Fact]
    public void SettingsAreSavedAndResetToDefaults()
    {
        using var world = new HostWorld();
        world.Key(KeyCode.PageUp);
        world.Click("Settings");
        Slide(world, "Opacity", 60f);
        world.Click("Off");
        Slide(world, "Re-read changed signs every", 0.5f);
        world.Click("PNG transparency");
        world.Click("Fine Width steps: exact sizes, your Resolution kept");
        Slide(world, "Pause beyond", 30f);
        world.Click("512 MB");
        // last: the larger text pushes the lower rows out of the window's view
        world.Click("1.3x");
        world.Frames(20);
        string saved = Config(world);
        foreach (string line in new[] { "Scale = 1.3", "Opacity = 0.6", "Highlight = false", "RefreshSeconds = 0.5",
                     "PngTransparency = false", "FineWidth = false", "Distance = 30", "GifMemoryMB = 512" })
            Assert.Contains(line + "\n", saved);

        // a window sized by its corner goes back to the automatic size
        PluginConfig.MenuWidth.Value = 0.5f;
        world.Click("Default size");
        Assert.Equal(0f, PluginConfig.MenuWidth.Value);
        Assert.False(Enabled("Default size"));

        // a player scrolls down to them with the wheel over the window
        Wheel(world, 30);
        world.Click("Reset to defaults");
        world.Click("Sure? Click again");
        Assert.Contains("Done: 8 settings back to the default.", Screen);
        saved = Config(world);
        foreach (string line in new[] { "Scale = 1", "Opacity = 0.8", "Highlight = true", "RefreshSeconds = 2",
                     "PngTransparency = true", "FineWidth = true", "Distance = 64", "GifMemoryMB = 256" })
            Assert.Contains(line + "\n", saved);
    }

    // Settings tab: Change key takes the next key pressed (Esc keeps the old one), and No key leaves only the console.
    [Fact]
    public void HotkeyIsCapturedAndUnbound()
    {
        using var world = new HostWorld();
        world.Key(KeyCode.PageUp);
        world.Click("Settings");
        world.Click("Change key");
        world.Key(KeyCode.Escape);
        Assert.True(SignLinkWindow.IsOpen);
        Assert.Contains("Toggle = PageUp\n", Config(world));
        world.Click("Change key");
        world.Key(KeyCode.LeftShift, KeyCode.F5);
        Assert.Contains("Toggle = F5 + LeftShift\n", Config(world));
        world.Key(KeyCode.PageUp);
        Assert.True(SignLinkWindow.IsOpen);
        world.Key(KeyCode.LeftShift, KeyCode.F5);
        Assert.False(SignLinkWindow.IsOpen);

        world.Key(KeyCode.LeftShift, KeyCode.F5);
        world.Click("Settings");
        world.Click("No key");
        world.Key(KeyCode.Escape);
        world.Key(KeyCode.F5);
        world.Key(KeyCode.LeftShift, KeyCode.F5);
        Assert.False(SignLinkWindow.IsOpen);
        world.Console("signlink");
        world.Frames(2);
        Assert.True(SignLinkWindow.IsOpen);
    }

    // Stored animations: frames stored on a sign play by the network clock, so every client shows the same frame at
    // once; beyond the pause distance the sign holds its frame, and paused here (the Playing tab's Pause all) it shows
    // its own text.
    [Fact]
    public void StoredFramesPlayByTheNetworkClock()
    {
        using var world = new HostWorld();
        string[] frames = { "<size=20>one", "<size=20>two", "<size=20>three" };
        Plugin.Stored.Store(world.Signs[0], frames, 4f);
        Sign sign = Object.FindObjectsByType<Sign>(FindObjectsSortMode.None).Single(s => StoredAnims.HasFrames(Zdo(s)));
        Assert.Equal(frames[0], sign.GetText());
        world.Until(() => Plugin.Stored.Drives(sign), "the frames judged");
        for (int i = 0; i < 12; i++)
        {
            world.Frames(1);
            Assert.Equal(frames[(int)(Math.Floor(ZNet.instance.GetTimeSeconds() * 4) % 3)], sign.m_textWidget.text);
        }
        Assert.Equal(frames[0], sign.GetText());

        void Holds(string text)
        {
            for (int i = 0; i < 12; i++)
            {
                world.Frames(1);
                Assert.Equal(text, sign.m_textWidget.text);
            }
        }
        world.Player.transform.position = new Vector3(0, 0, -70);
        Holds(sign.m_textWidget.text);
        world.Player.transform.position = Vector3.zero;
        PluginConfig.PlayAnimations.Value = false;
        Holds(frames[0]);
    }

    // Fast refresh: a text another player wrote is redrawn at the Refresh pace, not only at the game's own 2 s.
    [Fact]
    public void FastRefreshRedrawsOthersTextsAtItsPace()
    {
        using var world = new HostWorld();
        Sign sign = world.Signs[0];
        Zdo(sign).Set(ZDOVars.s_text, "from afar");
        world.Frames(20);
        Assert.Equal("Sign 1", sign.m_textWidget.text);
        PluginConfig.RefreshSeconds.Value = 0.5f;
        world.Frames(16);
        Assert.Equal("from afar", sign.m_textWidget.text);
    }
}
