/*
 * Registers every sign with SignFinder as it wakes. While the LogSlowSigns setting is on, it also
 * times each sign's hover text and text refresh and logs the slow ones. The timing prefixes store
 * a Stopwatch timestamp in Harmony's __state, or 0 when timing is off or disabled, and the
 * postfixes pass it to SlowSign.Report.
 */
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace SignLink.Patches
{
    /// <summary>Registers each sign as it wakes.</summary>
    [HarmonyPatch(typeof(Sign), nameof(Sign.Awake))]
    static class SignRegistryPatch
    {
        static void Postfix(Sign __instance) { global::SignLink.Signs.SignFinder.Register(__instance); }
    }

    /// <summary>LogSlowSigns: logs a sign's hover text or text refresh that took 30 ms or more, at most once every 10 seconds.</summary>
    static class SlowSign
    {
        /// <summary>
        /// Starting at -100 lets the first slow call log at once.
        /// </summary>
        private static float lastLog = -100f;
        private static bool off;

        /// <summary>Only timed while LogSlowSigns is on.</summary>
        public static long Now() { return off || !PluginConfig.LogSlowSigns.Value ? 0L : Stopwatch.GetTimestamp(); }
        public static void Report(Sign s, string what, long started)
        {
            if (off || started == 0L) return;
            try
            {
                // Example: a tick difference of 450,000 at a Frequency of 10,000,000 gives 45 ms.
                double ms = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
                if (ms < 30.0 || Time.unscaledTime - lastLog < 10f) return;
                lastLog = Time.unscaledTime;
                Plugin.Log.LogInfo(string.Format("slow sign {0}: {1:0} ms on {2} ({3} characters, ", what, ms, Signs.SignFinder.Id(s), Signs.SignText.SavedText(s).Length)
                    + "SignLink's hover line " + (PictureSign.Hovers(s) ? "on" : "off") + ")");
            }
            catch (System.Exception e) { off = true; Plugin.Log.LogWarning("SlowSignPatch is off after an error: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Sign), nameof(Sign.GetHoverText))]
    static class SlowHoverPatch
    {
        /// <summary>
        /// First and Last priority make the timed span cover the other prefixes and postfixes on
        /// GetHoverText, such as SignLink's own hover patch.
        /// </summary>
        [HarmonyPriority(Priority.First)] static void Prefix(out long __state) { __state = SlowSign.Now(); }
        [HarmonyPriority(Priority.Last)] static void Postfix(Sign __instance, long __state) { SlowSign.Report(__instance, "hover text", __state); }
    }

    /// <summary>Times the game's text refresh of a sign.</summary>
    [HarmonyPatch(typeof(Sign), nameof(Sign.UpdateText))]
    static class SlowUpdatePatch
    {
        static void Prefix(out long __state) { __state = SlowSign.Now(); }
        static void Postfix(Sign __instance, long __state) { SlowSign.Report(__instance, "text refresh", __state); }
    }
}
