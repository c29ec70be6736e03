/*
 * Skips WearNTear.UpdateWear for pieces SignMove reports as paused, by returning false from the
 * prefix. After any exception the patch turns itself off and lets the original run.
 */
using HarmonyLib;
using SignLink.Signs;
using UnityEngine;

namespace SignLink.Patches
{
    // UpdateWear doesn't run for a piece that SignMove holds paused.
    [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
    internal static class StepWearPatch
    {
        internal static bool Off;

        private static bool Prefix(WearNTear __instance)
        {
            if (Off) return true;
            try { return !SignMove.Paused(__instance); }
            catch (System.Exception e) { Off = true; Plugin.Log.LogWarning("StepWearPatch is off after an error: " + e.Message); return true; }
        }
    }
}
