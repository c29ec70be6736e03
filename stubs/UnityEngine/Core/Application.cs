// Stand-in for UnityEngine's Application, Screen, Time and QualitySettings: values the host sets and drives.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine;

public static class Application
{
    static string persistentPath;

    // Host side: every URL the code asked to open, oldest first; nothing is opened.
    public static readonly List<string> OpenedUrls = new();

    // A folder under the working folder unless the host sets another.
    public static string persistentDataPath
    {
        get => persistentPath ??= Path.Combine(Directory.GetCurrentDirectory(), "GameData");
        set => persistentPath = value;
    }

    public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;

    public static event Action quitting;

    public static void OpenURL(string url) => OpenedUrls.Add(url);
}

public enum RuntimePlatform
{
    WindowsPlayer = 2,
    LinuxPlayer = 13,
}

public static class Screen
{
    public static int width { get; } = 1920;
    public static int height { get; } = 1080;
}

public static class Time
{
    public static float unscaledTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    public static float time { get; private set; }
    public static float deltaTime { get; private set; }
    public static float timeScale { get; set; } = 1f;
    public static int frameCount { get; private set; }

    // Host side: one frame of the given length has passed.
    public static void Advance(float seconds)
    {
        unscaledDeltaTime = seconds;
        unscaledTime += seconds;
        deltaTime = seconds * timeScale;
        time += deltaTime;
        frameCount++;
    }
}

public enum ColorSpace
{
    Uninitialized = -1,
    Gamma = 0,
    Linear = 1,
}

public static class QualitySettings
{
    // Host-settable: which space the game renders in.
    public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
}

public enum CursorLockMode
{
    None,
    Locked,
    Confined,
}
