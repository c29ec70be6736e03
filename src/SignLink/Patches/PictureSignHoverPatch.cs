/*
 * Replaces a sign's hover text with PictureSign's description line when PictureSign.Hovers accepts
 * the sign, adding a use-key prompt to open it in SignLink only if the sign opens there and the
 * area access check passes.
 */
using System;
using HarmonyLib;
using SignLink.Signs;

namespace SignLink.Patches
{
    [HarmonyPatch(typeof(Sign), nameof(Sign.GetHoverText))]
    internal static class PictureSignHoverPatch
    {
        private static bool off;

        private static bool Prefix(Sign __instance, ref string __result)
        {
            if (off)
                return true;
            try
            {
                if (!PictureSign.Hovers(__instance))
                    return true;
                string line = PictureSign.Line(__instance);
                __result = !PictureSign.Opens(__instance) || !PrivateArea.CheckAccess(__instance.transform.position, 0, false, false)
                    ? line
                    : line + "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>]") + " Open in SignLink";
                // Returning false keeps the game from building its own hover text.
                return false;
            }
            catch (Exception e)
            {
                off = true;
                Plugin.Log.LogWarning("PictureSignHoverPatch is off after an error: " + e.Message);
                return true;
            }
        }
    }
}
