using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SignLink.Animation;
using SignLink.Pictures;
using SignLink.Signs;
using SignLink.UI;
using Kit = CynoVex.Kit;

namespace SignLink
{
    // SignLink's entry point. It owns the plugin's life (Awake, OnDestroy) and the one per-frame
    // `Update` that drives every per-frame system in a fixed order. A system that throws is logged
    // as a warning; one that fails three frames in a row is switched off for the rest of the session.
    [BepInPlugin(Guid, Name, Version)]
    [BepInProcess("valheim.exe")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "CynoVex.SignLink";
        public const string Name = "SignLink";
        public const string Version = "1.2.0";

        internal static ManualLogSource Log;
        internal static ScreenPlayer Screens;
        internal static ScreenRestore Restore;
        internal static StoredAnims Stored;
        internal static ContentPreview Preview;

        private Harmony harmony;

        // The per-frame systems, in the order the frame runs them. `failures[i]` counts consecutive
        // per-frame crashes and `off[i]` is set once we give up on a system for the rest of the session.
        private readonly int[] failures = new int[StepNames.Length];
        private readonly bool[] off = new bool[StepNames.Length];
        private static readonly string[] StepNames =
            { "screens", "screens restored", "saved animations", "sign moves" };
        private Action<float>[] steps;

        // Types whose `[HarmonyPatch]` class was applied.
        private static readonly HashSet<Type> patched = new HashSet<Type>();
        /// <summary>
        /// Lets features check whether their patch class applied.
        /// </summary>
        public static bool Patched(Type t) => patched.Contains(t);

        private void Awake()
        {
            // The log comes first, and thrown main-thread jobs are sent to it before anything else
            // runs.
            Log = Logger;
            MainThread.Report = e => Log.LogError(e);
            Languages();
            PluginConfig.Bind(Config);
            // The plugin Guid is the Harmony id, which OnDestroy's UnpatchSelf uses to remove only
            // these patches.
            harmony = new Harmony(Guid);
            Patch();

            // These are created before the starts, the window and the first Update, which all use
            // them.
            Screens = new ScreenPlayer();
            Restore = new ScreenRestore();
            Stored = new StoredAnims();
            Preview = new ContentPreview();

            // A start that throws is logged, and the rest still run.
            TryStart("the loaded signs", SignFinder.Seed);
            TryStart("the images folder", PictureFolder.Find);
            // The stock pictures, placed into the pictures folder.
            TryStart("the stock pictures",
                () => StockPictures.Place(PictureImporter.Folder));

            gameObject.AddComponent<SignLinkWindow>();

            // A memory change frees room; a quality change stops the animations and rescans the screens.
            PluginConfig.GifMemory.SettingChanged += (_, __) => Restore.RoomFreed();
            PluginConfig.GifFullQuality.SettingChanged += (_, __) => { Screens.StopAll(); Restore.Rescan(); };
            Log.LogInfo($"{Name} {Version} loaded");

            Commands.Register();
        }

        private static void TryStart(string what, Action step)
        {
            try { step(); }
            catch (Exception e) { Log.LogError($"{what}: {e}"); }
        }

        // Languages: the `Lang/<Language>.txt` resources compiled into the assembly as
        // `SignLink.Lang.<Language>.txt`, plus the language setting and the game's own language.
        private static void Languages()
        {
            var own = Assembly.GetExecutingAssembly();
            foreach (string name in own.GetManifestResourceNames())
            {
                if (!name.StartsWith("SignLink.Lang.", StringComparison.Ordinal) || !name.EndsWith(".txt", StringComparison.Ordinal)) continue;
                // "SignLink.Lang.Russian.txt" registers as "Russian". The text is read only when
                // asked for.
                Kit.Lang.Add(name.Substring("SignLink.Lang.".Length, name.Length - "SignLink.Lang.".Length - ".txt".Length),
                    () => { using (var stream = new StreamReader(own.GetManifestResourceStream(name))) return stream.ReadToEnd(); });
            }
            Kit.Lang.Order = new[] { "Hungarian", "Chinese", "Russian" };
            // `?.` gives null until Bind has set the setting.
            Kit.Lang.Setting = () => PluginConfig.MenuLanguage?.Value;
            Kit.Lang.Game = () => gameLanguage;
            ReadGameLanguage();
        }

        private static string gameLanguage;
        private static float gameLanguageAt;   // when the next reading is due

        // The game's language, read from the game's own Localization, again once a second.
        private static void ReadGameLanguage()
        {
            // The next reading is scheduled before this one, so a throw here still waits a second.
            gameLanguageAt = UnityEngine.Time.unscaledTime + 1f;
            // Null while the game's Localization does not exist yet.
            string read = Localization.instance?.GetSelectedLanguage();
            if (read != gameLanguage) gameLanguage = read;
        }

        // Patches found by attribute rather than singly. One that fails is skipped with a warning
        // naming it, and the rest carry on.
        private void Patch()
        {
            foreach (Type type in AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly()))
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)
                {
                    // A type is recorded only after its patch succeeded.
                    try { harmony.CreateClassProcessor(type).Patch(); patched.Add(type); }
                    catch (Exception e) { Log.LogWarning($"{type.Name} not applied, that feature is off: {e.Message}"); }
                }
        }

        private void Update()
        {
            // Queued jobs run before the steps. Unscaled time keeps the timers going through
            // pauses and time scaling.
            MainThread.Drain();
            float now = UnityEngine.Time.unscaledTime;
            if (now >= gameLanguageAt) ReadGameLanguage();
            // Built on the first frame, after Awake has created the systems.
            if (steps == null) steps = new Action<float>[] {
                Screens.Step,
                Restore.Step,
                Stored.Step,
                SignMove.Step,
            };

            for (int i = 0; i < steps.Length; i++) Safe(i, now);
        }

        private void Safe(int which, float now)
        {
            if (off[which]) return;
            // Success resets the count, so only consecutive failures add up. Fail, fail, succeed,
            // fail leaves 1.
            try { steps[which](now); failures[which] = 0; }
            catch (Exception e)
            {
                // Earlier failures log only the message; the third logs the whole exception.
                if (++failures[which] >= 3) { off[which] = true; Log.LogError($"{StepNames[which]}: failed three times in a row, off until the next start: {e}"); }
                else Log.LogWarning($"{StepNames[which]}: {e.Message}");
            }
        }

        private void OnDestroy()
        {
            // A throw here is swallowed so the rest of the unload still runs.
            try { Stored?.StopAll(); } catch (Exception e) { Log.LogDebug($"unload: {e.Message}"); }
            Screens?.StopAll();
            ScreenPlayer.DropLitMaterial();
            harmony?.UnpatchSelf();
            Log.LogInfo($"{Name} {Version} unloaded");
        }
    }
}
