using HarmonyLib;
using UnityEngine;
using SignLink.UI;

namespace SignLink.Patches
{
    /// <summary>Scrolling over SignLink's window, or while one of its controls is held, does not reach the game.</summary>
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
    static class ScrollBlockPatch
    {
        static void Postfix(ref float __result)
        {
            // Right-look keeps its scrolling. A nonzero hotControl means an IMGUI control is being
            // dragged.
            if (SignLinkWindow.IsOpen && !RightLook.Active && (SignLinkWindow.PointerOver || GUIUtility.hotControl != 0)) __result = 0f;
        }
    }
}
