using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Xunit;

namespace SignLink.Tests;

public class StartTests
{
    // Awake as the loader runs it: config, patches, folders, window, command; then the steps each frame.
    [Fact]
    public void StartBindsPatchesPlacesAndRegisters()
    {
        using var world = new HostWorld(folder =>
        {
            // what an older version left: the old id's config with a moved, a renamed and a retired key, and a picture
            string config = Path.Combine(folder, "BepInEx", "config");
            Directory.CreateDirectory(Path.Combine(config, "SignLink", "images"));
            File.WriteAllText(Path.Combine(config, "torrilor.signlink.cfg"),
                "[4 - Menu]\nScale = 1.25\n\n[1 - Menu]\nShowGhost = false\n\n[9 - Developer API]\nPort = 8080\n");
            File.WriteAllBytes(Path.Combine(config, "SignLink", "images", "old.png"), new byte[] { 1, 2, 3 });
        });
        string cfg = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
        Assert.True(File.Exists(cfg));
        Assert.False(File.Exists(Path.Combine(Paths.ConfigPath, "torrilor.signlink.cfg")));
        Assert.Equal(1.25f, PluginConfig.MenuScale.Value);
        Assert.False(PluginConfig.Highlight.Value);
        Assert.DoesNotContain("Port", File.ReadAllText(cfg));

        var patches = typeof(Plugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0).ToList();
        Assert.Equal(15, patches.Count);
        Assert.All(patches, t => Assert.True(Plugin.Patched(t), t.Name + " not applied"));

        string images = Pictures.PictureFolder.Images;
        Assert.True(File.Exists(Path.Combine(images, "old.png")));
        Assert.False(Directory.Exists(Path.Combine(Paths.ConfigPath, "SignLink", "images")));
        Assert.NotNull(UI.SignLinkWindow.Instance);
        Assert.True(Terminal.commands.ContainsKey(Commands.Name));

        // a job handed to the main thread runs on the next frame
        bool ran = false;
        MainThread.Post(() => ran = true);
        world.Frames(1);
        Assert.True(ran);
    }

    [Fact]
    public void ConsoleCommandAnswersEachWord()
    {
        using var world = new HostWorld();
        Assert.Contains("SignLink " + Plugin.Version + " is running", world.Console("/signlink version").Single());
        Assert.Contains("signlink close", world.Console("signlink help").Single());
        Assert.Contains("opens as soon as", world.Console("signlink").Single());
        world.Frames(2);
        Assert.True(UI.SignLinkWindow.IsOpen);
        world.Console("signlink close");
        Assert.False(UI.SignLinkWindow.IsOpen);
    }
}
