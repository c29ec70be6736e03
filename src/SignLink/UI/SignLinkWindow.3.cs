/*
 * A Unity component drives the SignLink window. It opens from the menu key, from a queued click on
 * a sign or from a button beside the game's sign editor. It lets the player choose a sign by
 * clicking it in the world, by picking it in view or from a list of nearby signs, and it shows the
 * choice in tabs that share one Session. Update reads input and keeps hover and pick state. OnGUI
 * draws through the kit window. Work queued with Later runs at the next Layout event or when the
 * window closes, and outcomes reach the player through Say as a status line.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using CynoVex.Kit;
using SignLink.Pictures;
using SignLink.Signs;
using UnityEngine;

namespace SignLink.UI {
  sealed class SignLinkWindow : MonoBehaviour, IDeferred {
    public static bool IsOpen { get; private set; }
    public static bool Picking { get; private set; }
    public static SignLinkWindow Instance { get; private set; }

    // Inside the window's own rectangle.
    public static bool PointerOver {
      get {
        var w = Instance;
        if (!IsOpen || !w || Picking) return false;
        var p = Input.mousePosition;
        // Input.mousePosition counts y up from the bottom, while the kit's rectangle counts down
        // from the top, so y is flipped: on a 1080-high screen a pointer at y 1000 is tested at
        // 80.
        return w.kit != null && w.kit.Covers(new Vector2(p.x, Screen.height - p.y));
      }
    }

    /// <summary>
    /// A list row records its hover only while it is repainted, so this stays true for two frames
    /// after the last record: a row recorded at frame 500 counts through frame 502, then the hover
    /// ghost drops.
    /// </summary>
    bool ListHovering => IsOpen && showNearby && listHover && Time.frameCount - listHoverAt <= 2;

    public Sign Target { get { return Session.Target; } }
    public bool Busy { get; private set; }
    public string Broken { get; private set; }
    /// <summary>
    /// Set from Application.quitting so OnDisable does not run a full Close while the game shuts
    /// down.
    /// </summary>
    static bool quitting;
    static void Quitting() { quitting = true; }

    /// <summary>
    /// Passed to the kit window as its GUI window id.
    /// </summary>
    const int WindowId = 0x51C9;
    CynoVex.Kit.KitWindow kit;
    Tab[] tabs;
    ContentTab content;
    int tab;
    bool hovering;
    Sign listHover;
    string status = "";
    public readonly Session Session = new Session();
    readonly Ghost ghost = new Ghost();
    /// <summary>
    /// Kept apart from the selection ghost, with its own fill, line and board look, so hovering
    /// never disturbs what marks the selected sign.
    /// </summary>
    readonly Ghost hover = new Ghost(Ghost.Fill, Ghost.Line, Ghost.HoverBoard);
    readonly HeldVeil veil = new HeldVeil();
    readonly BoardDouble boardDouble = new BoardDouble();
    /// <summary>
    /// Starts far below any frame count so ListHovering is false until a row is really hovered.
    /// </summary>
    int listHoverAt = -10;
    Sign openForSign;
    /// <summary>
    /// -1 means no open is waiting; Update clears it back to -1 when it opens or gives up.
    /// </summary>
    float openAt = -1;
    /// <summary>
    /// Begins old enough that no status shows at start.
    /// </summary>
    float statusAt = -100;
    const float StatusSeconds = 10f;
    const float CloseArmedSeconds = 60f;
    bool closeAfterPut;
    bool closeNow;
    float closeArmedAt = -100;
    float lastUpdateWarning = -100;
    int updateFailures;
    float pickingAt;
    /// <summary>
    /// Cached rows for the title bar, rebuilt at most every half second by AreaTitle.
    /// </summary>
    string[] areaTitle = new string[0];
    bool areaOver;
    float areaTitleAt = -1;
    /// <summary>
    /// Counts selections that brought new content, and is combined with the tab index into the key
    /// handed to the footer.
    /// </summary>
    int choices;
    GUIStyle badge;
    string[] names;
    bool[] usable;
    string[] closeKeys;
    string closeKeysFor;
    System.Action drawBody, drawFooter;
    string lastFailure;

    readonly ShowAll showAll = new ShowAll();
    readonly AllBoards boards = new AllBoards();
    Vector3 hoverMouse, hoverCamPos;
    Quaternion hoverCamRot;
    /// <summary>
    /// -100 makes the next HoverAt and ShowHover look again at once; LookAgain puts these back to
    /// it.
    /// </summary>
    float hoverLookAt = -100f, hoverForAt = -100f;
    Sign hoverFor, hoverFirst, hoverHost;
    List<Sign> hoverStack;

    const float LookEvery = 0.5f;

    bool showNearby;
    int listMode;
    Vector2 nearbyScroll;
    const float NearbyRadius = 30f;
    const int FarRadius = 100;
    /// <summary>
    /// 100 m squared, compared with sqrMagnitude so WalkFar's distance test needs no square root.
    /// </summary>
    const float FarSqrRadius = FarRadius * FarRadius;

    /// <summary>
    /// Both start stale so the first draw of the list refreshes nearby rows and walks far signs at
    /// once.
    /// </summary>
    float nearbyAt = -1f, farAt = -100f;
    /// <summary>
    /// SelectedLabel differs only in the colour of the position text, for the highlighted row.
    /// Order sorts SignLink stacks first, then other signs with text, then empty ones.
    /// </summary>
    struct NearbyRow { public string Label, SelectedLabel; public Sign Sign; public int Order; public float Distance; }
    readonly List<NearbyRow> nearby = new List<NearbyRow>();
    readonly List<string> far = new List<string>();
    /// <summary>
    /// farZone is refilled for each sector scanned; farSigns gathers the sign objects from all of
    /// them.
    /// </summary>
    readonly List<ZDO> farZone = new List<ZDO>();
    readonly List<ZDO> farSigns = new List<ZDO>();
    /// <summary>
    /// Target bar text cached and refreshed at most twice a second, only on Layout.
    /// </summary>
    float barAt = -1f;
    int barCount;
    string barPose = "", barName = "";

    /// <summary>
    /// Indexed by listMode: 0 lists every loaded sign within 30 m, 1 lists SignLink signs within
    /// 100 m.
    /// </summary>
    static readonly string[] ListModes = { "Every sign within " + NearbyRadius + " m", "SignLink signs within " + FarRadius + " m" };
    /// <summary>
    /// Compared with each network object's prefab hash to find signs that are not loaded.
    /// </summary>
    static readonly int SignPrefab = "sign".GetStableHashCode();

    public static readonly float[] Scales = { 0.6f, 0.7f, 0.8f, 0.9f, 1.0f, 1.15f, 1.3f, 1.5f };

    /// <summary>
    /// Builds the kit window and the tabs. If anything throws here, Broken is set, and then Update,
    /// EditorButton and OpenFor do nothing while Badge shows the failure.
    /// </summary>
    void Awake() {
      Instance = this;
      kit = new CynoVex.Kit.KitWindow(WindowId, new SignLinkLook(),
        m => Plugin.Log.LogInfo(m), m => Plugin.Log.LogWarning(m));
      Application.quitting += Quitting;
      // Each change of the selected sign drops the cached target bar so it is rebuilt on the next
      // Layout.
      Session.Changed += () => {
        barAt = -1;
        // The new sign's grounding is found from the moment the look is next asked; until then the old sign's answer would show under it.
        LookAgain();
        Plugin.Restore.Soon();
      };
      try {
        content = new ContentTab(this);
        // One ContentTab instance is shared by the sign and place tabs and is also the second tab
        // itself, so all three see the same content state.
        tabs = new Tab[] { new SignTab(this, content), content, new PlaceTab(this, content), new PlayingTab(this), new SettingsTab(this) };
        // Without this patch the window is marked broken rather than opened.
        if (!Plugin.Patched(typeof(SignLink.Patches.InputBlockPatch)))
          Broken = "the input blocker did not apply (a game update?)";
      } catch (System.Exception e) {
        Broken = e.GetType().Name + ": " + e.Message;
        Plugin.Log.LogError("The SignLink window could not load: " + e);
      }
    }

    /// <summary>
    /// Only records the time; Update opens the window once CanOpen allows it, or drops the request
    /// after 30 seconds.
    /// </summary>
    public void OpenSoon() { openAt = Time.unscaledTime; }
    public void OpenSoonFor(Sign s) { openForSign = s; openAt = Time.unscaledTime; }

    // Work kept until the frame is rendered: everything here may rebuild a mesh whose old one GUI.DrawMeshNow is still drawing.
    public void Later(System.Action a) { kit.Later(a); }

    // Work that might fail: no menu is open behind this window to report into, so the outcome becomes the status line.
    public void Act(System.Func<string> f) {
      // Busy stays true until RunLater finds the kit has nothing left waiting.
      Busy = true;
      Later(() => {
        string msg;
        // A thrown exception becomes an "error: " status, which the footer shows as "Could not:".
        try { msg = f(); } catch (System.Exception e) { msg = "error: " + e.Message; }
        Say(msg);
        Session.Touch();
      });
    }
    /// <summary>
    /// Called on each Layout with all false; failures of queued work become error statuses instead
    /// of escaping OnGUI.
    /// </summary>
    void RunLater(bool all) {
      kit.RunLater(all, e => Say("error: " + e.Message));
      if (!kit.Waiting) Busy = false;
    }
    /// <summary>
    /// Also ends an armed close-after-put. An error, or an arming older than 60 s, keeps the window
    /// open. Otherwise the status is cut to its headline and shown at top left, and the window
    /// closes on the next OnGUI. Example: "placed 3 signs (2 new)." becomes "placed 3 signs" and
    /// then "Placed 3 signs".
    /// </summary>
    public void Say(string message) {
      status = message ?? ""; statusAt = Time.unscaledTime;
      if (!closeAfterPut) return;
      closeAfterPut = false;
      if (status.StartsWith("error", System.StringComparison.Ordinal) || Time.unscaledTime - closeArmedAt > CloseArmedSeconds) return;
      var word = status;
      // Only cut when " (" is not at the start, so the word never becomes empty that way.
      var split = word.IndexOf(" (", System.StringComparison.Ordinal);
      if (split > 0) word = word.Substring(0, split);
      word = word.TrimEnd('.', ' ');
      if (word.Length > 0) word = char.ToUpperInvariant(word[0]) + word.Substring(1);
      // The hud message is best effort; a failure there must not stop the close.
      try { MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "SignLink: " + word); } catch (System.Exception) { }
      // Closing is left to OnGUI rather than done here, because Say can run inside queued work.
      closeNow = true;
    }
    public void CloseAfterPut() { closeAfterPut = true; closeArmedAt = Time.unscaledTime; }
    public void KeepOpen() { closeAfterPut = false; }

    void Update() {
      // A broken window ignores all input until it is reloaded.
      if (Broken != null) return;
      try {
        // Menu and Steam close never pass through Hud.HideAll, so the window must follow its scene.
        if (IsOpen && !Player.m_localPlayer) Close();
        showAll.Step(Time.unscaledTime);
        // Board markers show while picking or with nothing selected, except when show-all is on.
        boards.Step(Time.unscaledTime, IsOpen && (Picking || !HasTarget) && !ShowAll.On);
        // A world click selects only when the pointer is outside the window and no GUI control
        // holds the mouse (hotControl 0).
        if (IsOpen && !Picking && !ShowAll.On && Input.GetMouseButtonDown(0) && !PointerOver && GUIUtility.hotControl == 0) ClickAt(Input.mousePosition);
        if (IsOpen && Picking) {
          // Presses in the first 0.2 s after picking starts are ignored. A right press cancels
          // picking, and otherwise the pointer keeps the hover ghost up to date.
          if (Input.GetMouseButtonDown(0) && Time.unscaledTime - pickingAt > 0.2f) PickAt(Input.mousePosition);
          else if (Input.GetMouseButtonDown(1)) Picking = false;
          else HoverAt(Input.mousePosition);
        } else {
          if (IsOpen && tabs[tab] is PlaceTab place) place.Keys();
          if (IsOpen && tabs[tab] is ContentTab c) c.Keys(Session);
        }

        // With nothing selected, the hover ghost follows the pointer over the world.
        bool looking = IsOpen && !Picking && !HasTarget && !ShowAll.On && !PointerOver;
        if (looking) HoverAt(Input.mousePosition);
        // Once no reason to show the hover is left, it is hidden and the look caches are reset so
        // a later hover recasts at once.
        if (hovering && (!IsOpen || !Picking) && !looking && !ListHovering) { hover.Hide(); hovering = false; LookAgain(); }

        // Not from inside the content box: Esc would close the window but leave the typing behind.
        if (!SettingsTab.CapturingKey && (!IsOpen || GUIUtility.keyboardControl == 0) && Pressed(PluginConfig.MenuKey.Value)) {
          // The menu key toggles the window, but it is ignored while Settings captures a key or
          // while an open window has a field with keyboard focus.
          if (IsOpen) Close(); else if (CanOpen()) Open();
        }

        // A click on a sign opens the window once the game is done with it.
        if (openAt >= 0) {
          // An open window or a request older than 30 s cancels the pending open, so a stale click
          // never opens it later.
          if (IsOpen || Time.unscaledTime - openAt > 30f) { openAt = -1; openForSign = null; }
          else if (CanOpen()) { openAt = -1; var s = openForSign; openForSign = null; if (s) OpenFor(s); else Open(); }
        }
        // Reset on each clean frame, so only three failing frames in a row mark the window broken.
        updateFailures = 0;
      } catch (System.Exception e) {
        // A failing frame drops any pending open so it is not retried each frame.
        openAt = -1;
        // A broken update on every frame would fill the log.
        if (++updateFailures >= 3) Broken = e.GetType().Name + ": " + e.Message;
        // Logged at most once per StatusSeconds to keep a repeating failure out of the log.
        if (Time.unscaledTime - lastUpdateWarning > StatusSeconds) { lastUpdateWarning = Time.unscaledTime; Plugin.Log.LogWarning("window: " + e); }
      }
    }

    /// <summary>
    /// One Esc does one thing, in this order: cancel picking, then stop key capture in Settings,
    /// then close the window.
    /// </summary>
    void LateUpdate() {
      if (!IsOpen || !Input.GetKeyDown(KeyCode.Escape)) return;
      if (Picking) { Picking = false; return; }
      if (SettingsTab.CapturingKey) { SettingsTab.StopCapture(); return; }
      Close();
    }

    /// <summary>
    /// True only on the frame the main key goes down while every listed modifier is held. Extra
    /// keys held are not checked, and a main key of None never matches.
    /// </summary>
    static bool Pressed(KeyboardShortcut key) {
      if (key.MainKey == KeyCode.None || !Input.GetKeyDown(key.MainKey)) return false;
      foreach (var m in key.Modifiers) if (!Input.GetKey(m)) return false;
      return true;
    }

    /// <summary>
    /// Opens only in game with a local player and none of the game's own menus, text fields, chat
    /// or popups open.
    /// </summary>
    static bool CanOpen() {
      return Player.m_localPlayer && !Menu.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen()
        && !Console.IsVisible() && !TextInput.IsVisible()
        && !(Chat.instance && Chat.instance.HasFocus()) && !StoreGui.IsVisible()
        && !Hud.IsPieceSelectionVisible() && !Hud.InRadial() && !UnifiedPopup.IsVisible()
        && !(TextViewer.instance && TextViewer.instance.IsVisible());
    }

    /// <summary>
    /// Tabs, typing state and the session are reset before IsOpen is set, and the opening tab is
    /// chosen from whatever target the fresh session keeps.
    /// </summary>
    void Open() {
      foreach (var t in tabs) t.OnOpen();
      Widgets.ForgetTyping();
      Session.Fresh();
      Picking = false;
      GUIUtility.keyboardControl = 0;
      kit.Opened();
      IsOpen = true;
      ShowTab(OpeningTab(Session.HasTarget ? Target : null));
    }

    /// <summary>
    /// Casts up to 60 m, ignoring triggers. A hit on a sign returns the first sign of its stack
    /// with the stack in stack. Otherwise SignPose.Looked decides and stack stays null, so callers
    /// must build it themselves.
    /// </summary>
    static Sign AlongRay(Vector3 origin, Vector3 direction, out List<Sign> stack) {
      stack = null;
      if (Physics.Raycast(origin, direction, out var hit, 60f, SignPose.Mask, QueryTriggerInteraction.Ignore)) {
        var s = hit.collider ? hit.collider.GetComponentInParent<Sign>() : null;
        if (s) { stack = SignFinder.Stack(s); return stack.Count > 0 ? stack[0] : s; }
      }
      return SignPose.Looked(origin, direction);
    }

    /// <summary>
    /// No sign opens "1 Sign". A SignLink stack whose first sign has saved text opens "3 Place",
    /// and any other sign opens "2 Content".
    /// </summary>
    static string OpeningTab(Sign picked) {
      if (picked == null) return "1 Sign";
      var stack = SignFinder.Stack(picked);
      var first = stack.Count > 0 ? stack[0] : picked;
      var shown = stack.Count > 0 ? stack : new List<Sign> { first };
      if (SignMarks.IsSignLinks(shown) && SignText.SavedText(first).Length > 0) return "3 Place";
      return "2 Content";
    }

    public void ScrollToTop() { kit.Scroll = Vector2.zero; }

    /// <summary>
    /// An unknown title leaves the current tab unchanged. A match resets scroll, status, focus and
    /// key capture.
    /// </summary>
    public void ShowTab(string title) {
      for (int i = 0; i < tabs.Length; i++)
        if (tabs[i].Title == title) {
          tab = i; kit.Scroll = Vector2.zero; status = "";
          Widgets.DropFocus();
          SettingsTab.StopCapture();
          return;
        }
    }

    public void Close() {
      closeAfterPut = false;
      // Queued work runs to the end before anything below tears down state it may use.
      kit.RunAll(e => Say("error: " + e.Message));
      Busy = false;
      IsOpen = false;
      Picking = false;
      openAt = -1; openForSign = null;
      SettingsTab.StopCapture();
      kit.StopResize();
      // Any unfinished move of a sign is undone when the window closes.
      SignMove.Revert();
      Armed.Disarm();
      GUIUtility.keyboardControl = 0;
      // Each disposal runs alone.
      if (tabs != null) foreach (var t in tabs)
        try { t.OnClose(); } catch (System.Exception e) { Plugin.Log.LogWarning("window: " + e); }
      // Thumbnails, the veil, the board double, the preview and the selection ghost are released;
      // the veil and the double are each wrapped so one failure does not stop the rest.
      Thumbs.Clear();
      try { veil.End(); } catch (System.Exception e) { Plugin.Log.LogWarning("window: " + e); }
      try { boardDouble.End(); } catch (System.Exception e) { Plugin.Log.LogWarning("window: " + e); }
      Plugin.Preview.Destroy();
      ghost.Destroy();
      hover.Hide(); hovering = false;
      // Resets the hover caches so hovering starts fresh on the next open.
      LookAgain();
    }

    void OnDisable() {
      // A full Close runs only while in a live game and not while quitting. Either way the flags
      // are cleared and the helpers hidden, each end call wrapped so unloading goes on.
      if (IsOpen && !quitting && ZNet.instance) {
        try { Close(); }
        catch (System.Exception e) { Plugin.Log.LogDebug("window: shut on unload: " + e.Message); }
      }
      IsOpen = false;
      Picking = false;
      try { veil.End(); } catch (System.Exception) { }
      try { boardDouble.End(); } catch (System.Exception) { }
      // Preview is null-checked here and in OnDestroy.
      Plugin.Preview?.Hide();
      ghost.Hide(); hover.Hide(); hovering = false; LookAgain();
    }

    void OnDestroy() {
      // Every release below is reached even if one throws, and failures are only logged at debug
      // level.
      Application.quitting -= Quitting;
      Thumbs.Clear();
      ghost.Destroy(); hover.Destroy();
      try {
        showAll.Clear(); boards.Clear();
        Plugin.Preview?.Destroy();
        if (tabs != null) foreach (var t in tabs) t.OnDestroy();
        Session.View.Clear();
        Ghost.ReleaseShared();
        Theme.Release();
      } catch (System.Exception e) { Plugin.Log.LogDebug("window: unload: " + e.Message); }
      // Cleared only when it still points here, so a newer instance is not lost.
      if (ReferenceEquals(Instance, this)) Instance = null;
    }

    public void OpenFor(Sign s) {
      if (!s) return;
      // A broken window only tells the player where the log is.
      if (Broken != null) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "SignLink 1.0.3 could not load: see BepInEx/LogOutput.log"); return; }
      // The stack is read before opening so the first sign of a stack is selected and the status
      // can count it: three stacked signs give "opened (3 signs).".
      var stack = SignFinder.Stack(s);
      if (!IsOpen) { if (!CanOpen()) return; Open(); }
      if (ShowAll.On) SetShowAll(false);
      SelectSign(stack.Count > 0 ? stack[0] : s);
      ShowTab(OpeningTab(stack.Count > 0 ? stack[0] : s));
      Say(stack.Count > 1 ? "opened (" + stack.Count + " signs)." : "opened.");
    }

    /// <summary>
    /// Ignores no sign and the sign already selected.
    /// </summary>
    public void Select(Sign s, bool sameContent = false) { if (s && s != Target) SelectSign(s, sameContent); }

    /// <summary>
    /// Returns three lengths of the same reading, longest first, rebuilt at most twice a second. It
    /// is empty when SignText.Shared is false. Bytes come from the session's area when a sign is
    /// selected, else from the signs around the player, and areaOver marks the title when they pass
    /// the area limit.
    /// </summary>
    string[] AreaTitle() {
      const long limitBytes = SaveCost.AreaLimit;
      if (UnityEngine.Time.unscaledTime - areaTitleAt < 0.5f) return areaTitle;
      areaTitleAt = UnityEngine.Time.unscaledTime;
      if (!SignText.Shared()) return areaTitle = new string[0];
      long bytes;
      if (Session.HasTarget) bytes = Session.AreaNow;
      else { int n; bytes = Player.m_localPlayer ? SignArea.Others(Player.m_localPlayer.transform.position, null, out n) : 0; }
      areaOver = bytes > limitBytes;
      var size = SaveCost.Label(bytes);
      var limit = SaveCost.Label(limitBytes);
      return areaTitle = new[] { size + " / " + limit + " multiplayer area limit" + (areaOver ? " (over: only lighter content)" : ""), size + " / " + limit + " area limit" + (areaOver ? " (over)" : ""), size + " / " + limit };
    }
    void TitleBar() { kit.TitleBar("SignLink", "1.0.3", AreaTitle(), areaOver); }

    /// <summary>
    /// Reselecting the current target only touches the session and closes the list. A new choice
    /// counts toward choices unless it keeps the same content.
    /// </summary>
    void SelectSign(Sign s, bool sameContent = false) {
      SignMove.RevertUnless(s);
      if (s && s == Target && HasTarget) { Session.Touch(); showNearby = false; Widgets.DropFocus(); return; }
      Session.Select(s, sameContent);
      if (!sameContent) choices++;
      showNearby = false;
      Widgets.DropFocus();
    }

    void OnGUI() {
      // The close set up by Say happens here, outside any queued work.
      if (closeNow) { closeNow = false; if (IsOpen) Close(); }
      if (!IsOpen) {
        Badge();
        try { EditorButton(); } catch (System.Exception e) { if (Time.unscaledTime - lastUpdateWarning > StatusSeconds) { lastUpdateWarning = Time.unscaledTime; Plugin.Log.LogWarning("window: " + e); } }
        return;
      }
      // Queued work and focus drops run at Layout, before controls are laid out, so Layout and
      // Repaint draw the same controls.
      if (Event.current.type == EventType.Layout) { RunLater(false); Widgets.ApplyFocusDrop(); }
      Layout();
      // While picking, only the hint is drawn so the world can be clicked.
      if (Picking) { PickHint(); return; }
      kit.Show(Draw, () => tabs[tab].Title);
    }
    void Layout() { kit.Layout(); }

    // What the window measures one frame earlier, for whoever sits above it.
    public Vector2 Size { get { return kit.Size; } }

    /// <summary>
    /// Turning show-all on cancels picking and the list and drops the selection; turning it off
    /// changes nothing else here.
    /// </summary>
    void SetShowAll(bool on) {
      ShowAll.Set(on);
      if (!on) return;
      Picking = false;
      showNearby = false;
      if (Session.HasTarget) SelectSign(null);
    }

    /// <summary>
    /// Rebuilt only when the menu key text changes. An empty key text leaves only Esc.
    /// </summary>
    string[] CloseKeys() {
      var key = PluginConfig.MenuKeyText();
      if (closeKeys != null && key == closeKeysFor) return closeKeys;
      closeKeysFor = key;
      return closeKeys = key.Length == 0 ? new[] { "Esc" } : new[] { key, "Esc" };
    }

    static bool NeedsSign(Tab t) => t is ContentTab || t is PlaceTab;

    void Draw(int id) {
      kit.BeginDraw();
      TitleBar();
      // Tab names are read once; usability is checked each draw, since Content and Place need a
      // selected sign.
      if (names == null) { names = new string[tabs.Length]; for (int i = 0; i < tabs.Length; i++) names[i] = tabs[i].Title; }
      if (usable == null) usable = new bool[tabs.Length];
      for (int i = 0; i < tabs.Length; i++) usable[i] = HasTarget || !NeedsSign(tabs[i]);
      // The switch to the sign tab happens only at Layout, so Repaint sees the same tab.
      if (Event.current.type == EventType.Layout && !usable[tab]) {
        tab = System.Array.FindIndex(tabs, x => x is SignTab);
        kit.Scroll = Vector2.zero; Widgets.DropFocus(); SettingsTab.StopCapture();
      }
      var pickedTab = Widgets.Tabs(tab, names, usable, Theme.Tab, Widgets.H(30f));
      // A click on another tab is applied later, so the rest of this draw still uses the old tab.
      if (pickedTab != tab) Later(() => {
        tab = pickedTab; kit.Scroll = Vector2.zero; status = "";
        showNearby = false; closeAfterPut = false;
        Widgets.DropFocus();
        SettingsTab.StopCapture();
      });
      Widgets.Space(4);
      Widgets.Rule();
      Widgets.Space(2);
      try { Session.Refresh(Time.unscaledTime); } catch (System.Exception e) { Failed(e); }
      // Session, content, ghost, preview, veil and board double are brought up to date once per
      // frame at Layout. Each sits in its own try so one failure does not skip the others.
      if (Event.current.type == EventType.Layout) {
        content.Follow(Session);
        // ContentTab and PlaceTab are excluded here, and any other tab ticks the shared content.
        if (!(tabs[tab] is ContentTab or PlaceTab)) { try { content.Current.Tick(Session, Time.unscaledTime); } catch (System.Exception e) { Failed(e); } }
        try { ContentTab.PoseProblem(Session); ghost.Update(Session, content.Current, ContentTab.PoseUnheld); } catch (System.Exception e) { Failed(e); }
        try { Plugin.Preview.Follow(Session, content.Current, Time.unscaledTime, Busy); } catch (System.Exception e) { Failed(e); }
        try { veil.Follow(Session, Busy, Plugin.Preview.Showing); } catch (System.Exception e) { Failed(e); }
        try { boardDouble.Follow(Session, Busy); } catch (System.Exception e) { Failed(e); }
        if (ListHovering) ShowHover(listHover);
      }
      var current = tabs[tab];
      kit.BeginTop();
      if (current.UsesTarget) {
        try {
          bool signTab = current is SignTab;
          if (signTab) TargetBar();
          if (HasTarget && Session.Reason != null) GUILayout.Label(Session.Reason, Theme.Warn);
          if (HasTarget && Session.Missing != null) Widgets.Hint(Session.Missing);
          if (HasTarget && !PluginConfig.Highlight.Value) GUILayout.Label("Highlight off (Settings)", Theme.Notice);
          if (signTab && showNearby) NearbyPanel();
        } catch (System.Exception e) when (!(e is ExitGUIException)) { Failed(e); }
      }
      try { current.Pinned(); } catch (System.Exception e) when (!(e is ExitGUIException)) { Failed(e); }
      kit.EndTop();
      Widgets.Space(4);
      // The delegates are made once and reused, so no new one is allocated each draw.
      kit.Body(drawBody ?? (drawBody = DrawBody));
      // The footer key changes whenever the tab or the chosen content changes, for example tab 2
      // with 5 choices gives 2000011.
      kit.Footer(tab * 1000003 + choices, drawFooter ?? (drawFooter = DrawFooter));
      if (kit.CloseRow(CloseKeys())) Close();
      kit.EndDraw();
    }
    void DrawBody() { try { tabs[tab].Body(); } catch (System.Exception e) when (!(e is ExitGUIException)) { Failed(e); } }
    void DrawFooter() {
      try { tabs[tab].Footer(); } catch (System.Exception e) when (!(e is ExitGUIException)) { Failed(e); }
      // A status shows for 10 s. "error: " is seven characters, so "error: no sign there" reads
      // "Could not: no sign there".
      bool fresh = status.Length > 0 && Time.unscaledTime - statusAt < StatusSeconds;
      bool fail = status.StartsWith("error", System.StringComparison.Ordinal);
      GUILayout.Label(!fresh ? " " : (fail ? "Could not: " + status.Substring(System.Math.Min(status.Length, 7)) : "Done: " + status), fail ? Theme.Warn : Theme.Good);
    }
    // One problem in a drawn tab is reported once instead of closing the window.
    void Failed(System.Exception e) {
      // A tab that threw inside a disabled block leaves GUI.enabled off: back to the entry state before the message goes up.
      GUI.enabled = true;
      // Reported through Later so the status changes outside the draw that failed; the log gets
      // one entry per distinct message.
      Later(() => Say("error: " + e.Message));
      if (e.Message == lastFailure) return;
      lastFailure = e.Message;
      Plugin.Log.LogWarning("window: " + e);
    }

    public bool HasTarget { get { return Session.HasTarget; } }

    /// <summary>
    /// Draws only while the game's text input panel is open for a sign.
    /// </summary>
    void EditorButton() {
      if (Broken != null) return;
      var t = TextInput.instance;
      if (!t || !t.m_panel || !t.m_panel.activeSelf) return;
      var s = t.m_queuedSign as Sign;
      if (!s) return;
      Layout();
      float top = Screen.height * 0.4f, cx = Screen.width / 2f;
      // Beside the game's own dialog rather than the screen centre.
      if (t.m_panel.transform is RectTransform panel) {
        var canvas = t.m_panel.GetComponentInParent<Canvas>();
        var cam = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        // Corner 0 is bottom-left and corner 2 top-right. Screen points count up from the bottom,
        // so the panel's top in GUI terms is the screen height minus the higher y: a top at 700 on
        // a 1080 screen gives 380.
        var c = new Vector3[4]; panel.GetWorldCorners(c);
        var a = RectTransformUtility.WorldToScreenPoint(cam, c[0]);
        var b = RectTransformUtility.WorldToScreenPoint(cam, c[2]);
        top = Screen.height - Mathf.Max(a.y, b.y);
        cx = (a.x + b.x) / 2f;
      }
      var size = Theme.Button.CalcSize(new GUIContent("Open in SignLink"));
      float y = size.y + Widgets.U(8), w = size.x + Widgets.U(16), x = cx - w / 2;
      // The button sits 10 units above the panel, clamped to the screen top. A press cancels the
      // game's editor and queues the window for that sign.
      if (GUI.Button(new Rect(x, Mathf.Max(0, top - Widgets.U(10) - y), w, y), "Open in SignLink", Theme.Button)) { t.m_queuedSign = null; t.Hide(); OpenSoonFor(s); }
    }

    void Badge() {
      // Only on the start screen.
      if (Broken == null || !FejdStartup.instance || Player.m_localPlayer) return; // The message reaches the player once logged in.
      if (badge == null) badge = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerRight, fontSize = Mathf.Max(12, Screen.height / 75) };
      badge.normal.textColor = new Color(1f, 0.45f, 0.35f);
      GUI.Label(new Rect(0, 0, Screen.width - 12, Screen.height - 8), "SignLink 1.0.3 could not load: see BepInEx/LogOutput.log", badge);
    }

    /// <summary>
    /// Starting a pick resets the look caches so the first hover casts at once.
    /// </summary>
    void StartPicking() { Picking = true; pickingAt = Time.unscaledTime; showNearby = false; LookAgain(); Widgets.DropFocus(); }
    void LookAgain() { hoverLookAt = hoverForAt = -100f; hoverFor = null; }
    void HoverAt(Vector3 screen) {
      var cam = Camera.main;
      float t = Time.unscaledTime;
      var pos = cam ? cam.transform.position : Vector3.zero;
      var rot = cam ? cam.transform.rotation : Quaternion.identity;
      // The ray is cast again only when half a second has passed or the pointer or camera has
      // moved at all.
      if (t - hoverLookAt < LookEvery && screen.Equals(hoverMouse) && pos.Equals(hoverCamPos) && rot.Equals(hoverCamRot)) return;
      hoverLookAt = t; hoverMouse = screen; hoverCamPos = pos; hoverCamRot = rot;
      Sign s = null; List<Sign> stack = null;
      if (cam) { var ray = cam.ScreenPointToRay(screen); s = AlongRay(ray.origin, ray.direction, out stack); }
      if (!s) { if (hovering) hover.Hide(); hovering = false; hoverFor = null; return; }
      ShowHover(s, stack);
    }

    /// <summary>
    /// Within half a second of a show for the same root, the cached stack is drawn again without a
    /// new search. The first sign of the stack anchors the ghost and the last is its host. When the
    /// selection ghost already frames that sign, no hover is drawn so the two do not overlap.
    /// </summary>
    void ShowHover(Sign root, List<Sign> stack = null) {
      float now = Time.unscaledTime;
      if (ReferenceEquals(root, hoverFor) && now - hoverForAt < LookEvery) {
        if (hovering && hoverFirst) try { hover.ShowStack(hoverFirst, hoverHost, hoverStack); } catch (System.Exception e) { Failed(e); }
        return;
      }
      hoverFor = root; hoverForAt = now;
      if (stack == null) stack = SignFinder.Stack(root);
      var first = stack.Count > 0 ? stack[0] : root;
      if (ghost.Frames(first)) { if (hovering) hover.Hide(); hovering = false; return; }
      var host = stack.Count > 0 ? stack[stack.Count - 1] : root;
      hoverFirst = first; hoverHost = host; hoverStack = stack.Count > 0 ? stack : new List<Sign> { root };
      try { hover.ShowStack(first, host, hoverStack); } catch (System.Exception e) { Failed(e); }
      hovering = true;
    }

    /// <summary>
    /// Picking ends with every press. A miss touches the session and reports an error.
    /// </summary>
    void PickAt(Vector3 screen) {
      Picking = false;
      var cam = Camera.main;
      Sign s = null;
      if (cam) { var ray = cam.ScreenPointToRay(screen); s = AlongRay(ray.origin, ray.direction, out _); }
      if (s) { KeepOpen(); SelectSign(s); Say("selected " + Called(s) + "."); }
      else { Session.Touch(); Say("error: no sign there. Click a sign's board, or where a lying sign stood."); }
    }

    // A plain press outside the window's controls: the sign looked at is selected.
    void ClickAt(Vector3 screen) {
      var cam = Camera.main; if (!cam) return;
      var ray = cam.ScreenPointToRay(screen);
      var s = AlongRay(ray.origin, ray.direction, out _);
      // Another sign of the selected stack counts as the same choice, so clicking any of them does
      // nothing.
      if (!s || (Target && ReferenceEquals(SignFinder.Root(s), SignFinder.Root(Target)))) return;
      KeepOpen();
      SelectSign(s);
      Say("selected " + Called(s) + ".");
    }

    /// <summary>
    /// A hint box centred across the screen, 12% down from the top.
    /// </summary>
    void PickHint() {
      var pickSize = Theme.Header.CalcSize(new GUIContent("Click a sign  ·  Esc cancels"));
      float pad = Widgets.U(24), w = pickSize.x + 2 * pad, h = pickSize.y + pad;
      var rect = new Rect((Screen.width - w) / 2, Screen.height * 0.12f, w, h);
      GUI.Box(rect, GUIContent.none, Theme.Section);
      GUI.Label(new Rect(rect.x + pad, rect.y + pad / 2, pickSize.x, pickSize.y), "Click a sign  ·  Esc cancels", Theme.Header);
    }

    void TargetBar() {
      using (Widgets.Horizontal(Theme.Section)) {
        var target = HasTarget;
        // Counts, pose and name are read at most twice a second on Layout; tilt or turn under 0.05
        // adds no pose text.
        if (target && Event.current.type == EventType.Layout && Time.unscaledTime - barAt > 0.5f) { barAt = Time.unscaledTime; barCount = Session.Stack.Count; barPose = Mathf.Abs(Session.SignTilt) > 0.05f || Mathf.Abs(Session.SignTurn) > 0.05f ? " · " + SignPose.Describe(Session.SignTilt, Session.SignTurn) : ""; barName = Session.Name; }
        var showThumb = target && Session.View.Has;
        if (showThumb) {
          Session.View.DrawSmall(72, 40);
          Widgets.Space(12);
        }
        using (Widgets.Vertical()) {
          using (Widgets.Horizontal()) {
            // Each button only queues its work, so the row keeps the same controls between Layout
            // and Repaint.
            if (Widgets.Button("Pick in view", Theme.Button, Widgets.W(110))) Later(() => { if (ShowAll.On) SetShowAll(false); StartPicking(); });
            bool was = GUI.enabled;
            GUI.enabled = was && target;
            if (Widgets.Button("Clear selection", Theme.Button, Widgets.W(140))) Later(() => { SelectSign(null); Say("no sign selected."); });
            GUI.enabled = was;
            bool list = Widgets.Toggle(showNearby, showNearby ? "Hide list" : "Signs nearby", Theme.Tab, Widgets.W(140));
            if (list != showNearby) Later(() => { if (list && ShowAll.On) SetShowAll(false); showNearby = list; nearbyAt = -1; });
            GUILayout.FlexibleSpace();
          }
          // Leaves room for the thumbnail when one is drawn.
          float width = Widgets.ContentWidth - 40 - (showThumb ? 92 : 0);
          if (target) GUILayout.Label((barName.Length > 0 ? barName : "A sign") + " · " + SignWords.Distance(Target) + (barCount > 1 ? " · " + barCount + " signs" : "") + barPose, Theme.Header, Widgets.W(width));
          else GUILayout.Label(ShowAll.On ? "All shown" : "No sign", Theme.Warn, Widgets.W(width));
        }
      }
      bool show = Widgets.OnOff("Show all SignLink signs", ShowAll.On);
      if (show != ShowAll.On) Later(() => SetShowAll(show));
    }

    /// <summary>
    /// Loaded signs up to 1 m past the radius are gathered and sorted by distance, grouped into
    /// stacks, and each stack is kept when its first sign is inside the radius. Its position is
    /// given relative to the camera's flattened heading. In SignLink mode, other stacks are
    /// skipped.
    /// </summary>
    void RefreshNearby() {
      nearbyAt = Time.unscaledTime;
      nearby.Clear();
      var player = Player.m_localPlayer;
      if (!player) return;
      bool links = listMode == 1;
      float radius = links ? FarRadius : NearbyRadius;
      var me = player.transform.position;
      var cam = GameCamera.instance ? GameCamera.instance.transform : player.transform;
      var fwd = Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized;
      var right = Vector3.Cross(Vector3.up, fwd);
      var signs = new List<Sign>();
      foreach (var s in SignFinder.Loaded())
        if (s && SignFinder.Zdo(s) != null && Vector3.Distance(s.transform.position, me) <= radius + 1f) signs.Add(s);
      signs.Sort((a, b) => Vector3.Distance(a.transform.position, me).CompareTo(Vector3.Distance(b.transform.position, me)));
      foreach (var stack in SignFinder.Stacks(signs, null)) {
        var first = stack[0];
        float distance = Vector3.Distance(first.transform.position, me);
        if (distance > radius) continue;
        bool ours = SignMarks.IsSignLinks(stack);
        if (links && !ours) continue;
        var rel = first.transform.position - me;
        float ahead = Vector3.Dot(rel, fwd), aside = Vector3.Dot(rel, right), up = first.transform.position.y - cam.position.y;
        int bytes = 0; foreach (var s in stack) bytes += SignText.TextBytes(s);
        var blob = SignLink.Animation.StoredAnims.Blob(first);
        // An estimate of the save cost: two signs with 300 text bytes and no animation give 300 +
        // 200 = 500, and a stack with no text costs 0.
        long save = bytes == 0 ? 0L : bytes + 100L * stack.Count + (blob != null && blob.Length > 0 ? blob.Length + 8 : 0);
        string what = StackWhat(stack, first, bytes, save);
        string where = (ahead >= 0 ? ahead.ToString("0.0") + " m ahead" : (-ahead).ToString("0.0") + " m behind") + " · " + (aside >= 0 ? aside.ToString("0.0") + " m right" : (-aside).ToString("0.0") + " m left") + " · " + (up >= 0 ? up.ToString("0.0") + " m up" : (-up).ToString("0.0") + " m down");
        nearby.Add(new NearbyRow {
          Label = what + "   <size=" + Theme.SmallSize + "><color=#b3ab99>" + where + "</color></size>",
          SelectedLabel = what + "   <size=" + Theme.SmallSize + "><color=#4a3c22>" + where + "</color></size>",
          Sign = first, Order = ours ? 0 : bytes > 0 ? 1 : 2, Distance = distance });
      }
      // SignLink stacks come first, then other signs with text, then empty ones, nearest first
      // within each group.
      nearby.Sort((a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order) : a.Distance.CompareTo(b.Distance));
    }

    /// <summary>
    /// An unnamed single sign with 1 to 399 bytes shows up to 28 of its words, or a hidden note
    /// when the game does not let it be viewed. Otherwise the entry is its name, "a picture" for a
    /// stack or "a sign", then count, cost and pose.
    /// </summary>
    static string StackWhat(List<Sign> stack, Sign first, int bytes, long save) {
      var named = SignLink.UI.Session.ShownName(first);
      bool gated = named.Length == 0 && stack.Count == 1 && bytes > 0 && bytes < 400;
      var words = gated && first.m_isViewable ? SignRecipe.Clean(TextReadback.Words(new[] { SignText.SavedText(first) }, 28)) : "";
      var did = new List<string>();
      if (bytes == 0) did.Add("empty");
      else {
        did.Add(named.Length > 0 ? named : gated && !first.m_isViewable ? "[hidden by the game's content settings]"
          : words.Length > 0 ? "\"" + words + "\"" : stack.Count > 1 ? "a picture" : "a sign");
        if (stack.Count > 1) did.Add(stack.Count + " signs");
        did.Add(SaveCost.Label(save));
      }
      SignPose.Read(first, out float tilt, out float turn);
      if (Mathf.Abs(tilt) > 0.05f || Mathf.Abs(turn) > 0.05f) did.Add(SignPose.Describe(tilt, turn));
      return string.Join(" · ", did.ToArray());
    }

    /// <summary>
    /// Runs at most every 10 s. Spread comes to 2, so the 5 by 5 sectors around the player's zone
    /// are scanned for sign objects.
    /// </summary>
    void WalkFar(Vector3 me) {
      if (ZDOMan.instance == null || !ZNetScene.instance || Time.unscaledTime - farAt < StatusSeconds) return;
      farAt = Time.unscaledTime;
      far.Clear(); farSigns.Clear();
      var c = ZoneSystem.GetZone(me);
      int spread = Mathf.FloorToInt(1.5625f) + 1;
      for (int dx = -spread; dx <= spread; dx++)
        for (int dz = -spread; dz <= spread; dz++) {
          farZone.Clear();
          ZDOMan.instance.FindSectorObjects(new Vector2s(c.x + dx, c.y + dz),
            new SimulationDistance(0, 0, false), farZone, null);
          foreach (var z in farZone) if (z.GetPrefab() == SignPrefab) farSigns.Add(z);
        }
      farZone.Clear();
      var stacks = new List<KeyValuePair<ZDO, int>>();
      var grid = new Dictionary<Vector3Int, List<int>>();
      const float cell = 0.3f;
      const float together = 0.3f;
      // Unloaded SignLink signs within 100 m are grouped through a grid of 0.3 m cells. A sign
      // joins an earlier one found in the 27 cells around its own that is under 0.3 m away and
      // turned under 1 degree. Each group keeps a named sign as its key when one is found.
      foreach (var z in farSigns) {
        if (ZNetScene.instance.FindInstance(z)) continue; // Loaded: listed above.
        if (!SignMarks.IsSignLinks(z)) continue;
        var p = z.GetPosition();
        if ((p - me).sqrMagnitude > FarSqrRadius) continue;
        var key = Vector3Int.FloorToInt(p / cell);
        int at = -1;
        // i runs 0 to 26 and maps to offsets -1 to 1 on x, y and z; the search stops at the first
        // match.
        for (int i = 0; i < 27 && at < 0; i++) {
          if (!grid.TryGetValue(key + new Vector3Int(i % 3 - 1, i / 3 % 3 - 1, i / 9 - 1), out var near)) continue;
          foreach (int j in near) {
            if (Vector3.Distance(stacks[j].Key.GetPosition(), p) < together
                && Quaternion.Angle(stacks[j].Key.GetRotation(), z.GetRotation()) < 1f) { at = j; break; }
          }
        }
        if (at < 0) {
          stacks.Add(new KeyValuePair<ZDO, int>(z, 1));
          if (!grid.TryGetValue(key, out var cellN)) grid[key] = cellN = new List<int>();
          cellN.Add(stacks.Count - 1);
        } else {
          var keep = stacks[at].Key.GetString(SignMarks.NameKey, "").Length > 0 ? stacks[at].Key : z;
          stacks[at] = new KeyValuePair<ZDO, int>(keep, stacks[at].Value + 1);
        }
      }
      farSigns.Clear();
      stacks.Sort((a, b) => Vector3.Distance(a.Key.GetPosition(), me).CompareTo(Vector3.Distance(b.Key.GetPosition(), me)));
      foreach (var st in stacks) {
        // At most 60 readouts, nearest first, with horizontal distance only.
        if (far.Count >= 60) break;
        var d = st.Key.GetPosition() - me;
        var nm = SignRecipe.Clean(st.Key.GetString(SignMarks.NameKey, ""));
        far.Add("   " + (nm.Length > 0 ? nm : "a sign") + " · " + (st.Value > 1 ? st.Value + " signs" : "1 sign") + " · " + new Vector2(d.x, d.z).magnitude.ToString("0") + " m " + Compass(d));
      }
    }
    /// <summary>
    /// Treats +z as north: (1, 0, 1) gives 45 degrees and "north-east", and -90 degrees rounds to
    /// -2, which wraps to 6, "west".
    /// </summary>
    static string Compass(Vector3 d) {
      string[] names = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
      float a = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
      return names[((Mathf.RoundToInt(a / 45f) % 8) + 8) % 8];
    }

    void NearbyPanel() {
      int mode = Widgets.Toolbar(listMode, ListModes, Theme.Tab, Widgets.W(Widgets.ContentWidth - 30f));
      // A mode change forces both lists to refresh on the next Layout.
      if (mode != listMode) Later(() => { listMode = mode; nearbyAt = -1; farAt = -100; });
      if (Event.current.type == EventType.Layout) {
        if (Time.unscaledTime - nearbyAt > 1f) RefreshNearby();
        if (listMode == 1 && Player.m_localPlayer) WalkFar(Player.m_localPlayer.transform.position);
      }
      using (var scroll = Widgets.Scroll(ref nearbyScroll, 170)) {
        if (nearby.Count == 0) Widgets.Hint(listMode == 1 ? "None within " + FarRadius + " m" : "None within " + NearbyRadius.ToString("0") + " m");
        var opts = Widgets.W(Widgets.ContentWidth - 30);
        var viewHeight = Widgets.Tall(170);
        float listBottom = nearbyScroll.y + Widgets.U(viewHeight);
        foreach (var row in nearby) {
          bool selected = row.Sign == Target;
          if (GUILayout.Toggle(selected, selected ? row.SelectedLabel : row.Label, Theme.ItemRich, opts) != selected) {
            var s = row.Sign;
            Later(() => {
              if (s != Target) { KeepOpen(); SelectSign(s); Say("selected " + Called(s) + "."); }
              showNearby = false;
            });
          }
          var pointer = Event.current.mousePosition;
          // A hover counts only in Repaint, and only inside the visible part of the scroll view,
          // so rows scrolled out of sight do not light a sign.
          if (Event.current.type == EventType.Repaint && row.Sign) {
            if (GUILayoutUtility.GetLastRect().Contains(pointer) && pointer.y >= nearbyScroll.y && pointer.y <= listBottom) { listHover = row.Sign; listHoverAt = Time.frameCount; }
          }
        }
        // The signs further away, as distance-and-direction readouts rather than rows: they are not loaded, so they cannot be selected from here.
        if (listMode == 1 && far.Count > 0) {
          Widgets.Hint("Too far:");
          foreach (var line in far) Widgets.Hint(line);
        }
      }
    }

    /// <summary>
    /// Names the sign when Session gives it a shown name, else says "the sign".
    /// </summary>
    static string Called(Sign s) { var n = SignLink.UI.Session.ShownName(s); return n.Length > 0 ? "the sign with " + n : "the sign"; }
  }
}
