// Stand-in for the loader's Harmony fork call UnpatchSelf, over plain Lib.Harmony.
namespace HarmonyLib;

public static class LoaderHarmonyExtensions
{
    // Undoes every patch made under this instance's id and leaves other owners' patches alone.
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
