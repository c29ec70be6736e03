/*
 * Sends a plain, non-hold interact on a sign that PictureSign says opens to the SignLink window
 * instead of the game's own handling, after an area access check.
 */
using System;
using HarmonyLib;
using SignLink.Signs;
using SignLink.UI;

namespace SignLink.Patches
{
    [HarmonyPatch(typeof(Sign), nameof(Sign.Interact))]
    internal static class PictureSignInteractPatch
    {
        private static bool off;

        private static bool Prefix(Sign __instance, bool hold, ref bool __result)
        {
            // Even when switched off, signs whose saved text exceeds the limit are still kept from
            // the game's handling and report no interaction.
            if (off)
                return !Long(__instance, ref __result);
            try
            {
                if (hold || !PictureSign.Opens(__instance) || !SignLinkWindow.Instance)
                    return true;
                // The prefix returns false whether or not access is granted, so the game's
                // handling never runs here; __result carries the access outcome.
                __result = PrivateArea.CheckAccess(__instance.transform.position, 0, true, false);
                if (__result)
                    SignLinkWindow.Instance.OpenFor(__instance);
                return false;
            }
            catch (Exception e)
            {
                off = true;
                Plugin.Log.LogWarning("PictureSignInteractPatch is off after an error: " + e.Message);
                return !Long(__instance, ref __result);
            }
        }

        /// <summary>
        /// Any exception while reading the text counts as not long.
        /// </summary>
        private static bool Long(Sign s, ref bool result)
        {
            try
            {
                if (s && SignText.SavedText(s).Length > s.m_characterLimit)
                {
                    result = false;
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }
    }
}
