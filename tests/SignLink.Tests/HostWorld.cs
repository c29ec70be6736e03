using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The stand-ins hold one world and one screen, so tests that use them run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SignLink.Tests;

// The host's part, as examples/Host does it: a fresh world in a folder of its own (the player at the origin
// and three signs 3 m ahead), the plug-in loaded as the loader loads it, and frames.
internal sealed class HostWorld : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "signlink-test-" + Guid.NewGuid().ToString("N"));
    public readonly Player Player;
    public readonly List<Sign> Signs = new List<Sign>();
    private GameObject manager;

    // before: what the folder holds before the plug-in starts (an old config, old pictures, ...)
    public HostWorld(Action<string> before = null)
    {
        Directory.CreateDirectory(Folder);
        Paths.BepInExRootPath = Path.Combine(Folder, "BepInEx");
        Application.persistentDataPath = Path.Combine(Folder, "GameData");
        Input.Reset();
        GuiDriver.Reset();
        before?.Invoke(Folder);
        Game.StartWorld();
        Player = Player.CreateLocal(Vector3.zero);
        for (int i = 0; i < 3; i++)
            Signs.Add(ZNetScene.instance.SpawnSign(new Vector3(i * 2 - 2, 1.5f, 3), Quaternion.Euler(0, 180, 0), "Sign " + (i + 1)));
        Load();
        Frames(1);
    }

    // The plug-in loaded as the loader loads it: its [BepInPlugin] class added to a GameObject, so Awake runs.
    private void Load()
    {
        Type plugin = typeof(Plugin).Assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        manager = new GameObject("BepInEx_Manager");
        manager.AddComponent(plugin);
    }

    // A restart over the same world and folders, as a new game session does: the plug-in unloaded and loaded again.
    public void Restart()
    {
        Object.Destroy(manager);
        Frames(1);
        Load();
    }

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            PlayerLoop.Frame();
            Assert.Empty(GuiDriver.Errors);
        }
    }

    // Keys pressed together for a frame, as the host's `key` word does: the game sees them through Input, the
    // window as an event.
    public void Key(params KeyCode[] keys)
    {
        foreach (KeyCode k in keys) Input.Press(k);
        GuiDriver.Key(keys[^1], keys.Contains(KeyCode.LeftShift) || keys.Contains(KeyCode.RightShift),
            keys.Contains(KeyCode.LeftControl) || keys.Contains(KeyCode.RightControl));
        Frames(2);
    }

    // Frames, with time for the plug-in's work off the main thread, until it holds.
    public void Until(Func<bool> done, string what)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < 30)
        {
            Frames(1);
            System.Threading.Thread.Sleep(10);
        }
        Assert.True(done(), what + ":\n" + GuiDriver.Print());
    }

    // A line typed into the game's console; what it printed.
    public List<string> Console(string line)
    {
        int heard = global::Console.instance.m_chatBuffer.Count;
        global::Console.instance.TryRunCommand(line);
        Frames(1);
        return global::Console.instance.m_chatBuffer.Skip(heard).ToList();
    }

    // Presses the control whose text is given (or the n-th), then lets the frames run.
    public void Click(string text)
    {
        Assert.True(GuiDriver.Press(text), "no control " + text + " on the screen:\n" + GuiDriver.Print());
        Frames(3);
    }

    public void Dispose()
    {
        Object.Destroy(manager);
        Game.EndWorld();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
