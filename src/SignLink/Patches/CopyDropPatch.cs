using HarmonyLib;
using UnityEngine;

namespace SignLink.Patches
{
    // A sign marked as a copy or a free sign drops no resources when it is removed.
    [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
    internal static class CopyDropPatch
    {
        private static bool off;

        private static bool Prefix(Piece __instance)
        {
            // After the first exception the game's own method always runs.
            if (off)
                return true;
            try
            {
                // Unity's bool conversion treats destroyed objects as missing.
                ZNetView nv = __instance && __instance.m_nview ? __instance.m_nview : null;
                ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                // Either marker being nonzero counts.
                bool marked = z != null && (z.GetInt(Signs.SignBuilder.CopyKey) != 0 || z.GetInt(Signs.SignBuilder.FreeKey) != 0);
                return !marked || !__instance.GetComponent<Sign>(); // run the real method for a marked piece that is not a sign
            }
            catch (System.Exception e)
            {
                off = true; // a patch that keeps hitting an error must not cost every removal
                Plugin.Log.LogWarning("CopyDropPatch is off after an error: " + e.Message);
                return true;
            }
        }
    }

    // Takes every <sprite> tag off a sign's hover text.
    [HarmonyPatch(typeof(Sign), nameof(Sign.GetHoverText))]
    internal static class HoverTextPatch
    {
        private static bool off;

        private static void Postfix(ref string __result)
        {
            if (off)
                return;
            try
            {
                // IndexOf first, so hovers without a sprite tag skip the regex.
                if (__result != null && __result.IndexOf("<sprite", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    __result = SpriteTag.Replace(__result, "");
            }
            catch (System.Exception e)
            {
                off = true; // a patch that keeps hitting an error must not cost every hover
                Plugin.Log.LogWarning("HoverTextPatch is off after an error: " + e.Message);
            }
        }

        private static readonly System.Text.RegularExpressions.Regex SpriteTag =
            new System.Text.RegularExpressions.Regex(@"<sprite[^<>]*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    // With our panel open, the game treats text input as visible, so its own key handling stays out.
    [HarmonyPatch(typeof(TextInput), nameof(TextInput.IsVisible))]
    internal static class InputBlockPatch
    {
        // While set, the game's own answer is kept, so its input checks can be asked as they are.
        private static bool Bypass;

        internal static bool GameTakes<T>(T on, System.Func<T, bool> takeInput)
        {
            // Reset in finally, so a throwing check never leaves the IsVisible patch bypassed.
            Bypass = true;
            try
            {
                return takeInput(on);
            }
            finally
            {
                Bypass = false;
            }
        }

        private static void Postfix(ref bool __result)
        {
            // While the panel is open, IsVisible reports true unless the call comes through
            // GameTakes.
            if (SignLink.UI.SignLinkWindow.IsOpen && !Bypass)
                __result = true;
        }
    }

    // With our panel open, the inventory does not open.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    internal static class InventoryBlockPatch
    {
        private static bool Prefix()
        {
            // Returning false skips Show.
            return !SignLink.UI.SignLinkWindow.IsOpen;
        }
    }

    // Holding the right mouse button with our panel open turns the camera, as long as the
    // press did not start over the panel or another control.
    internal static class RightLook
    {
        private static Vector2 from;
        private static int settle; // frames after the grab before the mouse is read
        private static int warpIn = -1;

        public static bool Active { get; private set; }

        // The look delta for this frame, or zero when the camera is not being turned.
        public static Vector2 Step(PlayerController pc)
        {
            // warpIn counts down once per Step. The cursor is warped on the frame it drops below
            // zero, and only if the panel is still open and a mouse exists.
            if (warpIn >= 0 && --warpIn < 0 && SignLink.UI.SignLinkWindow.IsOpen && UnityEngine.InputSystem.Mouse.current != null)
                UnityEngine.InputSystem.Mouse.current.WarpCursorPosition(from); // back where the grab started
            if (Active)
            {
                // The look ends as soon as the button is released, the panel closes or Wanted
                // fails.
                if (Input.GetMouseButton(1) && SignLink.UI.SignLinkWindow.IsOpen && Wanted(pc))
                    return Turn();
                End();
                return Vector2.zero;
            }
            // A press over our panel, or one a control is taking, starts no grab.
            if (!SignLink.UI.SignLinkWindow.IsOpen || !Input.GetMouseButtonDown(1) || SignLink.UI.SignLinkWindow.PointerOver
                || UnityEngine.GUIUtility.hotControl != 0 || UnityEngine.GUIUtility.keyboardControl != 0)
                return Vector2.zero;
            if (!Plugin.Patched(typeof(LookCursorPatch)))
                return Vector2.zero; // without the cursor lock the look cannot work
            if (!Wanted(pc))
                return Vector2.zero;
            Active = true;
            // from is the screen position the cursor is warped back to after the look ends.
            from = Input.mousePosition;
            warpIn = -1;
            // The first two Turn calls return zero.
            settle = 2;
            return Vector2.zero;
        }

        private static void End()
        {
            Active = false;
            // The cursor is not warped here; Step does it when warpIn runs out.
            warpIn = 2; // the cursor is put back two frames later
        }

        // The player takes input, and no inventory, radial menu or popup is open.
        private static bool Wanted(PlayerController pc)
        {
            // TakeInput is asked with Bypass set, so the IsVisible patch keeps the game's own
            // answer during the check.
            return InputBlockPatch.GameTakes(pc, c => c.TakeInput(true))
                && !pc.InInventoryEtc() && !Hud.InRadial() && !UnifiedPopup.IsVisible();
        }

        public static bool Holding
        {
            get { return Active && SignLink.UI.SignLinkWindow.IsOpen && Input.GetMouseButton(1) && Player.m_localPlayer; }
        }

        public static void Stop()
        {
            if (Active)
                End();
        }

        // The mouse delta times the game's mouse sensitivity, inverted when the game inverts it.
        // The first frames after a grab give zero.
        private static Vector2 Turn()
        {
            if (settle > 0)
            {
                settle--;
                return Vector2.zero;
            }
            Vector2 delta = ZInput.GetMouseDelta() * PlayerController.m_mouseSens;
            if (PlayerController.m_invertMouse)
                delta.y *= -1;
            return delta;
        }
    }

    // Applies the right-button look to the local player.
    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.LateUpdate))]
    internal static class LookPatch
    {
        private static bool off;

        private static void Postfix(PlayerController __instance)
        {
            if (off)
                return;
            try
            {
                Player self = __instance.m_character;
                // Controllers of other players are left alone.
                if (!self || self != Player.m_localPlayer)
                    return;
                Vector2 delta = RightLook.Step(__instance);
                // Active is read after Step, which can start or end the look. SetMouseLook is
                // called throughout the look, including zero deltas while settling.
                if (RightLook.Active)
                    self.SetMouseLook(delta);
            }
            catch (System.Exception e)
            {
                off = true; // a patch that throws each frame must not cost every game its look
                // Stop starts the cursor return instead of leaving the look active.
                RightLook.Stop();
                Plugin.Log.LogWarning("LookPatch is off after an error: " + e.Message);
            }
        }
    }

    // While the right-button look is held, the cursor is locked and hidden, and the game's
    // own mouse capture is skipped.
    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture))]
    internal static class LookCursorPatch
    {
        private static bool Prefix()
        {
            // Returning false skips the game's own mouse capture.
            if (!RightLook.Holding)
                return true;
            ZCursor.LockState = CursorLockMode.Locked;
            ZCursor.Hide();
            return false;
        }
    }
}
