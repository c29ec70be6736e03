/*
 * Measures how long a sign's hover text and text refresh take. Harmony prefix and postfix pairs
 * pass a Stopwatch timestamp through __state. Now returns 0 when logging is disabled or reporting
 * has been switched off, and Report treats 0 as nothing to measure. Calls over 30 ms are logged
 * with the sign's id and text length, at most once per 10 seconds of unscaled time.
 */
using System.Diagnostics;
using HarmonyLib;
using SignLink.Signs;
using UnityEngine;

namespace SignLink.Patches
{
    internal static class SlowSign
    {
        /// <summary>
        /// Starting at -100 lets the first slow call log immediately.
        /// </summary>
        private static float lastLog = -100f;
        private static bool off;

        public static long Now() => off || !PluginConfig.LogSlowSigns.Value ? 0 : Stopwatch.GetTimestamp();

        public static void Report(Sign s, string what, long started)
        {
            if (off || started == 0) return;

            try
            {
                double ms = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
                if (ms < 30 || Time.unscaledTime - lastLog < 10f) return;
                lastLog = Time.unscaledTime;

                Plugin.Log.LogInfo($"slow sign {what}: {ms:0} ms on {SignFinder.Id(s)} ({SignText.SavedText(s).Length} characters, " +
                                   "SignLink's hover line " + (PictureSign.Hovers(s) ? "on" : "off") + ")");
            }
            catch (System.Exception e)
            {
                // Any failure while building the log line turns off further timing and reporting
                // for the rest of the session.
                off = true;
                Plugin.Log.LogWarning("SlowSignPatch is off after an error: " + e.Message);
            }
        }
    }

    // Times the sign's hover text and its text refresh; anything over 30 ms is logged,
    // at most once every 10 seconds.
    [HarmonyPatch(typeof(Sign), "GetHoverText")]
    internal static class SlowHoverPatch
    {
        /// <summary>
        /// First and Last priorities put other patches' hover work inside the measured span.
        /// </summary>
        [HarmonyPriority(Priority.First)] private static void Prefix(out long __state) => __state = SlowSign.Now();
        [HarmonyPriority(Priority.Last)] private static void Postfix(Sign __instance, long __state) => SlowSign.Report(__instance, "hover text", __state);
    }

    [HarmonyPatch(typeof(Sign), "UpdateText")]
    internal static class SlowUpdatePatch
    {
        private static void Prefix(out long __state) => __state = SlowSign.Now();
        private static void Postfix(Sign __instance, long __state) => SlowSign.Report(__instance, "text refresh", __state);
    }
}
