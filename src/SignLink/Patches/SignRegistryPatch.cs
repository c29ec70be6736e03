/*
 * Registers every sign with SignFinder right after the game's Awake runs on it.
 */
using HarmonyLib;
using SignLink.Signs;

namespace SignLink.Patches
{
    [HarmonyPatch(typeof(Sign), "Awake")]
    internal static class SignRegistryPatch
    {
        private static void Postfix(Sign __instance) => SignFinder.Register(__instance);
    }
}
