using HarmonyLib;
using SignLink.UI;
using UnityEngine;

namespace SignLink.Patches
{
    // While the window is open and the pointer is over it (or a control is held),
    // the world doesn't get to scroll.
    [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
    internal static class ScrollBlockPatch
    {
        private static void Postfix(ref float __result)
        {
            // Scroll from a held control is also swallowed, so dragging a slider that leaves the
            // window doesn't zoom the camera.
            if (SignLinkWindow.IsOpen && (SignLinkWindow.PointerOver || GUIUtility.hotControl != 0)) __result = 0f;
        }
    }
}
