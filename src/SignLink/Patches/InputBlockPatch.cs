/*
 * Makes the game treat TextInput as visible while the SignLink window is open, unless Bypass is
 * set.
 */
using HarmonyLib;
using SignLink.UI;

namespace SignLink.Patches
{
    [HarmonyPatch(typeof(TextInput), nameof(TextInput.IsVisible))]
    internal static class InputBlockPatch
    {
        internal static bool Bypass;

        private static void Postfix(ref bool __result)
        {
            if (SignLinkWindow.IsOpen && !Bypass)
                __result = true;
        }
    }
}
