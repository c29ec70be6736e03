/*
 * Draws two tabs of the SignLink window. PlaceTab edits how the chosen content sits on the
 * selected sign. It copies the session's chosen Fit into a FitPanel, lets the panel, the current
 * source and the MovePanel change it, and copies the panel's Fit back at the end of each Layout
 * pass. Its footer offers a full undo and the verb button. PlayingTab lists nearby GIF signs and
 * glyph animations, both those playing and idle ones found by a scan at most once a second, and
 * offers local pause and a Moving switch. Changes made from buttons go through Window.Later or
 * Window.Act instead of being applied during drawing.
 */
using System; using System.Collections.Generic; using System.Text;
using BepInEx.Configuration;
using CynoVex.Kit; using UnityEngine;
using SignLink.Pictures; using SignLink.Animation; using SignLink.Signs;
using SignLink.UI.Sources;
namespace SignLink.UI {
  internal sealed class PlaceTab : Tab {
    readonly MovePanel move;
    readonly ContentTab content;
    /// <summary>
    /// The Choice the panel was last synced from; when Session.Chosen becomes a different object,
    /// the panel reloads its Fit from it.
    /// </summary>
    Choice slot;
    readonly FitPanel panel = new FitPanel("place");
    readonly Confirm confirm = new Confirm();
    Fit seen = Fit.AsMade;                                                   // the chosen Fit the panel mirrors
    public PlaceTab(SignLinkWindow w, ContentTab content) : base(w) {
      this.content = content; move = new MovePanel(w); }
    public override string Title { get { return T("3 Place"); } }
    public override bool UsesTarget { get { return true; } }
    public override void OnClose() { confirm.Disarm(); move.Close(); }
    public void Keys() { move.Keys(); }
    public override void Body() {
      Session s = Window.Session; Source src = content.Current;
      float now = Time.unscaledTime;
      var has = s.HasTarget;
      // Ticking and syncing happen only on the Layout event, so they run once per layout pass
      // rather than again for every input and repaint event of the same frame.
      if (Event.current.type == EventType.Layout) {
        src.Tick(s, now);
        bool sized = s.Chosen.Recipe.Kind != SignRecipe.Kinds.None;
        // With a recipe picked, the natural size comes from the source, or zero when the source
        // cannot size it; otherwise the session's own NaturalM is used.
        panel.NaturalM = sized ? (src.Size(s, out Vector2 natural) ? natural : Vector2.zero) : s.NaturalM;
        // The panel reloads when the slot changed or when Chosen.Fit no longer matches what the
        // panel last wrote (seen); otherwise the panel keeps its own edits.
        if (slot != s.Chosen || !s.Chosen.Fit.Same(seen)) panel.Fit = s.Chosen.Fit;
      }
      var picked = s.Chosen.Recipe.Kind != SignRecipe.Kinds.None;
      var holds = picked || !s.Held.Empty;
      var can = has && s.Reason == null;
      var movable = picked ? src.Movable(s) : s.Held.Movable;
      // live needs all of these: a target with no blocking reason, something chosen or held, and
      // content that may move.
      var live = can && holds && movable;
      if (Widgets.Foldout("place.content", T("Content"), true, live)) {
        GUI.enabled = can && holds;
        Widgets.SubHeader(T("Positioning"), true, "Shift+wheel");
        panel.DrawContent(movable);
        Widgets.SubHeader(T("Size"), false, "Shift+wheel");
        // A picked recipe draws its size controls through the source, which may change
        // Chosen.Fit.Scale directly; held content uses the panel's size control.
        if (picked) src.DrawSize(s, Window); else panel.DrawSize(movable);
        GUI.enabled = true;
        DrawContentChanges(s, src, can, holds, movable, picked);
      }
      if (Event.current.type == EventType.Layout && picked) panel.SizePct = (float)(s.Chosen.Fit.Scale * 100.0);  // the source nudged it: mirror
      Widgets.Space(6f); Widgets.Rule(); Widgets.Space(4f);
      if (Widgets.Foldout("place.signs", T("Sign"), true, true)) {
        GUI.enabled = can;
        Widgets.SubHeader(T("Rotations"), true, "Shift+wheel");
        panel.DrawRotations(Window, () => move.DrawTurn(s, can));
        GUI.enabled = true;
        Widgets.SubHeader(T("Positioning fine-tune"), false, "← → ↑ ↓", "Shift+↑ ↓");
        move.Draw(s, can);
        move.DrawChanges(s, can);
      }
      // Written back after all drawing, so seen now equals Chosen.Fit. If anything else later sets
      // Chosen.Fit, for example to a new scale, the check above fails and the panel reloads
      // instead of overwriting it.
      if (Event.current.type == EventType.Layout) { s.Chosen.Fit = panel.Fit; slot = s.Chosen; seen = panel.Fit; }
      // Precedence: no target first, then a picked source that cannot move, then held content that
      // is fixed; null shows no hint.
      var blocked = !has ? T("Select a sign first") : picked ? (!src.Movable(s) ? T("Fixed place") : null)
        : !s.Held.Empty && !s.Held.Movable ? T("Fixed size and place") : null;
      if (blocked != null) Widgets.Hint(blocked);
    }
    void DrawContentChanges(Session s, Source src, bool can, bool holds, bool movable, bool picked) {
      var verb = s.Verb;
      var wanted = s.Chosen.Fit; var made = s.Held.Fit;
      // Size also counts as changed when the source reports a size different from the held
      // recipe's. Settings only count under the Update verb.
      bool size = Change.SizeChanged(s.Held, s.Chosen) || src.SizeDiffers(s, s.Held.Recipe),
           place = Change.PlaceChanged(s.Held, s.Chosen), light = Change.LightChanged(s.Held, s.Chosen),
           settings = verb == Verb.Update && !Change.SameSettings(s.Held, s.Chosen);
      // Apply is possible only for the Refit, Apply and Update verbs, and only with at least one
      // changed aspect.
      bool ok = can && (verb == Verb.Refit || verb == Verb.Apply || verb == Verb.Update) && (size | place | light | settings);
      // A differing sign pose still lets ok stand, but keeps the apply button disabled and adds a
      // note to the label.
      bool sign = !Change.SamePose(made, wanted);
      var parts = new List<string>();
      if (size) parts.Add(T("size"));
      if (place) parts.Add(T("place"));
      if (light) parts.Add(T("light"));
      // "settings" is listed only when no size, place or light word is already shown.
      if (settings && parts.Count == 0) parts.Add(T("settings"));
      // Only Update gets a hint; a source problem wins over a limit, and any hint disables apply.
      string hint = verb == Verb.Update ? (src.Problem(s) ?? src.Limit(s)) : null;
      bool busy = Window.Busy || ContentTab.SourcesBusy || src.Busy;
      // Keeps the caller's enabled state so each row below can narrow it and the state can be
      // restored afterwards.
      bool on = GUI.enabled;
      Widgets.Space(4f);
      bool apply, undo, reset;
      using (Widgets.Vertical(Theme.Section)) {
        using (Widgets.Horizontal()) {
          GUILayout.Label(T("Changes"), Theme.Label, Widgets.W(Widgets.LabelW));
          GUILayout.Label(!s.HasTarget || !holds ? ""
            : ok ? Lang.F("{0} changed · only you see it", string.Join(Lang.Comma, parts.ToArray())) + (sign ? " · " + T("apply Sign first") : "")
            : verb == Verb.Place || verb == Verb.Put ? T("new item · the button below puts it on") : T("none"),
            ok ? Theme.Notice : Theme.Label, Widgets.W(Widgets.RestW));
        }
        using (Widgets.Horizontal()) {
          // The 30 units are a margin and the 14 units a gap. With ContentWidth 530: wide = 500 ×
          // 0.62 = 310 and narrow = 500 − 310 − 14 = 176.
          var wide = (Widgets.ContentWidth - 30f) * 0.62f;
          var narrow = Widgets.ContentWidth - 30f - wide - 14f;
          GUI.enabled = on && ok && !sign && hint == null && !busy;
          apply = Widgets.NextButton(busy && ok ? T("Working ...") : T("Apply content changes"), 26f, wide, true);
          GUI.enabled = on && ok;
          Widgets.Space(6f);
          undo = Widgets.Button(T("Undo"), Theme.ButtonLess, Widgets.W(narrow), Widgets.H(26f));
        }
        Widgets.Space(4f);
        using (Widgets.Horizontal()) {
          // Reset is offered only when some offset is more than 0.01 from zero.
          var off = Math.Abs(wanted.Right) > 0.01 || Math.Abs(wanted.Up) > 0.01 || Math.Abs(wanted.Out) > 0.01;
          GUI.enabled = on && can && holds && movable && off;
          reset = Widgets.Button(T("Reset to default"), Theme.ButtonLess, Widgets.W(180f), Widgets.H(26f));
          GUI.enabled = on;
          GUILayout.Label(T("to the middle"), Theme.SideNote, Widgets.H(26f));
        }
        if (ok && hint != null && !busy) Widgets.Hint(hint);
      }
      GUI.enabled = on;
      // A heavy Update goes through the confirm dialog. It is keyed by the recipe and the
      // described fit, so a different recipe or fit gives a different key; all other cases perform
      // the verb at once.
      if (apply) { Window.KeepOpen();
        if (verb == Verb.Update && src.Heavy(s, out long bytes, out long largest))
          confirm.Arm(Window, s.Chosen.Recipe + "|" + s.Chosen.Fit.Describe(s.Chosen.Light), src.What(s), bytes, largest, src.Lighter(s), true);
        else ContentTab.Perform(Window, src, verb); }
      // Undo copies back only scale and the three offsets, so any other Fit fields keep their
      // chosen values. Light returns to the held light when a recipe is picked, else to
      // GlowMode.No. Source settings are reverted only if they differed.
      if (undo) Window.Later(() => {
        var f = s.Chosen.Fit; f.Scale = s.Held.Fit.Scale; f.Right = s.Held.Fit.Right; f.Up = s.Held.Fit.Up; f.Out = s.Held.Fit.Out;
        s.Chosen.Fit = f; s.Chosen.Light = picked ? Change.LightOf(s.Held) : GlowMode.No;
        src.SizeAs(s, s.Held.Recipe);
        if (settings) src.Revert(s); });
      // Zeroes only the offsets; scale is left as chosen.
      if (reset) Window.Later(() => { var f = s.Chosen.Fit; f.Right = f.Up = f.Out = 0.0; s.Chosen.Fit = f; });
    }
    public override bool HasFooter { get { return true; } }
    public override void Footer() {
      Session s = Window.Session; Source src = content.Current;
      var can = s.HasTarget && s.Reason == null;
      // The meter shows the bytes the current verb would use for the source's content.
      AreaMeter.Draw(s, Change.AreaBytes(s.Verb, src.Bytes(s)), false);
      using (Widgets.Horizontal()) {
        // Enabled when fit, light, source settings or a pending fine-tune move differ from what is
        // held.
        GUI.enabled = can && (!s.Chosen.Fit.Same(s.Held.Fit) || s.Chosen.Light != Change.LightOf(s.Held) || src.Reverts(s) || move.Pending);
        if (Widgets.Button(T("Undo changes"), Theme.Button, Widgets.W(150f), Widgets.H(36f)))
          Window.Later(() => { move.DropPending(s);
            s.Chosen.Fit = s.Held.Fit; s.Chosen.Light = Change.LightOf(s.Held); src.Revert(s);
            // When editing and the held content's kind is not the current source's kind, a copy of
            // the held recipe is loaded back into the chosen slot. This needs nothing missing and
            // a loader set.
            if (s.Editing && s.Held.Recipe.Kind != SignRecipe.Kinds.None && s.Held.Recipe.Kind != src.Kind && s.Missing == null && s.LoadInto != null) s.LoadInto(s.Held.Recipe.Copy(), s.Chosen);
          });
        GUI.enabled = true;
        using (Widgets.Vertical()) ContentTab.DrawVerbButton(Window, src, confirm);
      }
    }
  }
  /// <summary>
  /// Lists nearby moving content. Playing rows come from Plugin.Screens and Plugin.Stored each
  /// frame, and idle rows come from the throttled LookAround scan.
  /// </summary>
  internal sealed class PlayingTab : Tab {
    float nextLook;                                                          // when the nearby scan runs next
    readonly List<Idle> idleGifs = new List<Idle>();                         // the GIF signs near you that are not playing
    readonly List<Idle> idleAnims = new List<Idle>();                        // the glyph animations near you that are not moving
    public PlayingTab(SignLinkWindow w) : base(w) { }
    public override string Title { get { return T("Playing"); } }
    static string Where(Sign s) {                                            // what a row of the tab says about one sign
      // Unity's null check, so a destroyed sign also takes this branch.
      if (!s) return T("its sign is no longer loaded");
      var named = Session.ShownName(s); return (named.Length > 0 ? named : T("a sign")) + Lang.Comma + SignWords.Distance(s);
    }
    static bool HasFile(string recipeFile) {
      var path = PictureImporter.PathFor(recipeFile);
      // False when no path is known for the file as well as when the file is not on disk.
      return path != null && System.IO.File.Exists(path);
    }
    void LookAround(float now) {                                             // GIFs that play nowhere, and glyph animations that are not moving
      // The lists are cleared before the player check, so with no local player or network both
      // lists stay empty until the next scan.
      if (now < nextLook) return; nextLook = now + 1.0f;
      idleGifs.Clear(); idleAnims.Clear();
      var me = Player.m_localPlayer; if (!me || !ZNet.instance) return;
      var at = me.transform.position; var reach = PluginConfig.PlayDistance.Value;
      foreach (var near in SignFinder.Loaded()) {                            // every loaded sign, nearest or not
        // Only signs with network data within PlayDistance of the player are listed.
        var zdo = SignFinder.Zdo(near); if (zdo == null || Vector3.Distance(at, near.transform.position) > reach) continue;
        // Animations that are already driven are skipped. Moving reflects the stored flag, and the
        // text checks the flag first, then the global Play setting.
        if (StoredAnims.HasFrames(zdo)) { if (Plugin.Stored.Drives(near)) continue;
          var stillgoing = !StoredAnims.Still(zdo);
          idleAnims.Add(new Idle { Sign = near, Moving = stillgoing,
            Text = !stillgoing ? T("not moving") : !PluginConfig.PlayAnimations.Value ? T("paused here (Play all)") : T("not playing here") }); continue; }
        if (zdo.GetInt(SignBuilder.CopyKey, 0) != 0 || !zdo.GetString(SignMarks.SourceKey, "").StartsWith("pic|", StringComparison.Ordinal)) continue;    // not a GIF sign
        var rec = SignRecipe.Parse(SignMarks.Source(near));
        // Only GIF pictures that do not play yet remain. Their text tries, in order: the flag, the
        // global setting, waiting for room, a missing file, skipped, and otherwise starting.
        if (rec.Kind != SignRecipe.Kinds.Picture || !rec.File.EndsWith(".gif", StringComparison.OrdinalIgnoreCase) || Plugin.Screens.Plays(near)) continue;
        idleGifs.Add(new Idle { Sign = near, Moving = rec.Animate,
          Text = !rec.Animate ? T("not moving") : !PluginConfig.PlayGifs.Value ? T("paused here (Play all)") : Plugin.Restore.WaitsForRoom(near) ? T("not moving here (no room: other GIFs play)")
            : !HasFile(rec.File) ? T("not moving here (no file)") : Plugin.Restore.Skipped(near) ? T("not moving here") : T("not moving here yet (starting)") });
      }
    }
    static string SetGifMoving(Sign any, bool on) {                          // the Moving switch changes the GIF for everyone
      var sign = SignFinder.Root(any);
      // Resolves to the root sign first, and fails with a message when that sign has no network
      // data.
      if (!sign || SignFinder.Zdo(sign) == null) throw new InvalidOperationException(T("the sign is gone (unloaded or removed)"));
      SignText.RequireEdit(sign);
      var rec = SignRecipe.Parse(SignMarks.Source(sign));
      if (rec.Kind != SignRecipe.Kinds.Picture) return T("that sign holds no GIF picture any more.");
      // The source is rewritten only when the flag actually changes.
      if (rec.Animate != on) { rec.Animate = on; SignMarks.SetSource(sign, rec.ToString()); }
      // Switching on asks the restorer to run soon; switching off also clears the restorer's pause
      // and stops the screen.
      if (on) { Plugin.Restore.Soon();
        return T("the GIF moves again, for every SignLink player who has its file."); }
      Plugin.Restore.Pause(sign, false);
      Plugin.Screens.Stop(sign, true);
      return T("the GIF moves no more, for anyone: its sign keeps the still picture, as players without SignLink see it.");
    }
    static bool MovingSwitch(bool on, bool can) {                            // a wide tick button: the whole word is clickable, not just the little box
      var next = on;
      GUI.enabled = can;
      using (Widgets.Horizontal(Widgets.W(156f))) {
        // Either the box or the word flips the value once; next starts as on, so no click returns
        // on unchanged.
        if (Widgets.CheckBox(on, Widgets.W(30f)) != on) next = !on;
        if (GUILayout.Button(T("Moving"), Theme.CheckText)) next = !on;
      }
      GUI.enabled = true;
      return next;
    }
    /// <summary>
    /// Returns the Moving switch's new state; callers compare it with what they passed to detect a
    /// click. The label width leaves room for a 40-unit margin, a 160-unit switch column, a
    /// 104-unit button column and a 14-unit gap.
    /// </summary>
    bool Row(string text, Sign sign, bool plays, bool paused, bool moving, Func<bool, string> pause) {
      var can = (bool)sign && SignText.CanEdit(sign);
      bool next;
      using (Widgets.Horizontal(Theme.Section)) {
        GUILayout.Label(text + " · " + Where(sign) + (sign && !can ? " · " + T("warded") : ""), Theme.Label, Widgets.W(Widgets.ContentWidth - 40f - 160f - 104f - 14f));
        // Idle rows get empty space where the button would be, so the columns line up with playing
        // rows.
        if (!plays) Widgets.Space(104f);
        else if (Widgets.Button(paused ? T("Play") : T("Pause"), paused ? Theme.ButtonGo : Theme.Button, Widgets.W(100f)))
          Window.Act(() => pause(!paused));
        Widgets.Space(14f);
        next = MovingSwitch(moving, can);
      }
      return next;
    }
    void Switched(Func<string> act) {
      Window.Act(() => { var said = act(); nextLook = 0f; return said; });    // the switch wrote the source: the next look re-reads which GIFs play
    }
    void PauseAll(ConfigEntry<bool> play, string pauseAll, string playAll, string paused) {
      using (Widgets.Horizontal(Theme.Section)) {
        // The toggle of the global setting is deferred out of the draw pass.
        if (Widgets.Button(play.Value ? pauseAll : playAll, play.Value ? Theme.Button : Theme.ButtonGo, Widgets.W(260f), Widgets.H(34f))) Window.Later(() => play.Value = !play.Value);
        GUILayout.Label(play.Value ? T("here only") : paused, Theme.SideNote, Widgets.H(34f));
      }
    }
    public override void Body() {
      float now = Time.unscaledTime;
      if (Event.current.type == EventType.Layout) {
        LookAround(now);
        idleGifs.RemoveAll(g => g.Sign && Plugin.Screens.Plays(g.Sign));    // a sign that started playing meanwhile: the row goes away without waiting for the next look
        idleAnims.RemoveAll(g => g.Sign && Plugin.Stored.Drives(g.Sign));
      }
      Widgets.Header(T("GIFs"));
      PauseAll(PluginConfig.PlayGifs, T("Pause all GIFs"), T("Play all GIFs"), T("paused: frozen"));
      AreaMeter.Gifs(0);
      var shown = Plugin.Screens.Describe(now);
      if (shown.Count == 0 && idleGifs.Count == 0) Widgets.EmptyList(T("None nearby"));
      foreach (var row in shown) { var sign = row.Sign;
        // Playing rows pass moving as true, so a false result means the user unticked Moving.
        if (!Row(row.Text, sign, true, row.Paused, true, pause => { Plugin.Restore.Pause(sign, pause);
            return Plugin.Screens.Pause(sign, pause) <= 0 ? T("that GIF is gone.") : !pause ? T("the GIF moves again.") : T("paused the GIF: its still picture shows; Play moves it again."); }))
          Switched(() => SetGifMoving(sign, false));
      }
      foreach (var row in idleGifs) { var sign = row.Sign; var on = !row.Moving;
        // Idle rows pass their own flag; a result equal to its inverse means the switch was
        // clicked.
        if (Row(row.Text, sign, false, false, row.Moving, null) == on) Switched(() => SetGifMoving(sign, on));
      }
      Widgets.Space(6f); Widgets.Rule(); Widgets.Header(T("Glyph animations"));
      PauseAll(PluginConfig.PlayAnimations, T("Pause all glyph animations"), T("Play all glyph animations"), T("paused: first frame"));
      var animations = Plugin.Stored.Describe();
      if (animations.Count == 0 && idleAnims.Count == 0) Widgets.EmptyList(PluginConfig.PlayAnimations.Value ? T("None nearby") : T("Paused"));
      foreach (var row in animations) { var sign = row.Value;
        // Pausing here is local to this client, unlike the Moving switch, which rewrites the
        // sign's stored data.
        if (!Row(row.Key, sign, true, Plugin.Stored.Paused(sign), true, pause => { Plugin.Stored.Pause(sign, pause);
            return !pause ? T("the animation moves again.") : T("paused: the sign shows its first frame here; Play moves it again."); }))
          Switched(() => Plugin.Stored.SetMoving(sign, false));
      }
      foreach (var row in idleAnims) { var sign = row.Sign; var on = !row.Moving;     // glyph animations that stand still
        if (Row(row.Text, sign, false, false, row.Moving, null) == on) Switched(() => Plugin.Stored.SetMoving(sign, on));
      }
    }
    sealed class Idle { public Sign Sign; public string Text; public bool Moving; }   // a nearby sign that is not playing, with its own words and its Moving state
  }
}
