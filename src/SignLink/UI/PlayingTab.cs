using System;
using System.Collections.Generic;
using SignLink.Signs;
using CynoVex.Kit;
using UnityEngine;

namespace SignLink.UI
{
    /// <summary>
    /// What keeps moving around the player: the picture animations and the glyph texts.
    /// Everything carries a Pause/Play and, where fitting, a Moving switch; signs in reach
    /// whose animation does not move here get a row of their own that says why.
    /// </summary>
    sealed class PlayingTab : global::SignLink.UI.Tab
    {
        /// <summary>
        /// Time (unscaled seconds) before which LookAround reuses its lists; it rescans at most
        /// once a second, and setting it to 0 forces a rescan on the next Layout pass.
        /// </summary>
        float nextLook;
        readonly List<Idle> idleGifs = new List<Idle>();
        readonly List<Idle> idleAnims = new List<Idle>();

        public PlayingTab(global::SignLink.UI.SignLinkWindow w) : base(w) { }
        public override string Title { get { return "Playing"; } }

        /// <summary>Signs whose animation does not move here - rows to switch it back on for.</summary>
        sealed class Idle
        {
            public Sign Sign;
            public string Text;
            public bool Moving;
        }

        static string Where(Sign s)
        {
            if (!s) return "its sign is no longer loaded";
            string name = Session.ShownName(s);
            return (name.Length > 0 ? name : "a sign") + ", " + SignWords.Distance(s);
        }

        /// <summary>Whether a picture file is on disk at all; nothing moves for a missing one.</summary>
        static bool HasFile(string recipeFile)
        {
            string path = global::SignLink.Pictures.PictureImporter.PathFor(recipeFile);
            return path != null && System.IO.File.Exists(path);
        }

        /// <summary>Finds all GIFs and glyph animations in reach which do not move here.</summary>
        void LookAround(float now)
        {
            if (now < nextLook) return;
            // The lists are cleared even when no player or ZNet exists, so the idle rows empty
            // instead of holding stale signs.
            nextLook = now + 1f;
            idleGifs.Clear();
            idleAnims.Clear();
            var player = Player.m_localPlayer;
            if (!player || !ZNet.instance) return;
            var pos = player.transform.position;
            float reach = PluginConfig.PlayDistance.Value;
            foreach (var sign in global::SignLink.Signs.SignFinder.Loaded())
            {
                var zdo = global::SignLink.Signs.SignFinder.Zdo(sign);
                if (zdo == null || Vector3.Distance(pos, sign.transform.position) > reach) continue;
                if (global::SignLink.Animation.StoredAnims.HasFrames(zdo))
                {
                    // A sign whose stored frames are already driven is listed among the playing
                    // rows, not here.
                    if (Plugin.Stored.Drives(sign)) continue;
                    bool moving = !global::SignLink.Animation.StoredAnims.Still(zdo);
                    idleAnims.Add(new Idle
                    {
                        Sign = sign,
                        Moving = moving,
                        Text = !moving ? "not moving" : PluginConfig.PlayAnimations.Value ? "not playing here" : "paused here (Play all)"
                    });
                    continue;
                }
                // Copies are skipped, so only a sign without the copy mark gets an idle row.
                if (zdo.GetInt(global::SignLink.Signs.SignBuilder.CopyKey) != 0) continue;
                // This raw prefix check comes before the full recipe parse, so signs that are not
                // pictures skip it.
                if (!zdo.GetString(global::SignLink.Signs.SignMarks.SourceKey).StartsWith("pic|", StringComparison.Ordinal))
                    continue;
                var recipe = global::SignLink.Signs.SignRecipe.Parse(global::SignLink.Signs.SignMarks.Source(sign));
                if (recipe.Kind != global::SignLink.Signs.SignRecipe.Kinds.Picture) continue;
                if (!recipe.File.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)) continue;
                if (Plugin.Screens.Plays(sign)) continue;
                // The first matching reason wins: a still recipe before the global pause, before
                // lack of room, before a missing file, before a skipped restore; otherwise the GIF
                // is taken to be still starting.
                string why = !recipe.Animate
                    ? "not moving"
                    : !PluginConfig.PlayGifs.Value
                        ? "paused here (Play all)"
                        : Plugin.Restore.WaitsForRoom(sign)
                            ? "not moving here (no room: other GIFs play)"
                            : !HasFile(recipe.File)
                                ? "not moving here (no file)"
                                : Plugin.Restore.Skipped(sign)
                                    ? "not moving here"
                                    : "not moving here yet (starting)";
                idleGifs.Add(new Idle { Sign = sign, Moving = recipe.Animate, Text = why });
            }
        }

        /// <summary>
        /// Turns a GIF on or off through its recipe - which mirrors to the other
        /// players - and steps the local player in or out: in, the GIF starts soon;
        /// out, it holds the still picture.
        /// </summary>
        static string SetGifMoving(Sign any, bool on)
        {
            // The switch always acts on the root sign, so a part of a sign changes the whole
            // sign's recipe.
            var root = global::SignLink.Signs.SignFinder.Root(any);
            if (!root || global::SignLink.Signs.SignFinder.Zdo(root) == null)
                throw new InvalidOperationException("the sign is gone (unloaded or removed)");
            // Editing is required before the recipe is touched, so a sign that may not be edited
            // throws here and changes nothing.
            global::SignLink.Signs.SignText.RequireEdit(root);
            var recipe = global::SignLink.Signs.SignRecipe.Parse(global::SignLink.Signs.SignMarks.Source(root));
            if (recipe.Kind != global::SignLink.Signs.SignRecipe.Kinds.Picture)
                return "that sign holds no GIF picture any more.";
            // The recipe travels with the sign: the other players switch with it,
            // the local one is stepped right away.
            if (recipe.Animate != on)
            {
                recipe.Animate = on;
                global::SignLink.Signs.SignMarks.SetSource(root, recipe.ToString());
            }
            if (on)
            {
                Plugin.Restore.Soon();
                return "the GIF moves again, for every SignLink player who has its file.";
            }
            // Off clears the local pause before stopping the screen, so the still picture comes
            // from the recipe and not from a pause that would hold later.
            Plugin.Restore.Pause(root, false);
            Plugin.Screens.Stop(root, true);
            return "the GIF moves no more, for anyone: its sign keeps the still picture, as players without SignLink see it.";
        }

        /// <summary>One Moving switch: a toggle box and its label.</summary>
        static bool MovingSwitch(bool on, bool can)
        {
            // The box and the label button both flip the value; either click gives the new state
            // as the return value.
            bool next = on;
            // With can false both controls are drawn disabled, and GUI.enabled goes back to true
            // for the widgets after them.
            GUI.enabled = can;
            using (Widgets.Horizontal(Widgets.W(156)))
            {
                if (GUILayout.Toggle(on, GUIContent.none, Theme.Toggle,
                        Widgets.W(30)) != on)
                    next = !on;
                if (GUILayout.Button("Moving", Theme.CheckText))
                    next = !on;
            }
            GUI.enabled = true;
            return next;
        }

        /// <summary>
        /// A row with a Pause/Play switch (plays == false: no switch), the where-text
        /// and right at the end a Moving switch - on is moving, off holds the still
        /// picture. Returns the Moving value the switch sits at when it leaves.
        /// </summary>
        bool Row(string text, Sign sign, bool plays, bool paused, bool moving, Func<bool, string> pause)
        {
            bool can = sign && SignText.CanEdit(sign);
            bool next;
            using (Widgets.Horizontal(Theme.Section))
            {
                GUILayout.Label(text + " · " + Where(sign) + (sign && !can ? " · warded" : ""),
                    Theme.Label, Widgets.W(Widgets.ContentWidth - 40 - 160 - 104));
                if (!plays)
                {
                    // This space keeps the Moving switches lined up with those of rows that have a
                    // button.
                    Widgets.Space(104);
                }
                else if (Widgets.Button(paused ? "Play" : "Pause", paused ? Theme.ButtonGo : Theme.Button,
                             Widgets.W(100)))
                {
                    // The Act callback runs later, so the paused value is captured now and the new
                    // state is its opposite.
                    Window.Act(() => pause(!paused));
                }
                next = MovingSwitch(moving, can);
            }
            return next;
        }

        /// <summary>A Moving switch left: do it, and let the idle rows redo right away.</summary>
        void Switched(Func<string> act)
        {
            Window.Act(() =>
            {
                string result = act();
                // A 0 lets the next Layout pass rescan at once, so the row shows its new state
                // without the one-second wait.
                nextLook = 0f;
                return result;
            });
        }

        /// <summary>The all-in switch above a kind of row: playing on, paused off.</summary>
        void PauseAll(BepInEx.Configuration.ConfigEntry<bool> play, string what, string paused)
        {
            using (Widgets.Horizontal(Theme.Section))
            {
                if (Widgets.Button(play.Value ? "Pause all " + what : "Play all " + what,
                        play.Value ? Theme.Button : Theme.ButtonGo, Widgets.W(260)))
                {
                    // The config value flips through Later, outside this draw pass, so the label
                    // and style stay the same for every event of this frame.
                    Window.Later(() => play.Value = !play.Value);
                }
                GUILayout.Label(play.Value ? "here only" : "paused: " + paused, Theme.SideNote);
            }
        }

        public override void Body()
        {
            float now = Time.unscaledTime;
            // IMGUI runs Body for Layout and again for Repaint and input; the lists change only on
            // Layout so every pass of a frame draws the same rows, or GUILayout would find
            // controls it did not lay out.
            if (Event.current.type == EventType.Layout)
            {
                LookAround(now);
                // Ones that have come to life leave the idle section right away.
                idleGifs.RemoveAll(g => g.Sign && Plugin.Screens.Plays(g.Sign));
                idleAnims.RemoveAll(g => g.Sign && Plugin.Stored.Drives(g.Sign));
            }

            Widgets.Header("GIFs");
            PauseAll(PluginConfig.PlayGifs, "GIFs", "frozen");
            AreaMeter.Gifs(0);
            var gifs = Plugin.Screens.Describe(now);
            if (gifs.Count == 0 && idleGifs.Count == 0) Widgets.EmptyList("None nearby");
            foreach (var row in gifs)
            {
                var playing = row.Sign;
                // Playing rows always pass moving=true, so a false return means the switch was
                // clicked off.
                if (!Row(row.Text, playing, true, row.Paused, true, pause =>
                {
                    // The restore side is paused along with the screen so that the restore step
                    // does not start the paused GIF again.
                    Plugin.Restore.Pause(playing, pause);
                    int n = Plugin.Screens.Pause(playing, pause);
                    // Zero or fewer means no screen was found for that sign.
                    if (n <= 0) return "that GIF is gone.";
                    return pause
                        ? "paused the GIF: its still picture shows; Play moves it again."
                        : "the GIF moves again.";
                }))
                    Switched(() => SetGifMoving(playing, false));
            }
            foreach (var row in idleGifs)
            {
                var sign = row.Sign;
                // The switch's other side is the new state: a still GIF moves, a moving
                // one freezes.
                bool on = !row.Moving;
                // Row returns the state the switch sits at; it is acted on only when that equals
                // the flipped state, that is, when the user clicked.
                if (Row(row.Text, sign, false, false, row.Moving, null) == on)
                    Switched(() => SetGifMoving(sign, on));
            }

            Widgets.Space(6);
            Widgets.Rule();

            Widgets.Header("Glyph animations");
            PauseAll(PluginConfig.PlayAnimations, "glyph animations", "first frame");
            var anims = Plugin.Stored.Describe();
            var texts = Plugin.Text.Describe(now);
            if (anims.Count == 0 && texts.Count == 0 && idleAnims.Count == 0)
                Widgets.EmptyList(PluginConfig.PlayAnimations.Value ? "None nearby" : "Paused");
            foreach (var row in anims)
            {
                var sign = row.Value;
                if (!Row(row.Key, sign, true, Plugin.Stored.Paused(sign), true, pause =>
                {
                    Plugin.Stored.Pause(sign, pause);
                    return pause
                        ? "paused: the sign shows its first frame here; Play moves it again."
                        : "the animation moves again.";
                }))
                    Switched(() => Plugin.Stored.SetMoving(sign, false));
            }
            foreach (var row in idleAnims)
            {
                var sign = row.Sign;
                // The switch's other side is the new state: stored frames roll on or rest
                // on the first frame.
                bool on = !row.Moving;
                if (Row(row.Text, sign, false, false, row.Moving, null) == on)
                    Switched(() => Plugin.Stored.SetMoving(sign, on));
            }
            foreach (var row in texts)
            {
                var sign = row.Value;
                // Tool-started texts have no Moving switch; index 0 is the only button, Stop.
                if (Widgets.Row(row.Key + " · " + Where(sign) + " · started by a tool", new[] { "Stop" }) == 0)
                    Window.Act(() => Plugin.Text.Stop(sign) > 0
                        ? "stopped that animation."
                        : "it had already stopped.");
            }
        }
    }
}
