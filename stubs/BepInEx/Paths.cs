// Stand-in for BepInEx's Paths: the loader's folders under a root the host may set (default ./BepInEx).
using System.IO;

namespace BepInEx;

public static class Paths
{
    private static string root;

    // Unset, the root follows the working folder, so a host that changes folder first still gets its own.
    public static string BepInExRootPath
    {
        get => root ?? Path.GetFullPath("BepInEx");
        set => root = value == null ? null : Path.GetFullPath(value);
    }

    public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    public static string CachePath => Path.Combine(BepInExRootPath, "cache");
}
