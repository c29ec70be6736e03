/*
 * Drives the SignLink window as a player would and checks the window's state, its printed text and
 * the signs left in the scene. Key presses, held keys, mouse moves and scrolls go through Input;
 * clicks and drags on window controls go through GuiDriver. Each test builds its own HostWorld in
 * a using statement, so the world is disposed when the test ends. OpenOn selects a sign with the
 * window open, and Stacked builds a three-sign picture; both are shared by the tests. Clear, Paste
 * and Delete act only on the second press, "Sure? Click again".
 */
using System.Collections.Generic;
using System.Linq;
using SignLink.Pictures;
using SignLink.Signs;
using SignLink.UI;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SignLink.Tests;

// The window opened, moved and sized, a sign picked, read, cleared, copied, pasted and deleted,
// each as a player does it (keys through Input, the window through GuiDriver).
public class WindowTests
{
    /// <summary>
    /// Evaluated on each access rather than stored, so every assertion reads whatever instance
    /// SignLinkWindow holds at that moment.
    /// </summary>
    internal static SignLinkWindow Window => SignLinkWindow.Instance;

    /// <summary>
    /// The window's whole printed text; tests search it with Contains, so they match fragments of
    /// the status line and labels rather than whole lines.
    /// </summary>
    static string Shown => GuiDriver.Print();

    // Opened on the Sign tab with this sign selected, as E on it and the tab's title do.
    static void OpenOn(HostWorld world, Sign sign)
    {
        world.Player.LookAt(sign.transform.position);
        // PageUp comes first so that E selects the looked-at sign; with the window closed, E on a
        // plain sign would open the game's sign editor instead.
        world.Key(KeyCode.PageUp);
        world.Key(KeyCode.E);
        world.Click("1 Sign");
        Assert.Same(sign, Window.Target);
    }

    // A picture over three signs, put on sign 2 the way Paste does it.
    static Sign Stacked(HostWorld world)
    {
        // Three glyph lines go on world.Signs[1]. The check confirms they spread over a stack of
        // three, which adds two copies to the world's three signs, so Loaded reads 5 in the tests
        // below.
        SignBuilder.SetContent(world.Signs[1], new[] { "■A", "■B", "■C" });
        Assert.Equal(3, SignFinder.Stack(world.Signs[1]).Count);
        return world.Signs[1];
    }

    /// <summary>
    /// Counts every Sign object in the scene, stacked copies included; signs outside the loaded
    /// zones are not counted.
    /// </summary>
    static int Loaded => Object.FindObjectsByType<Sign>(FindObjectsSortMode.None).Length;

    [Fact]
    public void HotkeyOpensAndClosesAndHoldsGameInputBack()
    {
        using var world = new HostWorld();
        world.Key(KeyCode.PageUp);
        Assert.True(SignLinkWindow.IsOpen);
        Assert.Contains("Pick in view", Shown);
        // the game's keys stay with the window: no inventory, no sign editor
        world.Key(KeyCode.Tab);
        world.Player.LookAt(world.Signs[0].transform.position);
        world.Key(KeyCode.E);
        Assert.False(InventoryGui.IsVisible());
        Assert.False(TextInput.instance.m_panel.activeSelf);
        // the wheel turned over the window leaves the camera's zoom alone
        float zoom = GameCamera.instance.m_distance;
        // At x 300 the pointer is over the window, the same spot the right-mouse test treats as
        // inside.
        Input.SetMouse(new Vector2(300, 540));
        Input.Scroll(new Vector2(0, -3));
        world.Frames(1);
        Assert.Equal(zoom, GameCamera.instance.m_distance);
        // Closing the window and repeating Tab and the scroll must reach the game again, which
        // shows that the earlier checks measured the window holding input back.
        world.Key(KeyCode.PageUp);
        Assert.False(SignLinkWindow.IsOpen);
        world.Key(KeyCode.Tab);
        Assert.True(InventoryGui.IsVisible());
        Input.Scroll(new Vector2(0, -3));
        world.Frames(1);
        Assert.NotEqual(zoom, GameCamera.instance.m_distance);
    }

    [Fact]
    public void WalkingStillWorksWhileTheWindowIsOpen()
    {
        using var world = new HostWorld();
        world.Key(KeyCode.PageUp);
        // W is held across 30 frames. TextInput.IsVisible is expected to stay true while the
        // window is open, yet movement must still reach the player along +z.
        Input.Hold(KeyCode.W);
        world.Frames(30);
        Assert.True(TextInput.IsVisible());
        Assert.True(world.Player.transform.position.z > 0f, "the player did not walk");
    }

    [Fact]
    public void RightMouseLooksAroundUnlessPressedOverTheWindow()
    {
        using var world = new HostWorld();
        world.Key(KeyCode.PageUp);
        // Mouse1 pressed at x (540 px up) and held while the pointer moves 200 px right
        void Turn(float x)
        {
            Input.SetMouse(new Vector2(x, 540));
            // One frame at the start point before Mouse1 goes down, so the press registers at x
            // and not at a point already moved. Ten steps of 20 px then make the 200 px turn.
            world.Frames(1);
            Input.Hold(KeyCode.Mouse1);
            for (int i = 1; i <= 10; i++)
            {
                Input.SetMouse(new Vector2(x + 20 * i, 540));
                world.Frames(1);
            }
            // A press left of 900 px lands on the window and leaves the cursor free; at 1500 px
            // the cursor locks, as for mouse-look.
            Assert.Equal(x < 900 ? CursorLockMode.None : CursorLockMode.Locked, ZCursor.LockState);
            Input.Release(KeyCode.Mouse1);
            world.Frames(1);
        }
        Quaternion look = world.Player.m_lookYaw;
        Turn(300);   // over the window
        Assert.Equal(look, world.Player.m_lookYaw);
        Turn(1500);
        Assert.NotEqual(look, world.Player.m_lookYaw);
    }

    [Fact]
    public void EditorButtonOpensTheWindowOnThatSign()
    {
        using var world = new HostWorld();
        world.Player.LookAt(world.Signs[2].transform.position);
        world.Key(KeyCode.E);
        // With the window closed, E on a plain sign opens the game's editor, and the assertion
        // expects exactly one extra control there.
        Assert.Equal("Open in SignLink", GuiDriver.Controls.Single().Text);
        world.Click("Open in SignLink");
        Assert.True(SignLinkWindow.IsOpen);
        Assert.False(TextInput.instance.m_panel.activeSelf);
        Assert.Same(world.Signs[2], Window.Target);
    }

    [Fact]
    public void EOnAPictureSignOpensIt()
    {
        using var world = new HostWorld();
        Sign sign = Stacked(world);
        world.Player.LookAt(sign.transform.position);
        // Unlike a plain sign, E on a picture stack opens the window directly, with no PageUp.
        world.Key(KeyCode.E);
        Assert.True(SignLinkWindow.IsOpen);
        Assert.Same(sign, Window.Target);
        Assert.Contains("Done: opened (3 signs).", Shown);
    }

    [Fact]
    public void TitleBarMovesAndCornerSizesTheWindow()
    {
        using var world = new HostWorld();
        world.Key(KeyCode.PageUp);
        // Controls[0] is the window itself; pressing 10 px below its top lands in the title bar.
        Rect was = GuiDriver.Controls[0].Rect;
        GuiDriver.MouseDown(was.position + new Vector2(300, 10));
        GuiDriver.MouseDrag(was.position + new Vector2(400, 60));
        GuiDriver.MouseUp(was.position + new Vector2(400, 60));
        world.Frames(2);
        // A drag of (100, 50) moves the window by that much and is saved in pixels to WindowX and
        // WindowY.
        Assert.Equal(was.position + new Vector2(100, 50), GuiDriver.Controls[0].Rect.position);
        Assert.Equal(was.x + 100, PluginConfig.WindowX.Value);
        Assert.Equal(was.y + 50, PluginConfig.WindowY.Value);

        // the bottom right corner, dragged 200 px right and 50 px up (Input's y runs up)
        Rect at = GuiDriver.Controls[0].Rect;
        Vector2 corner = new Vector2(at.xMax - 4, at.yMax - 4);
        // GuiDriver takes GUI coordinates with y running down, and Input takes screen coordinates
        // with y running up, hence Screen.height minus y.
        Input.SetMouse(new Vector2(corner.x, Screen.height - corner.y));
        Input.Hold(KeyCode.Mouse0);
        // Mouse0 is held in Input and pressed in GuiDriver; the corner then follows Input's
        // pointer over the next frames.
        GuiDriver.MouseDown(corner);
        world.Frames(1);
        Input.SetMouse(new Vector2(corner.x + 200, Screen.height - corner.y + 50));
        world.Frames(2);
        Input.Release(KeyCode.Mouse0);
        world.Frames(2);
        // Size is saved as a fraction of the screen. For example, on a 1920 px screen a 600 px
        // window widened by 200 gives 800 / 1920 ≈ 0.417. The height shrinks by 50 because Input's
        // +50 points up.
        Assert.Equal((at.width + 200) / Screen.width, PluginConfig.MenuWidth.Value, 3);
        Assert.Equal((at.height - 50) / Screen.height, PluginConfig.MenuHeight.Value, 3);
        Assert.Equal(at.width + 200, GuiDriver.Controls[0].Rect.width, 1);
    }

    [Fact]
    public void PointingPicksTheSignLookedAt()
    {
        using var world = new HostWorld();
        world.Key(KeyCode.PageUp);
        world.Click("Pick in view");
        world.Key(KeyCode.Escape);   // cancels the picking, not the window
        Assert.False(SignLinkWindow.Picking);
        Assert.True(SignLinkWindow.IsOpen);
        world.Click("Pick in view");
        Assert.True(SignLinkWindow.Picking);
        world.Player.LookAt(world.Signs[2].transform.position);
        // Six frames let the pick follow the new gaze before Mouse0 confirms it.
        world.Frames(6);
        world.Key(KeyCode.Mouse0);
        Assert.False(SignLinkWindow.Picking);
        Assert.Same(world.Signs[2], Window.Target);
        // E while open moves the selection to the sign looked at
        world.Player.LookAt(world.Signs[0].transform.position);
        world.Key(KeyCode.E);
        Assert.Same(world.Signs[0], Window.Target);
        // Clear selection sits on the Sign tab, so that tab is opened first.
        world.Click("1 Sign");
        world.Click("Clear selection");
        Assert.Null(Window.Target);
        Assert.Contains("No sign", Shown);
    }

    [Fact]
    public void NearbyListSelectsAndListsFarStacks()
    {
        using var world = new HostWorld();
        Stacked(world);
        // Spawned 98 m north; two frames later it no longer counts as loaded, but it must still
        // appear in the 100 m list.
        Sign far = ZNetScene.instance.SpawnSign(new Vector3(0, 1.5f, 98), Quaternion.identity, "");
        SignBuilder.SetContent(far, new[] { "■a", "■b" }, "Far cat");
        world.Frames(2);
        Assert.Equal(5, Loaded);   // the far stack is out of the loaded zones
        world.Key(KeyCode.PageUp);
        world.Click("Signs nearby");
        // Rows begin with the quoted sign text, so the row for world.Signs[2] is found by prefix
        // and then clicked by its full label.
        string row = GuiDriver.Controls.First(c => c.Text.StartsWith("\"Sign 3\"")).Text;
        world.Click(row);
        Assert.Same(world.Signs[2], Window.Target);
        Assert.DoesNotContain("Hide list", Shown);

        world.Click("Signs nearby");
        world.Click("SignLink signs within 100 m");
        // The 100 m list shows only SignLink stacks, each with its sign count and, when far, its
        // distance and direction; the plain Sign 3 is left out.
        Assert.Contains("a picture · 3 signs", Shown);
        Assert.DoesNotContain("\"Sign 3\"", Shown);
        Assert.Contains("Far cat · 2 signs · 98 m north", Shown);
    }

    // Whether a highlight frames this sign's stack now (it hangs on the front sign).
    static bool Framed(Sign s) => SignFinder.Stack(s).Any(o => o.GetComponentsInChildren<Transform>().Any(t => t.name == "SignLinkGhost"));

    [Fact]
    public void ShowAllFramesTheSignLinkStacks()
    {
        using var world = new HostWorld();
        Stacked(world);
        // A one-line picture on sign 1 makes a second SignLink stack, while sign 3 stays plain
        // text.
        SignBuilder.SetContent(world.Signs[0], new[] { "■" });
        OpenOn(world, world.Signs[2]);
        // Show all drops the selection and highlights the SignLink stacks only.
        world.Click("On");
        Assert.Null(Window.Target);
        Assert.Contains("All shown", Shown);
        Assert.True(Framed(world.Signs[0]) && Framed(world.Signs[1]));
        Assert.False(Framed(world.Signs[2]));
        world.Click("Off");
        Assert.False(ShowAll.On);
        Assert.Contains("No sign", Shown);
    }

    [Fact]
    public void SignTabTellsWhatAStackHolds()
    {
        using var world = new HostWorld();
        OpenOn(world, Stacked(world));
        // the view and the glyph count are read off the main thread: wait for that answer, not for frames
        world.Until(() => Window.Session.GlyphsKnown, "the glyph count");
        // Captured once, so every check reads the same frame's text.
        string screen = Shown;
        Assert.Contains("■A / ■B / ■C", screen);
        Assert.Contains("a picture or glyph art", screen);
        Assert.Contains("SignLink " + Plugin.Version, screen);
        Assert.Contains("3, stacked", screen);
        Assert.Contains("312 bytes", screen);
        Assert.Contains("fits · 0 s to load", screen);
    }

    [Fact]
    public void ClearTakesTwoPressesAndRemovesTheCopies()
    {
        using var world = new HostWorld();
        Sign sign = Stacked(world);
        OpenOn(world, sign);
        world.Click("Clear");
        world.Frames(150);   // a first press lapses after 4 s
        // This press arms the button again. Until "Sure? Click again" is clicked nothing is
        // removed, so the count stays 5.
        world.Click("Clear");
        Assert.Equal(5, Loaded);
        world.Click("Sure? Click again");
        Assert.Equal("", sign.GetText());
        // The front sign is emptied and its two copies are removed, leaving the world's three
        // signs.
        Assert.Equal(3, Loaded);
        Assert.Contains("Done: the sign is empty, and its 2 stacked copies are gone.", Shown);
    }

    [Fact]
    public void CopyThenPasteGivesAnotherSignTheSameTexts()
    {
        using var world = new HostWorld();
        Sign from = world.Signs[1];
        SignBuilder.SetContent(from, new[] { "■A", "■B", "■C" }, "Cat");
        // Name, source mark and fit are set as well as the glyphs, so the paste can be checked to
        // carry each of them.
        SignMarks.SetSource(from, "pic|1|0.5|0|0|0|0|cat.png");
        SignFit.Keep(from, new Fit { Scale = 1.5 }, 0, 0, true);
        OpenOn(world, from);
        world.Click("Copy");
        Assert.Contains("copied the picture (3 signs)", Shown);
        world.Player.LookAt(world.Signs[2].transform.position);
        world.Key(KeyCode.E);
        world.Click("1 Sign");
        world.Click("Paste");
        Assert.Equal("Sign 3", world.Signs[2].GetText());   // armed: the sign holds text
        world.Click("Sure? Click again");
        Assert.Equal(new[] { "■A", "■B", "■C" }, SignBuilder.Content(world.Signs[2]));
        Assert.Equal("Cat", SignMarks.Name(world.Signs[2]));
        Assert.Equal("pic|1|0.5|0|0|0|0|cat.png", SignMarks.Source(world.Signs[2]));
        // The fit's scale must arrive as 1.5, read back through SignFit.Read.
        Assert.Equal(1.5, SignFit.Read(world.Signs[2], out _, out _, out _).Scale, 3);
        Assert.Contains("Done: a picture over 3 signs is on the sign.", Shown);
    }

    [Fact]
    public void DeleteRemovesTheStackAndDropsNothing()
    {
        using var world = new HostWorld();
        OpenOn(world, Stacked(world));
        // Taken before the delete, to show the removal adds no dropped resources.
        int dropped = Piece.s_droppedResources;
        world.Click("Delete");
        world.Click("Sure? Click again");
        // The whole three-sign stack goes, leaving the other two base signs.
        Assert.Equal(2, Loaded);
        // Unity's bool conversion on an object is false once it is destroyed, so this checks that
        // the front sign itself is gone.
        Assert.False(world.Signs[1]);
        Assert.Equal(dropped, Piece.s_droppedResources);
        Assert.False(Window.HasTarget);
        Assert.Contains("deleted the sign and the 2 copies stacked on it (nothing drops)", Shown);
    }

    // What a player cannot do is said on the status line, and the signs stay as they were.
    [Fact]
    public void RefusalsSayWhyAndChangeNothing()
    {
        using var world = new HostWorld();
        OpenOn(world, world.Signs[1]);
        // A refusal still takes both presses before the reason shows on the status line.
        world.Click("Paste");
        world.Click("Sure? Click again");
        Assert.Contains("Could not: the clipboard holds no text (Copy a sign first)", Shown);

        world.Click("Pick in view");
        // The gaze points up into empty space, so the pick finds no sign and the selection stays
        // on world.Signs[1].
        world.Player.LookAt(new Vector3(0, 50, 3));
        world.Frames(6);
        world.Key(KeyCode.Mouse0);
        Assert.Contains("Could not: no sign there.", Shown);
        Assert.Same(world.Signs[1], Window.Target);

        // A no-build area of radius 10 at the origin, which the test expects to cover the signs.
        Location.s_noBuildAreas.Add(new KeyValuePair<Vector3, float>(Vector3.zero, 10));
        try
        {
            world.Click("Delete");
            world.Click("Sure? Click again");
            Assert.Contains("Could not: signs here cannot be removed", Shown);
            Assert.Equal(3, Loaded);
            // behind a ward the sign is read, never changed
            PrivateArea.s_foreignWards.Add(new KeyValuePair<Vector3, float>(world.Signs[1].transform.position, 1));
            // The ward takes effect over later frames; then the status line names it, and the
            // buttons that would change the sign are disabled.
            world.Frames(20);
            Assert.Contains("a ward you have no access to protects this sign", Shown);
            Assert.All(GuiDriver.Controls.Where(c => c.Text is "Clear" or "Paste" or "Delete"), c => Assert.False(c.Enabled));
        }
        finally
        {
            // These lists are static, so they are emptied in finally; otherwise the areas would
            // stay in place for the tests that run after this one.
            Location.s_noBuildAreas.Clear();
            PrivateArea.s_foreignWards.Clear();
        }
    }
}
