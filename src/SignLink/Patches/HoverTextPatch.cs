/*
 * Removes sprite tags from the hover text a sign returns, after the game has built it.
 */
using System;
using System.Text.RegularExpressions;
using HarmonyLib;

namespace SignLink.Patches
{
    [HarmonyPatch(typeof(Sign), nameof(Sign.GetHoverText))]
    internal static class HoverTextPatch
    {
        private static bool off;

        /// <summary>
        /// Matches from "&lt;sprite" to the next '&gt;' with no '&lt;' between, case-insensitively.
        /// </summary>
        private static readonly Regex SpriteTag = new Regex(@"<sprite[^<>]*>",
            RegexOptions.IgnoreCase);

        private static void Postfix(ref string __result)
        {
            if (off)
                return;
            try
            {
                // The plain IndexOf test spares running the regex on text with no sprite tag.
                if (__result != null && __result.IndexOf("<sprite", StringComparison.OrdinalIgnoreCase) >= 0)
                    __result = SpriteTag.Replace(__result, "");
            }
            catch (Exception e)
            {
                // After one failure, every later result is left as the game built it.
                off = true;
                Plugin.Log.LogWarning("HoverTextPatch is off after an error: " + e.Message);
            }
        }
    }
}
