using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SignLink;

// Jobs other threads hand to the main thread, run at the start of each Update. A job that throws
// is reported and skipped; a caller that needs the answer waits with a deadline (Run), so a frame
// that never comes - a loading screen between scenes - gives an error instead of a stuck wait.
internal static class MainThread
{
    private static readonly ConcurrentQueue<Action> Queue = new ConcurrentQueue<Action>();

    // where a job's exception goes: the plugin's log when the plugin is loaded (Plugin.Awake sets it),
    // the console otherwise
    public static Action<Exception> Report = e => System.Console.Error.WriteLine(e);

    public static void Drain()
    {
        while (Queue.TryDequeue(out Action job))
            try { job(); }
            catch (Exception ex) { Report(ex); }
    }

    // a job nobody waits for
    public static void Post(Action job) => Queue.Enqueue(job);

    public static T Run<T>(Func<T> f, int timeoutMs = 15000)
    {
        T result = default;
        Exception error = null;
        var state = 0;   // 0 waiting, 1 taken here, 2 timed out
        var done = new System.Threading.ManualResetEventSlim();
        Queue.Enqueue(() =>
        {
            // Whichever side sets the state first wins: if the waiter has already given up (state
            // 2), the job returns without running f, so it can never run after the caller was told
            // nothing was done.
            if (System.Threading.Interlocked.CompareExchange(ref state, 1, 0) != 0) return;   // the wait gave up while this sat in the queue: do nothing more
            try { result = f(); }
            catch (Exception ex) { error = ex; }
            finally { done.Set(); }
        });
        if (!done.Wait(timeoutMs))
        {
            // a frame took its time (a loading screen is the usual cause): stop waiting, and make
            // sure nothing runs late - a job that already started is waited for, otherwise it never runs
            if (System.Threading.Interlocked.CompareExchange(ref state, 2, 0) == 0) throw new TimeoutException($"the game did not run the request within {timeoutMs / 1000} s (a loading screen?); nothing was done");
            // The job took the state first and is running right now, so the wait blocks until it
            // finishes and its result is returned instead of a timeout.
            done.Wait();
        }
        // Only the inner message is passed on, so the original exception's type and stack trace do
        // not reach the caller.
        if (error != null) throw new InvalidOperationException(error.Message);
        return result;
    }
}

[BepInPlugin(Guid, Name, Version)]
[BepInProcess("valheim.exe")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "CynoVex.SignLink";
    public const string Name = "SignLink";
    public const string Version = "1.0.3";

    internal static ManualLogSource Log;
    internal static Animation.TextAnimator Text;
    internal static Animation.ScreenPlayer Screens;
    internal static Animation.ScreenRestore Restore;
    internal static Animation.StoredAnims Stored;
    internal static SignLink.UI.ContentPreview Preview;
    private Harmony harmony;
    private Signs.FastRefresh refresh;
    private static Plugin instance;

    // A failing update must not log every frame: three failures in a row and that part stays off
    // until the next start.
    private readonly int[] failures = new int[6];
    /// <summary>
    /// These arrays are indexed the same way as steps and StepNames, so all three need the same
    /// length and order.
    /// </summary>
    private readonly bool[] off = new bool[6];
    private Action<float>[] steps;
    private static readonly string[] StepNames =
        { "text animations", "screens", "screens restored", "saved animations", "fast refresh", "sign moves" };

    private void Awake()
    {
        Log = Logger;
        // From here on, failed main-thread jobs go to the plugin log rather than stderr.
        MainThread.Report = e => Log.LogError(e);
        PluginConfig.Bind(Config);
        harmony = new Harmony(Guid);
        Patch();
        Signs.SignFinder.Seed();
        Text = new Animation.TextAnimator();
        Screens = new Animation.ScreenPlayer();
        Restore = new Animation.ScreenRestore();
        Stored = new Animation.StoredAnims();
        SignLink.Pictures.PictureFolder.Find();   // the pictures' folder, before anything picks or plays
        SignLink.Pictures.StockPictures.Place(SignLink.Pictures.PictureImporter.Folder);   // the pictures shipped with the plugin, placed in that folder
        Preview = new SignLink.UI.ContentPreview();   // the menu's content previews
        refresh = new Signs.FastRefresh(Text);
        gameObject.AddComponent<SignLink.UI.SignLinkWindow>();   // the window
        instance = this;
        // When the cap is raised, GIFs that were stopped are allowed to start again.
        PluginConfig.GifMemory.SettingChanged += (_, _) => Restore.RoomFreed();   // a raised frame memory cap lets stopped GIFs start
        Log.LogInfo($"{Name} {Version} loaded");
        Commands.Register();   // the game's own /signlink console command, if its console is there
    }

    internal static bool ApiRunning => false;

    // The classes whose patches were applied.
    private static readonly HashSet<Type> patched = new HashSet<Type>();
    public static bool Patched(Type t) => patched.Contains(t);

    private void Patch()
    {
        foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
        {
            if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
            // A class that cannot be patched (a method missing from this game build) must not take the
            // whole mod down: its feature stays off, the rest keep working.
            try { harmony.CreateClassProcessor(type).Patch(); patched.Add(type); }
            catch (Exception e) { Log.LogWarning($"{type.Name} not applied, that feature is off: {e.Message}"); }
        }
    }

    // Each frame: the queued jobs, the copied password's time limit, then every part's step.
    private void Update()
    {
        MainThread.Drain();
        float now = Time.unscaledTime;
        ForgetCopiedPassword(now);
        // The step array is built on the first Update and not in Awake, after all the parts it
        // refers to exist.
        steps ??= new Action<float>[]
        {
            Text.Step, Screens.Step, Restore.Step, Stored.Step, refresh.Step, Signs.SignMove.Step,
        };
        for (int i = 0; i < steps.Length; i++) Safe(i, now);
    }

    private void Safe(int which, float now)
    {
        if (off[which]) return;
        try
        {
            steps[which](now);
            // A success resets the count, so only three failures in a row switch a step off;
            // failures that are spread out never do.
            failures[which] = 0;
        }
        catch (Exception e)
        {
            if (++failures[which] >= 3)
            {
                off[which] = true;
                Log.LogError($"{StepNames[which]}: failed three times in a row, off until the next start: {e}");
            }
            else Log.LogWarning($"{StepNames[which]}: {e.Message}");
        }
    }

    // the copied password leaves the clipboard 30 s after it was copied, or when the plugin closes
    private static void ForgetCopiedPassword(float now, bool closing = false)
    {
        if (copiedPassword == null || (!closing && now < copiedUntil)) return;
        string held = copiedPassword;
        copiedPassword = null;
        // The clipboard is cleared only if it still holds the password, so anything the player
        // copied afterwards is left alone.
        try { if (GUIUtility.systemCopyBuffer == held) GUIUtility.systemCopyBuffer = ""; }   // cleared only while it is still ours
        catch (Exception e) { Log.LogDebug("the clipboard: " + e.Message); }   // no clipboard to clear: nothing was left in it
    }

    private static string copiedPassword;
    private static float copiedUntil;

    // the window copied a password to the clipboard
    internal static void PasswordCopied(string password)
    {
        // An empty password is not tracked, so nothing gets cleared for it.
        copiedPassword = string.IsNullOrEmpty(password) ? null : password;
        copiedUntil = Time.unscaledTime + 30;
    }

    // unloading: the clipboard, the animations, the materials and the patches
    private void OnDestroy()
    {
        // closing bypasses the 30 s limit, so the password leaves the clipboard at once.
        ForgetCopiedPassword(0, true);
        try { Text?.Stop(null); Stored?.StopAll(); } catch (Exception e) { Log.LogDebug("unload: " + e.Message); }
        Screens?.StopAll();   // before the materials go
        Animation.ScreenPlayer.DropLitMaterial();
        harmony?.UnpatchSelf();
        Log.LogInfo($"{Name} {Version} unloaded");
    }
}
