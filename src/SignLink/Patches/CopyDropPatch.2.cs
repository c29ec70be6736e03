/*
 * Keeps a sign from dropping its build resources when its ZDO carries a nonzero copy or free mark;
 * all other pieces drop as usual.
 */
using System;
using HarmonyLib;
using SignLink.Signs;

namespace SignLink.Patches
{
    [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
    internal static class CopyDropPatch
    {
        /// <summary>
        /// Set on the first exception so the prefix lets every later call run unchanged for as long
        /// as the process runs.
        /// </summary>
        private static bool off;

        private static bool Prefix(Piece __instance)
        {
            if (off)
                return true;
            try
            {
                ZNetView nv = __instance ? __instance.m_nview : null;
                ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                if (z == null || (z.GetInt(SignBuilder.CopyKey, 0) == 0
                    && z.GetInt(SignBuilder.FreeKey, 0) == 0))
                    return true;
                // Returning false makes Harmony skip DropResources, so marked pieces without a
                // Sign still drop normally.
                return !__instance.GetComponent<Sign>();
            }
            catch (Exception e)
            {
                off = true;
                Plugin.Log.LogWarning("CopyDropPatch is off after an error: " + e.Message);
                return true;
            }
        }
    }
}
