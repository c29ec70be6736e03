/*
 * Harmony patches that let the player act and move while SignLink's window is open, plus one that
 * pauses wear. StepWearPatch skips WearNTear.UpdateWear for pieces that SignMove reports as
 * paused. UsePatch runs after Player.Update and handles the Use key itself. WalkPatch runs after
 * PlayerController.FixedUpdate and passes the movement keys to the player. Both return early when
 * a text field has keyboard focus or when InputBlockPatch.GameTakes returns false. Each patch
 * disables itself on its first exception.
 */
using HarmonyLib;
using UnityEngine;
using SignLink.Signs;
using SignLink.UI;

namespace SignLink.Patches
{
    /// <summary>Skips the game's wear update on a piece that SignMove holds paused.</summary>
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateWear))]
    static class StepWearPatch
    {
        internal static bool Off;
        /// <summary>
        /// Returning false skips the game's UpdateWear, so a paused piece gets no wear update that
        /// frame.
        /// </summary>
        static bool Prefix(WearNTear __instance) { if (Off) return true; try { return !SignMove.Paused(__instance); } catch (System.Exception e) { Off = true; Plugin.Log.LogWarning("StepWearPatch is off after an error: " + e.Message); return true; } }
    }

    /// <summary>Use while SignLink's window is open: a hovered sign opens in the window, anything else hovered is interacted with, and with nothing hovered a pressed Use stops doodad control.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    static class UsePatch
    {
        private static bool off;
        static void Postfix(Player __instance) { if (off) return; try { Run(__instance); } catch (System.Exception e) { off = true; Plugin.Log.LogWarning("UsePatch is off after an error: " + e.Message); } }
        static void Run(Player __instance)
        {
            if (!SignLinkWindow.IsOpen || __instance != Player.m_localPlayer) return;
            if (!__instance.m_nview || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
            if (GUIUtility.keyboardControl != 0 || Hud.InRadial()) return;
            // held is true only on the frames after the press, so one press gives down once and
            // held after that.
            bool down = ZInput.GetButtonDown("Use"), held = !down && ZInput.GetButton("Use");
            if (!down && !held) return;
            if (!InputBlockPatch.GameTakes(__instance, p => p.TakeInput())) return;
            GameObject h = __instance.m_hovering;
            // With nothing hovered, only a fresh press ends doodad control.
            if (!h) { if (down && __instance.m_doodadController != null) __instance.StopDoodadControl(); return; }
            Sign sign = h.GetComponentInParent<Sign>();
            // A hovered sign never reaches the game's Interact: it opens in the window on a fresh
            // press when the window exists and the access check passes, and a held key does
            // nothing.
            if (sign) { if (down && SignLinkWindow.Instance && PrivateArea.CheckAccess(sign.transform.position, 0f, true, false)) SignLinkWindow.Instance.OpenFor(sign); return; }
            bool alt = ZInput.GetButton("AltPlace");
            // Other objects go to the game's Interact, with held as the hold flag and AltPlace as
            // the alt flag.
            __instance.Interact(h, held, alt);
        }
    }

    /// <summary>While SignLink's window is open and no text field has focus, the move, jump, run, auto-run and crouch keys still steer the player.</summary>
    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.FixedUpdate))]
    static class WalkPatch
    {
        private static bool off;
        static void Postfix(PlayerController __instance) { if (off) return; try { Run(__instance); } catch (System.Exception e) { off = true; Plugin.Log.LogWarning("WalkPatch is off after an error: " + e.Message); } }
        static void Run(PlayerController __instance)
        {
            // Clearing the edge state when the window closes means a key already held when it
            // reopens counts as a new press.
            if (!SignLinkWindow.IsOpen) { lastCrouch = toggledRun = lastRun = lastJump = false; return; }
            Player p = __instance.m_character;
            if (!p || __instance.m_nview && !__instance.m_nview.IsOwner()) return;
            if (GUIUtility.keyboardControl != 0) return;
            if (!InputBlockPatch.GameTakes(__instance, c => c.TakeInput(false))) return;
            Vector3 dir = Vector3.zero;
            if (ZInput.GetButton("Forward")) dir.z++;
            if (ZInput.GetButton("Backward")) dir.z--;
            if (ZInput.GetButton("Left")) dir.x--;
            if (ZInput.GetButton("Right")) dir.x++;
            // A diagonal has a length of about 1.41 and is scaled back to 1, so it is no faster
            // than a straight move.
            if (dir.magnitude > 1f) dir.Normalize();
            bool jump = ZInput.GetButton("Jump");
            bool jumpDown = jump && !lastJump;
            lastJump = jump;
            bool run = ZInput.GetButton("Run");
            if (ZInput.ToggleRun)
            {
                // With toggle run, each new press of Run flips toggledRun; for example, press,
                // release and press again leaves it off.
                if (run && !lastRun) toggledRun = !toggledRun;
            }
            else toggledRun = false;
            lastRun = run;
            // Running also needs stamina above zero.
            bool doRun = (ZInput.ToggleRun ? toggledRun : run) && p.GetStamina() > 0f;
            bool autoRun = ZInput.GetButton("AutoRun");
            bool crouch = ZInput.GetButton("Crouch");
            bool crouchDown = crouch && !lastCrouch;
            lastCrouch = crouch;
            // Nothing held and nothing tapped: leave the frame alone (no SetControls spam).
            if (dir.sqrMagnitude < 0.0001f && !jumpDown && !autoRun && !crouchDown) return;
            // Jump and crouch are passed as edges, so holding either one triggers it once per
            // press.
            p.SetControls(dir, false, false, false, false,
                false, false, jumpDown, crouchDown,
                doRun, autoRun, false);
        }
        /// <summary>
        /// Kept across FixedUpdate calls so that a new press can be told apart from a held key.
        /// </summary>
        private static bool lastJump, lastRun, toggledRun, lastCrouch;
    }
}
