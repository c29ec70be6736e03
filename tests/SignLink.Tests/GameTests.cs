using System.IO;
using System.Linq;
using SignLink.Signs;
using UnityEngine;
using Xunit;

namespace SignLink.Tests;

// The patches' sign side, seen from the game: the signs it finds, the hover text its HUD shows, what the
// hammer drops and what the log says.
public class GameTests
{
    const string Use = "[<color=yellow><b>E</b></color>] ";

    // The hover text of what the player looks at, as the game's HUD asks for it.
    static string Hover(HostWorld world, Sign sign)
    {
        world.Player.LookAt(sign.transform.position);
        return world.Player.GetHoverObject().GetComponentInParent<Sign>().GetHoverText();
    }

    [Fact]
    public void ASignBuiltAfterTheStartIsFound()
    {
        using var world = new HostWorld();
        ZNetScene.instance.SpawnSign(new Vector3(0, 1.5f, 6), Quaternion.Euler(0, 180, 0), "New sign");
        world.Key(KeyCode.PageUp);
        world.Click("Signs nearby");
        Assert.Contains(GuiDriver.Controls, c => c.Text.StartsWith("\"New sign\""));
    }

    [Fact]
    public void APictureSignsHoverNamesItAndOffersTheWindow()
    {
        using var world = new HostWorld();
        SignBuilder.SetContent(world.Signs[1], new[] { "■A", "■B", "■C" });
        Assert.Equal("A picture on 3 stacked signs (SignLink)\n" + Use + "Open in SignLink", Hover(world, world.Signs[1]));
        Assert.Equal("\"Sign 1\"\n" + Use + "Write", Hover(world, world.Signs[0]));
    }

    [Fact]
    public void SpriteTagsLeaveTheHoverText()
    {
        using var world = new HostWorld();
        world.Player.LookAt(world.Signs[0].transform.position);
        world.Key(KeyCode.E);   // the game's own editor
        TextInput.instance.OnEnter("Hi <sprite=3> there");
        Assert.Equal("\"Hi  there\"\n" + Use + "Write", Hover(world, world.Signs[0]));
    }

    // The player's hammer: a sign the player built gives its resources back; a copy, or a free sign (a former
    // copy that now heads its own content), gives nothing.
    [Fact]
    public void TheHammerGetsNothingBackForCopiesAndFreeSigns()
    {
        using var world = new HostWorld();
        SignBuilder.SetContent(world.Signs[1], new[] { "■A", "■B", "■C" });
        Sign[] stack = SignFinder.Stack(world.Signs[1]).ToArray();
        int dropped = Piece.s_droppedResources;
        stack[2].GetComponent<WearNTear>().Remove();
        Assert.Equal(dropped, Piece.s_droppedResources);
        stack[0].GetComponent<WearNTear>().Remove();
        Assert.Equal(dropped + 1, Piece.s_droppedResources);
        world.Frames(301);   // a stack headed by a copy waits 10 s for its other faces before it takes content
        SignBuilder.SetContent(stack[1], new[] { "■D" });
        stack[1].GetComponent<WearNTear>().Remove();
        Assert.Equal(dropped + 1, Piece.s_droppedResources);
    }

    // With the diagnostics setting on, a very long text arriving from another player makes the game's two-second
    // refresh slow, and the log says so.
    [Fact]
    public void ASlowTextRefreshIsLoggedWhenAsked()
    {
        using var world = new HostWorld(folder =>
        {
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", Plugin.Guid + ".cfg"), "[9 - Diagnostics]\nLogSlowSigns = true\n");
        });
        world.Signs[0].m_nview.GetZDO().Set(ZDOVars.s_text, new string('x', 300000));
        world.Frames(61);
        string log = File.ReadAllText(Path.Combine(world.Folder, "BepInEx", "LogOutput.log"));
        Assert.Matches(@"slow sign text refresh: \d+ ms on \S+ \(300000 characters, SignLink's hover line on\)", log);
    }
}
