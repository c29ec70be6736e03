/*
 * Keeps InventoryGui.Show from running while the SignLink window is open.
 */
using HarmonyLib;
using SignLink.UI;

namespace SignLink.Patches
{
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    internal static class InventoryBlockPatch
    {
        private static bool Prefix()
        {
            return !SignLinkWindow.IsOpen;
        }
    }
}
