/*
 * Takes over two kinds of player input while the SignLink window is open. After Player.Update,
 * UsePatch reads the Use button. It then reopens the window on a hovered sign the player can
 * access, stops doodad control, or passes the interaction on. After PlayerController.FixedUpdate,
 * WalkPatch rebuilds movement controls from the buttons and applies them with SetControls. Both
 * set InputBlockPatch.Bypass only for the TakeInput call and reset it in a finally block.
 */
using HarmonyLib;
using SignLink.UI;
using UnityEngine;

namespace SignLink.Patches
{
    // Using a sign while the window is open reopens the window on that sign; using
    // anything else goes to the ordinary interaction.
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class UsePatch
    {
        private static void Postfix(Player __instance)
        {
            if (!SignLinkWindow.IsOpen || __instance != Player.m_localPlayer) return;
            if (!__instance.m_nview || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
            if (GUIUtility.keyboardControl != 0 || Hud.InRadial()) return;

            bool down = ZInput.GetButtonDown("Use");
            // held is true only on frames after the press, so a new press is never treated as a
            // hold.
            bool held = !down && ZInput.GetButton("Use");
            if (!down && !held) return;

            InputBlockPatch.Bypass = true;
            bool take;
            // The finally block resets Bypass even if TakeInput throws, so it never stays set.
            try { take = __instance.TakeInput(); }
            finally { InputBlockPatch.Bypass = false; }
            if (!take) return;

            GameObject hovering = __instance.m_hovering;
            if (!hovering)
            {
                if (down && __instance.m_doodadController != null) __instance.StopDoodadControl();
                return;
            }

            Sign sign = hovering.GetComponentInParent<Sign>();
            if (sign)
            {
                // Only a fresh press opens the window; holding Use over a sign does nothing.
                if (down && SignLinkWindow.Instance && PrivateArea.CheckAccess(sign.transform.position))
                    SignLinkWindow.Instance.OpenFor(sign);
                return;
            }

            bool alt = ZInput.GetButton("AltPlace");
            __instance.Interact(hovering, held, alt);
        }
    }

    // While the window is open, the walking input is read here and handed to the character.
    [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
    internal static class WalkPatch
    {
        /// <summary>
        /// These hold the previous frame's button states, used to detect new presses. All of them
        /// are cleared whenever the window is closed.
        /// </summary>
        private static bool lastJump, lastRun, toggledRun, lastCrouch;

        private static void Postfix(PlayerController __instance)
        {
            if (!SignLinkWindow.IsOpen) { lastJump = lastRun = toggledRun = lastCrouch = false; return; }

            Player p = __instance.m_character;
            if (!p || (__instance.m_nview && !__instance.m_nview.IsOwner())) return;
            if (GUIUtility.keyboardControl != 0) return;

            InputBlockPatch.Bypass = true;
            bool take;
            try { take = __instance.TakeInput(false); }
            finally { InputBlockPatch.Bypass = false; }
            if (!take) return;

            Vector3 dir = Vector3.zero;
            if (ZInput.GetButton("Forward")) dir.z++;
            if (ZInput.GetButton("Backward")) dir.z--;
            if (ZInput.GetButton("Left")) dir.x--;
            if (ZInput.GetButton("Right")) dir.x++;
            // A diagonal would have a length of about 1.41, and normalizing brings it back to 1.
            if (dir.magnitude > 1f) dir.Normalize();

            bool jump = ZInput.GetButton("Jump"), jumpDown = jump && !lastJump; lastJump = jump;
            bool run = ZInput.GetButton("Run");
            // With toggle run on, each new press of Run flips toggledRun.
            if (ZInput.ToggleRun) { if (run && !lastRun) toggledRun = !toggledRun; }
            else toggledRun = false;
            lastRun = run;
            bool doRun = (ZInput.ToggleRun ? toggledRun : run) && p.GetStamina() > 0f;

            bool autoRun = ZInput.GetButton("AutoRun");
            bool crouch = ZInput.GetButton("Crouch"), crouchDown = crouch && !lastCrouch; lastCrouch = crouch;

            // When nothing is pressed, the character's controls are left as the game's own
            // FixedUpdate set them.
            if (dir.sqrMagnitude < 0.0001f && !jumpDown && !autoRun && !crouchDown) return;
            p.SetControls(dir, false, false, false, false, false, false, jumpDown, crouchDown, doRun, autoRun, false);
        }
    }
}
