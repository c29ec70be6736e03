/*
 * Runs the mod's in-game sign window as a Unity component. Update handles world input: picking a
 * sign by clicking, hover outlines, the menu key and deferred opens. OnGUI draws one of three
 * things: the closed-state notice and editor button, the picking hint, or the full window through
 * KitWindow. Actions chosen during a GUI pass are queued with Later and run on the next Layout
 * event or on Close, so Layout and Repaint see the same controls. The selected sign and its stack
 * live in Session, whose Changed event resets the cached bar text and hover state. Update failures
 * are counted, and ten in a row mark the window Broken, which keeps it closed and shows a notice
 * instead.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using CynoVex.Kit;
using UnityEngine;
using SignLink.Animation;
using SignLink.Pictures;
using SignLink.Signs;

namespace SignLink.UI
{
    /// <summary>The "SignLink (/sl)" window: pick a sign, then work on its content and placement through the tabs.</summary>
    internal sealed class SignLinkWindow : MonoBehaviour, IDeferred
    {
        private const int WindowId = 0x51C9;
        public static readonly float[] Scales = { 0.6f, 0.7f, 0.8f, 0.9f, 1f, 1.15f, 1.3f, 1.5f };
        /// <summary>
        /// Stable hash of the prefab name; WalkFar compares each stored object's prefab against it
        /// to keep only signs.
        /// </summary>
        private static readonly int SignPrefab = "sign".GetStableHashCode();
        private static readonly string[] UpDownKeys = { "↑ ↓" };
        /// <summary>
        /// Draws the frame and holds the scroll position and the deferred queue behind Later,
        /// RunLater and RunAll.
        /// </summary>
        private KitWindow kit;
        /// <summary>
        /// Tabs in display order; tab and ShowTab refer to positions in this array.
        /// </summary>
        private Tab[] tabs;
        private ContentTab content;
        /// <summary>Index of the active tab.</summary>
        private int tab;
        /// <summary>
        /// True while the hover ghost outlines a sign, so later frames know to hide it.
        /// </summary>
        private bool hovering;
        /// <summary>The row under the cursor in the "Signs nearby" list.</summary>
        private Sign listHover;
        /// <summary>
        /// Set when the application starts quitting; OnDisable then skips a full Close.
        /// </summary>
        private static bool quitting;

        /// <summary>
        /// Seconds a status message stays shown in the footer.
        /// </summary>
        private const float StatusSeconds = 10f;
        /// <summary>
        /// Longest gap between hover ray casts while nothing moves, and how long ShowHover reuses a
        /// cached stack.
        /// </summary>
        private const float LookEvery = 0.5f;
        /// <summary>
        /// Shortest gap between hover ray casts, so at most twenty per second even while moving.
        /// </summary>
        private const float LookMoving = 0.05f;
        /// <summary>
        /// Seconds the "No sign there" hint replaces the normal picking hint after a missed click.
        /// </summary>
        private const float MissShown = 1.5f;
        /// <summary>
        /// Radius of the "every sign" list mode; the SignLink-only mode uses 100 m.
        /// </summary>
        private const float NearbyRadius = 30f;

        /// <summary>True while the window is open.</summary>
        public static bool IsOpen { get; private set; }
        /// <summary>True while the click-a-sign picking stage is running.</summary>
        public static bool Picking { get; private set; }
        public static SignLinkWindow Instance { get; private set; }

        /// <summary>True while the mouse is over the open window (not while picking).</summary>
        public static bool PointerOver
        {
            get
            {
                SignLinkWindow window = Instance;
                if (!IsOpen || !window || Picking) return false;
                Vector3 mouse = Input.mousePosition;
                // Input.mousePosition counts y from the bottom and IMGUI from the top, so y is
                // flipped before asking the kit; e.g. on a 1080-pixel screen a mouse at y 1000 is
                // GUI y 80.
                return window.kit != null && window.kit.Covers(new Vector2(mouse.x, Screen.height - mouse.y));
            }
        }

        /// <summary>
        /// listHoverAt is only written during Repaint, so a row counts as hovered if the mouse was
        /// over it within the last two frames.
        /// </summary>
        private bool ListHovering => IsOpen && showNearby && listHover && Time.frameCount - listHoverAt <= 2;

        /// <summary>
        /// Shared selection state read by every tab; its Changed event is hooked in Awake.
        /// </summary>
        public readonly Session Session = new Session();
        /// <summary>What the window is aimed at right now.</summary>
        public Sign Target => Session.Target;
        /// <summary>True while a deferred action is still pending.</summary>
        public bool Busy { get; private set; }

        /// <summary>
        /// Reason the window could not load or keep running; once set, Update keeps the window
        /// closed and Badge shows a notice on the start screen.
        /// </summary>
        public string Broken { get; private set; }

        /// <summary>
        /// Hooked to Application.quitting in Awake and unhooked in OnDestroy.
        /// </summary>
        private static void Quitting() { quitting = true; }

        private void Awake()
        {
            // Published first so static members such as PointerOver can reach this instance.
            Instance = this;

            kit = new KitWindow(WindowId, new SignLinkLook(), m => Plugin.Log.LogInfo(m), m => Plugin.Log.LogWarning(m));
            Application.quitting += Quitting;
            // A new selection resets the target bar's cache, forgets the last hover look so the
            // next one runs at once, and asks Plugin.Restore to act soon.
            Session.Changed += () => { barAt = -1f; LookAgain(); Plugin.Restore.Soon(); };
            // A failure while building the tabs is recorded in Broken and logged, which keeps the
            // window from opening later.
            try
            {
                // One ContentTab is shared: the Sign and Place tabs receive it and Draw drives it
                // as well.
                content = new ContentTab(this);
                tabs = new Tab[] { new SignTab(this, content), content, new PlaceTab(this, content), new PlayingTab(this), new SettingsTab(this) };
                // When the input-blocking patch did not apply, the window is marked Broken instead
                // of opening without it.
                if (!Plugin.Patched(typeof(Patches.InputBlockPatch))) Broken = Lang.T("the input blocker did not apply (a game update?)");
            }
            catch (Exception e) { Broken = e.GetType().Name + ": " + e.Message; Plugin.Log.LogError("The SignLink window could not load: " + e); }
        }

        /// <summary>Opens the window as soon as it can be opened.</summary>
        public void OpenSoon()
        {
            // Update performs the open once CanOpen allows it, and drops the request after 30
            // seconds.
            openAt = Time.unscaledTime;
        }

        /// <summary>Opens the window on a specific sign as soon as it can be opened.</summary>
        public void OpenSoonFor(Sign s)
        {
            // Consumed and cleared by Update together with openAt.
            openForSign = s;
            openAt = Time.unscaledTime;
        }

        /// <summary>Queues an operation to run outside the current GUI pass.</summary>
        public void Later(Action a)
        {
            // OnGUI drains this queue on Layout events, and Close runs whatever is left.
            kit.Later(a);
        }

        /// <summary>Runs <paramref name="f"/> later and shows the message it returns (or its error) on the status line.</summary>
        public void Act(Func<string> f)
        {
            // Busy stays true until RunLater finds the queue empty; Draw passes it to the preview,
            // veil and board double.
            Busy = true;
            Later(() =>
            {
                string message;
                // Any exception becomes an "error: " message, which Say and DrawFooter recognise
                // by that prefix.
                try { message = f(); }
                catch (Exception e) { message = "error: " + e.Message; }
                Say(message);
                // The session is touched after every action, whether it succeeded or failed.
                Session.Touch();
            });
        }

        private void RunLater(bool all)
        {
            // Errors from queued actions go to the status line instead of escaping the GUI pass.
            kit.RunLater(all, e => Say("error: " + e.Message));
            // Busy clears only once nothing is left waiting.
            if (!kit.Waiting) Busy = false;
        }

        /// <summary>Sets the status line. When <see cref="CloseAfterPut"/> was armed and the message is no error, it goes to the game's message banner instead and the window closes.</summary>
        public void Say(string message)
        {
            // A null message becomes an empty status, which DrawFooter treats as no status.
            status = message ?? "";
            statusAt = Time.unscaledTime;
            if (!closeAfterPut) return;
            // The arming is spent on the first message after it, even an error or a late one, so a
            // later unrelated message can't close the window.
            closeAfterPut = false;
            // Errors, and messages more than 60 seconds after arming, stay on the status line and
            // the window stays open.
            if (status.StartsWith("error", StringComparison.Ordinal) || Time.unscaledTime - closeArmedAt > CloseArmedSeconds) return;
            string msg = status;
            // The banner keeps only the text before any " (" aside, drops trailing dots and spaces
            // and capitalises the first letter; e.g. "moved 2 signs (3 m)." becomes "Moved 2
            // signs".
            int at = msg.IndexOf(" (", StringComparison.Ordinal);
            if (at > 0) msg = msg.Substring(0, at);
            msg = msg.TrimEnd('.', ' ');
            if (msg.Length > 0) msg = char.ToUpperInvariant(msg[0]) + msg.Substring(1);
            // A failure to show the banner is ignored, and the window still closes.
            try { MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, Lang.F("SignLink: {0}", msg), 0, null, false, true); }
            catch (Exception) { }
            // The close waits for the next OnGUI, which runs Close at its start.
            closeNow = true;
        }
        /// <summary>Arms <see cref="Say"/> to report the next message in the banner and close the window.</summary>
        public void CloseAfterPut() { closeAfterPut = true; closeArmedAt = Time.unscaledTime; }
        /// <summary>Cancels the pending close-and-banner.</summary>
        public void KeepOpen() { closeAfterPut = false; }
        /// <summary>
        /// Armed by CloseAfterPut; cleared by KeepOpen, Close, a tab switch or the first Say after
        /// arming.
        /// </summary>
        private bool closeAfterPut;
        /// <summary>Set by <see cref="Say"/>, acted on in <see cref="OnGUI"/>.</summary>
        private bool closeNow;
        /// <summary>
        /// Consecutive Update failures; reset after every clean pass, and ten mark the window
        /// Broken.
        /// </summary>
        private int updateFailures;
        /// <summary>
        /// Until this time Update skips its work, only closing an open window when there is no
        /// local player.
        /// </summary>
        private float retryAt;
        /// <summary>
        /// When picking started; clicks within 0.2 s of it are ignored.
        /// </summary>
        private float pickingAt;
        /// <summary>
        /// Set by AreaTitle when the area exceeds the multiplayer limit, and passed to the title
        /// bar.
        /// </summary>
        private bool areaOver;
        /// <summary>
        /// Counts content-changing selections; it is part of the footer key in Draw.
        /// </summary>
        private int choices;
        /// <summary>
        /// Style for the start-screen notice, built on first use.
        /// </summary>
        private GUIStyle badge;

        private void Update()
        {
            // While Broken or waiting out a retry, closing the window is the only work done.
            if (Broken != null || Time.unscaledTime < retryAt)
            {
                if (IsOpen && (Broken != null || !Player.m_localPlayer)) { try { Close(); } catch (Exception e) { Plugin.Log.LogDebug("window: close: " + e.Message); } }
                return;
            }
            try
            {
            // Without a local player the window closes.
            if (IsOpen && !Player.m_localPlayer) Close();
            showAll.Step(Time.unscaledTime);
            // Boards are highlighted only while the window is open and either picking or without a
            // target, with show-all off and the Highlight setting on.
            boards.Step(Time.unscaledTime, IsOpen && (Picking || !HasTarget) && !ShowAll.On && PluginConfig.Highlight.Value);

            // While not picking, a left click in the world, outside the window and not on an
            // active GUI control, selects the sign under it.
            if (IsOpen && !Picking && Input.GetMouseButtonDown(0) && !PointerOver && GUIUtility.hotControl == 0) ClickAt(Input.mousePosition);

            // Picking either takes a click or keeps outlining the sign under the cursor; otherwise
            // the active tab gets its keys.
            if (IsOpen && Picking)
            {
                // A short delay, so the click that started picking can't also pick.
                if (Input.GetMouseButtonDown(0) && Time.unscaledTime - pickingAt > 0.2f) PickAt(Input.mousePosition);
                else HoverAt(Input.mousePosition);
            }
            else if (IsOpen && tabs[tab] is PlaceTab placeTab) placeTab.Keys();
            else if (IsOpen && tabs[tab] is ContentTab contentTab) contentTab.Keys(Session);
            else if (IsOpen && showNearby && tabs[tab] is SignTab) NearbyKeys();

            // With the window open but nothing selected, the sign under the cursor is outlined as
            // a preview of what a click would pick.
            bool looking = IsOpen && !Picking && !HasTarget && !ShowAll.On && !PointerOver;
            if (looking) HoverAt(Input.mousePosition);

            // Once neither the world hover nor a list-row hover applies, the outline is hidden and
            // the hover cache cleared.
            if (hovering && !(IsOpen && Picking))
            {
                if (!looking && !ListHovering) { hover.Hide(); hovering = false; LookAgain(); }
            }
            // The menu key first ends picking, otherwise closes, otherwise opens; it is ignored
            // while Settings captures a key or a GUI field has keyboard focus.
            if (!SettingsTab.CapturingKey && !(IsOpen && GUIUtility.keyboardControl != 0) && Pressed(PluginConfig.MenuKey.Value))
            {
                if (IsOpen && Picking) Picking = false;
                else if (IsOpen) Close();
                else if (CanOpen()) Open();
            }

            // A pending open from OpenSoon or OpenSoonFor waits for CanOpen; it is dropped once
            // the window is already open or 30 seconds have passed.
            if (openAt >= 0)
            {
                if (IsOpen || Time.unscaledTime - openAt > 30f) { openAt = -1; openForSign = null; }
                else if (CanOpen())
                {
                    openAt = -1;
                    Sign forSign = openForSign;
                    openForSign = null;
                    // A plain Open is used when no sign was given or the given one has since been
                    // destroyed.
                    if (forSign) OpenFor(forSign); else Open();
                }
            }
            // Reached only when the whole pass ran without throwing.
            updateFailures = 0;
            }
            catch (Exception e)
            {
                // Any failure drops a pending open.
                openAt = -1;
                // Ten failures in a row make the window Broken; fewer pause Update for one second
                // before the next try.
                if (++updateFailures >= 10) Broken = e.GetType().Name + ": " + e.Message;
                else retryAt = Time.unscaledTime + 1f;
                // Logged at most once every 10 seconds; lastUpdateWarning is shared with
                // EditorButton's failures in OnGUI.
                if (Time.unscaledTime - lastUpdateWarning > 10f) { lastUpdateWarning = Time.unscaledTime; Plugin.Log.LogWarning("window: " + e); }
            }
        }

        /// <summary>Esc cancels picking, then key capture, then closes the window.</summary>
        private void LateUpdate()
        {
            // Esc is only handled while open, and each press undoes one step.
            if (!IsOpen || !Input.GetKeyDown(KeyCode.Escape)) return;
            if (Picking) Picking = false;
            else if (SettingsTab.CapturingKey) SettingsTab.StopCapture();
            else Close();
        }

        private static bool Pressed(KeyboardShortcut key)
        {
            // An unset key never matches; otherwise the main key must go down this frame.
            if (key.MainKey == KeyCode.None || !Input.GetKeyDown(key.MainKey)) return false;
            // Every modifier must be held, but extra held keys don't prevent a match.
            foreach (KeyCode m in key.Modifiers) if (!Input.GetKey(m)) return false;
            return true;
        }

        private static bool CanOpen()
        {
            // Opening needs a local player and none of the game's menu, inventory, map, console,
            // text input, focused chat, store, build selection, radial menu, popup or text viewer
            // showing.
            return Player.m_localPlayer && !Menu.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen() && !Console.IsVisible() &&
                   !TextInput.IsVisible() && (!Chat.instance || !Chat.instance.HasFocus()) && !StoreGui.IsVisible() && !Hud.IsPieceSelectionVisible() && !Hud.InRadial() &&
                   !UnifiedPopup.IsVisible() && (!TextViewer.instance || !TextViewer.instance.IsVisible());
        }

        /// <summary>Opens the window on the current target, if any.</summary>
        private void Open()
        {
            // Each tab resets its own state before the session starts fresh.
            foreach (Tab t in tabs) t.OnOpen();
            Widgets.ForgetTyping();
            Session.Fresh();
            Picking = false;
            // Clears any GUI keyboard focus left from before.
            GUIUtility.keyboardControl = 0;
            kit.Opened();
            IsOpen = true;
            // The opening tab depends on the session target; with none it is the Sign tab.
            ShowTab(OpeningTab(Session.HasTarget ? Target : null));
        }

        /// <summary>The first sign along the ray (the bottom of its stack, which is returned in <paramref name="stack"/>), or whatever the pose lookup finds; null if none.</summary>
        private static Sign AlongRay(Vector3 origin, Vector3 direction, out List<Sign> stack)
        {
            stack = null;
            Sign root = null;
            // Without a physics hit, the content lookup searches the full 60 m.
            float limit = 60f;
            // Triggers are ignored; only colliders on SignPose.Mask count.
            if (Physics.Raycast(origin, direction, out RaycastHit hit, 60f, SignPose.Mask, QueryTriggerInteraction.Ignore))
            {
                // A collider hit shortens the content search, so nothing behind the hit surface is
                // found.
                limit = hit.distance;
                // The collider may sit on a child object, so the sign is looked up through its
                // parents.
                root = hit.collider ? hit.collider.GetComponentInParent<Sign>() : null;
            }
            Sign mark = ContentHit.Nearest(origin, direction.normalized, limit, out float distance);
            // Content found by ContentHit wins over the sign whose collider was hit.
            Sign first = mark ? mark : root;
            if (first)
            {
                // The result is widened to its stack and the stack's first sign is returned; an
                // empty stack returns the sign itself.
                stack = SignFinder.Stack(first);
                return stack.Count > 0 ? stack[0] : first;
            }
            // When neither lookup found anything, SignPose.Looked decides, and stack stays null.
            return SignPose.Looked(origin, direction);
        }

        /// <summary>The tab a freshly opened window lands on: Sign when nothing is picked, Place when the stack already holds saved SignLink text, otherwise Content.</summary>
        private static string OpeningTab(Sign picked)
        {
            // Titles pass through Lang.T so they match the comparison in ShowTab.
            if (!picked) return Lang.T("1 Sign");
            List<Sign> stack = SignFinder.Stack(picked);
            Sign first = stack.Count > 0 ? stack[0] : picked;
            // An empty stack is treated as the one sign on its own.
            List<Sign> signs = stack.Count > 0 ? stack : new List<Sign> { first };
            // Place is chosen only when the stack is marked as SignLink and its first sign holds
            // saved text.
            return SignMarks.IsSignLinks(signs) && SignText.SavedText(first).Length > 0 ? Lang.T("3 Place") : Lang.T("2 Content");
        }

        /// <summary>Scrolls the content area back to its top.</summary>
        public void ScrollToTop() { kit.Scroll = Vector2.zero; }

        /// <summary>Switches to the tab <paramref name="title"/> names, in English or translated.</summary>
        public void ShowTab(string title)
        {
            // Switching also resets scroll and status, drops focus and stops key capture; an
            // unknown title leaves everything as it is.
            for (int i = 0; i < tabs.Length; i++) if (tabs[i].Title == title || tabs[i].Title == Lang.T(title)) { tab = i; kit.Scroll = Vector2.zero; status = ""; Widgets.DropFocus(); SettingsTab.StopCapture(); return; }
        }

        /// <summary>Closes the window, runs what is still queued, puts back a moved sign and ends every preview.</summary>
        public void Close()
        {
            // Disarmed first, so messages from the queued actions below can't schedule another
            // close.
            closeAfterPut = false;
            // Everything still queued runs now, before the teardown below, with errors going to
            // the status line.
            kit.RunAll(e => Say("error: " + e.Message));
            Busy = false;
            IsOpen = false;
            Picking = false;
            openAt = -1;
            openForSign = null;
            SettingsTab.StopCapture();
            kit.StopResize();
            SignMove.Revert();
            Armed.Disarm();
            GUIUtility.keyboardControl = 0;
            // Each tab's OnClose has its own guard, so one failing tab doesn't stop the rest of
            // the teardown.
            if (tabs != null) foreach (Tab t in tabs) { try { t.OnClose(); } catch (Exception e) { Plugin.Log.LogWarning("window: " + e); } }
            Thumbs.Clear();
            ContentHit.Forget();
            Widgets.DropClose();
            // The veil and board double end under their own guards for the same reason.
            try { veil.End(); } catch (Exception e) { Plugin.Log.LogWarning("window: " + e); }
            try { boardDouble.End(); } catch (Exception e) { Plugin.Log.LogWarning("window: " + e); }
            Plugin.Preview.Destroy();
            ghost.Destroy();
            hover.Hide();
            hovering = false;
            // Forgetting the last look makes the next hover check run at once.
            LookAgain();
        }

        private void OnDestroy()
        {
            // Unhooks the quitting handler added in Awake.
            Application.quitting -= Quitting;
            Thumbs.Clear();
            ghost.Destroy();
            hover.Destroy();
            // Shared resources are released under one guard; a failure here is only logged at
            // debug level.
            try { showAll.Clear(); boards.Clear(); Plugin.Preview?.Destroy(); if (tabs != null) foreach (Tab t in tabs) t.OnDestroy(); Session.View.Clear(); Ghost.ReleaseShared(); Theme.Release(); }
            catch (Exception e) { Plugin.Log.LogDebug("window: unload: " + e.Message); }
            // Instance is cleared only if no other window has replaced it.
            if (Instance == this) Instance = null;
        }

        private void OnDisable()
        {
            // A full Close runs only when the game isn't quitting and the network object still
            // exists; otherwise only the visuals below are hidden.
            if (IsOpen && !quitting && ZNet.instance) { try { Close(); } catch (Exception e) { Plugin.Log.LogDebug("window: shut on unload: " + e.Message); } }
            // State is reset whether or not Close ran.
            IsOpen = false;
            Picking = false;
            try { veil.End(); } catch (Exception) { }
            try { boardDouble.End(); } catch (Exception) { }
            Plugin.Preview?.Hide();
            ghost.Hide();
            hover.Hide();
            hovering = false;
            LookAgain();
        }

        /// <summary>Opens the window with <paramref name="s"/>'s stack selected, on the tab <see cref="OpeningTab"/> picks for it.</summary>
        public void OpenFor(Sign s)
        {
            if (!s) return;
            if (Broken != null) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Lang.F("SignLink {0} could not load: see BepInEx/LogOutput.log", "1.2.0"), 0, null, false); return; }
            List<Sign> stack = SignFinder.Stack(s);
            // Opening on demand respects CanOpen; when it refuses, nothing is selected.
            if (!IsOpen) { if (!CanOpen()) return; Open(); }
            // Show-all is switched off before the stack is selected.
            if (ShowAll.On) SetShowAll(false);
            SelectSign(stack.Count > 0 ? stack[0] : s);
            ShowTab(OpeningTab(stack.Count > 0 ? stack[0] : s));
            // The status reports the stack size; e.g. a stack of 4 gives "opened (4 signs).".
            Say(stack.Count > 1 ? Lang.F("opened ({0} signs).", stack.Count) : Lang.T("opened."));
        }

        /// <summary>Switches the sign the window works on. Does nothing when it's already the target.</summary>
        public void Select(Sign s, bool sameContent = false)
        {
            // Null and the current target are ignored; SelectSign also puts back a sign that was
            // moved.
            if (!s || s == Target) return;
            SelectSign(s, sameContent);
        }

        /// <summary>The title bar's readings of the area's save size, longest first; refreshed at most twice a second.</summary>
        private string[] AreaTitle()
        {
            // The readings are rebuilt at most every half second; in between the cached array is
            // returned.
            if (Time.unscaledTime - areaTitleAt < 0.5f) return areaTitle;
            areaTitleAt = Time.unscaledTime;
            // With a target the session's area figure is used; without one SignArea.Others
            // measures around the player, and with no player it is zero.
            long area = Session.HasTarget ? Session.AreaNow : (Player.m_localPlayer ? SignArea.Others(Player.m_localPlayer.transform.position, null, out _) : 0L);
            string here = SaveCost.Label(area), cap = SaveCost.Label(SaveCost.AreaLimit);
            // Outside shared mode no limit applies, so the readings show only the size and
            // areaOver stays false.
            if (!SignText.Shared())
            {
                areaOver = false;
                return areaTitle = new[] { Lang.F("{0} of SignLink signs within {1} m", here, 100), Lang.F("{0} within {1} m", here, 100), here };
            }
            // areaOver feeds both the wording and the title bar flag; an area even one unit over
            // SaveCost.AreaLimit switches to the "(over)" forms.
            areaOver = area > SaveCost.AreaLimit;
            return areaTitle = new[] { areaOver ? Lang.F("{0} / {1} multiplayer area limit (over: only lighter content)", here, cap) : Lang.F("{0} / {1} multiplayer area limit", here, cap), areaOver ? Lang.F("{0} / {1} area limit (over)", here, cap) : Lang.F("{0} / {1} area limit", here, cap), here + " / " + cap };
        }

        private void TitleBar() { kit.TitleBar("SignLink", "1.2.0", AreaTitle(), areaOver); }

        /// <summary>Switches what the window works on, putting back a sign the player moved before.</summary>
        private void SelectSign(Sign s, bool sameContent = false)
        {
            // A sign the player moved is put back unless it is the one being selected.
            SignMove.RevertUnless(s);
            // Reselecting the current target only touches the session and closes the list, without
            // a new Session.Select.
            if (s && s == Session.Target && Session.HasTarget) { Session.Touch(); showNearby = false; Widgets.DropFocus(); return; }
            Session.Select(s, sameContent);
            // choices changes only for selections that change content, and with it the footer key
            // used in Draw.
            if (!sameContent) choices++;
            showNearby = false;
            Widgets.DropFocus();
        }

        private void OnGUI()
        {
            // A close requested by Say runs here, at the start of a GUI pass.
            if (closeNow) { closeNow = false; if (IsOpen) Close(); }
            if (!IsOpen)
            {
                // While closed, only the start-screen notice and the text-editor button are drawn.
                Badge();
                try { EditorButton(); } catch (Exception e) { if (Time.unscaledTime - lastUpdateWarning > 10f) { lastUpdateWarning = Time.unscaledTime; Plugin.Log.LogWarning("window: " + e); } }
                return;
            }
            // Deferred actions and focus drops apply on Layout, before any control of this pass is
            // laid out, so Layout and Repaint see the same controls.
            if (Event.current.type == EventType.Layout) { RunLater(false); Widgets.ApplyFocusDrop(); }
            Layout();
            // While picking, the window itself is hidden and only the hint box is drawn.
            if (Picking) { PickHint(); return; }
            // The kit draws the frame and calls Draw for the contents; the active tab's title is
            // supplied as a function.
            kit.Show(Draw, () => tabs[tab].Title);
        }

        /// <summary>Repositions and resizes the window for the current screen.</summary>
        private void Layout() { kit.Layout(); }
        /// <summary>The window's width and height.</summary>
        public Vector2 Size => kit.Size;

        /// <summary>Turns "show all SignLink signs" on or off; turning it on ends picking and the list and drops the selection.</summary>
        private void SetShowAll(bool on)
        {
            ShowAll.Set(on);
            if (!on) return;
            Picking = false;
            showNearby = false;
            // Clearing the selection goes through SelectSign, which also puts back a moved sign.
            if (Session.HasTarget) SelectSign(null);
        }

        /// <summary>The keys that close the window: the configured key, if any, and Esc.</summary>
        private string[] CloseKeys()
        {
            // The array is rebuilt only when the configured key's text changes.
            string text = PluginConfig.MenuKeyText();
            if (closeKeys != null && text == closeKeysFor) return closeKeys;
            closeKeysFor = text;
            // With no key configured, only Esc is listed.
            return closeKeys = text.Length == 0 ? new[] { "Esc" } : new[] { text, "Esc" };
        }
        private string[] closeKeys;
        private string closeKeysFor;

        /// <summary>True for the tabs that need a selected sign.</summary>
        private static bool NeedsSign(Tab t) => t is ContentTab || t is PlaceTab;

        /// <summary>
        /// Last status message; DrawFooter shows messages starting with "error" as failures.
        /// </summary>
        private string status = "";
        /// <summary>
        /// Whether the status is recent, fixed during Layout so the following Repaint draws the
        /// same controls.
        /// </summary>
        private bool statusFresh;
        /// <summary>
        /// Tab titles in the current language, for the tab strip.
        /// </summary>
        private string[] names;
        /// <summary>The language <see cref="names"/> was built in.</summary>
        private string namesFor;
        /// <summary>
        /// Per tab, whether it can be chosen now; refilled on every Draw.
        /// </summary>
        private bool[] usable;
        /// <summary>The message of the last exception logged by <see cref="Failed"/>.</summary>
        private string lastFailure;
        public bool HasTarget => Session.HasTarget;
        private void Draw(int id) { kit.BeginDraw();
            TitleBar();
            // Titles are rebuilt when the language changes.
            if (names == null || namesFor != Lang.Current) { names = new string[tabs.Length]; for (int i = 0; i < tabs.Length; i++) names[i] = tabs[i].Title; namesFor = Lang.Current; }
            if (usable == null) usable = new bool[tabs.Length];
            // Content and Place need a selected sign; the other tabs are always usable.
            for (int i = 0; i < tabs.Length; i++) usable[i] = Session.HasTarget || !NeedsSign(tabs[i]);
            // If the current tab lost its sign, the window falls back to the Sign tab, only on
            // Layout so the following Repaint draws the same tab.
            if (Event.current.type == EventType.Layout && !usable[tab]) { tab = Array.FindIndex(tabs, x => x is SignTab); kit.Scroll = Vector2.zero; Widgets.DropFocus(); SettingsTab.StopCapture(); }
            int picked = Widgets.Tabs(tab, names, usable, Theme.Tab, Widgets.H(30f));
            // A tab click is applied through Later, before the next Layout; it also closes the
            // list and cancels a pending close-after-put.
            if (picked != tab) Later(() => { tab = picked; kit.Scroll = Vector2.zero; status = ""; showNearby = false; closeAfterPut = false; Widgets.DropFocus(); SettingsTab.StopCapture(); });
            Widgets.Space(4);
            Widgets.Rule();
            Widgets.Space(2);
            // The session refreshes on every GUI event; a failure is reported but doesn't stop
            // drawing.
            try { Session.Refresh(Time.unscaledTime); } catch (Exception e) { Failed(e); }
            // On Layout only, several updates run, each under its own guard so one failure doesn't
            // skip the others: content follows the session, content ticks unless Content or Place
            // is shown, and the pose check, ghost, preview, veil and board double update. A
            // hovered list row is outlined.
            if (Event.current.type == EventType.Layout) { content.Follow(Session); if (!(tabs[tab] is ContentTab) && !(tabs[tab] is PlaceTab)) { try { content.Current.Tick(Session, Time.unscaledTime); } catch (Exception e) { Failed(e); } } try { ContentTab.PoseProblem(Session); ghost.Update(Session, content.Current, ContentTab.PoseUnheld); } catch (Exception e) { Failed(e); } try { Plugin.Preview.Follow(Session, content.Current, Time.unscaledTime, Busy); } catch (Exception e) { Failed(e); } try { veil.Follow(Session, Busy, Plugin.Preview.Showing); } catch (Exception e) { Failed(e); } try { boardDouble.Follow(Session, Busy); } catch (Exception e) { Failed(e); } if (ListHovering) ShowHover(listHover); }

            Tab t = tabs[tab];
            kit.BeginTop();
            // Tabs that use the target get the warning lines above their pinned part; the Sign tab
            // also gets the target bar and, when open, the nearby list.
            if (t.UsesTarget)
            {
                try
                {
                    if (t is SignTab) TargetBar();
                    if (Session.HasTarget && Session.Reason != null) GUILayout.Label(Session.Reason, Theme.Warn);
                    if (Session.HasTarget && Session.Missing != null) Widgets.Hint(Session.Missing);
                    if (Session.HasTarget && !PluginConfig.Highlight.Value && !PluginConfig.HighlightContent.Value) GUILayout.Label(Lang.T("Highlight off (Settings)"), Theme.Notice);
                    if (t is SignTab && showNearby) NearbyPanel();
                }
                catch (Exception e) when (!(e is ExitGUIException)) { Failed(e); }
            }
            // ExitGUIException is let through because IMGUI uses it to abandon the current pass.
            try { t.Pinned(); }
            catch (Exception e) when (!(e is ExitGUIException)) { Failed(e); }
            kit.EndTop();

            Widgets.Space(4);
            // Body and footer delegates are created once and reused.
            kit.Body(drawBody ??= DrawBody);
            // The footer key combines tab and selection count; e.g. tab 2 after 5 selections gives
            // 2 × 1000003 + 5 = 2000011.
            kit.Footer(tab * 1000003 + choices, drawFooter ??= DrawFooter, t.HasFooter);

            // The close row lists the close keys and hosts the show-all box; a true result closes
            // the window.
            if (kit.CloseRow(CloseKeys(), drawShowAll ??= ShowAllBox)) Close();

            kit.EndDraw();
        }

        /// <summary>Cached so OnGUI doesn't allocate a delegate every frame.</summary>
        private System.Action drawFooter, drawShowAll;

        /// <summary>Cached so OnGUI doesn't allocate a delegate every frame.</summary>
        private System.Action drawBody;

        private void DrawBody()
        {
            // A failing tab body is reported instead of ending the window's draw.
            try { tabs[tab].Body(); }
            catch (Exception e) when (!(e is ExitGUIException)) { Failed(e); }
        }

        /// <summary>The tab's footer, then the status line while a message is recent.</summary>
        private void DrawFooter()
        {
            try { tabs[tab].Footer(); }
            catch (Exception e) when (!(e is ExitGUIException)) { Failed(e); }
            // Freshness is decided on Layout only, since a message expiring between Layout and
            // Repaint would otherwise change the controls drawn.
            if (Event.current.type == EventType.Layout) statusFresh = status.Length > 0 && Time.unscaledTime - statusAt < StatusSeconds;
            bool fresh = statusFresh;
            bool error = status.StartsWith("error", StringComparison.Ordinal);
            // Tabs with their own footer get no extra line while no status is fresh; the others
            // get a blank label that keeps the line's height.
            if (!fresh && tabs[tab].HasFooter) return;
            // Error text drops its 7-character "error: " prefix; e.g. "error: no space" shows as
            // "Could not: no space", and a bare "error" leaves an empty remainder.
            GUILayout.Label(!fresh ? " " : error ? Lang.F("Could not: {0}", status.Substring(Math.Min(status.Length, 7))) : Lang.F("Done: {0}", status), error ? Theme.Warn : Theme.Good);
        }

        /// <summary>Handles an exception the draw pass swallows: reports it on the status line and logs each distinct message once.</summary>
        private void Failed(Exception e) { GUI.enabled = true; Later(() => Say("error: " + e.Message)); if (e.Message == lastFailure) return; lastFailure = e.Message; Plugin.Log.LogWarning("window: " + e); }

        /// <summary>An "Open in SignLink" button above the game's own sign text editor.</summary>
        private void EditorButton()
        {
            if (Broken != null) return;
            TextInput input = TextInput.instance;
            // The button appears only while the game's text input panel is active and editing a
            // sign.
            if (!input || !input.m_panel || !input.m_panel.activeSelf) return;
            Sign sign = input.m_queuedSign as Sign;
            if (!sign) return;
            Layout();
            // Fallback placement, used when the panel isn't a RectTransform: centred and 40% down
            // the screen.
            float top = Screen.height * 0.4f;
            float middle = Screen.width / 2f;
            if (input.m_panel.transform is RectTransform rect)
            {
                Canvas canvas = input.m_panel.GetComponentInParent<Canvas>();
                // Overlay canvases map to the screen without a camera; other canvases use their
                // world camera.
                Camera cam = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                Vector3[] corners = new Vector3[4];
                rect.GetWorldCorners(corners);
                // Corners 0 and 2 are bottom-left and top-right; the higher screen y is the
                // panel's top, flipped below into GUI coordinates.
                Vector2 low = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
                Vector2 high = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
                top = Screen.height - Mathf.Max(low.y, high.y);
                middle = (low.x + high.x) / 2f;
            }
            string label = Lang.T("Open in SignLink");
            Vector2 size = Theme.Button.CalcSize(new GUIContent(label));
            float height = size.y + Widgets.U(8f);
            // The button sits centred above the panel with a small gap, and never above the
            // screen's top edge.
            if (GUI.Button(new Rect(middle - size.x / 2f - Widgets.U(8f), Mathf.Max(0f, top - Widgets.U(10f) - height), size.x + Widgets.U(16f), height), label, Theme.Button))
            {
                // The game's editor is dismissed first so the pending open can pass CanOpen, which
                // refuses while the text input is visible.
                input.m_queuedSign = null;
                input.Hide();
                OpenSoonFor(sign);
            }
        }

        /// <summary>On the start screen, a notice that the window could not load.</summary>
        private void Badge()
        {
            // Shown only when Broken, on the start screen and with no local player.
            if (Broken == null || !FejdStartup.instance || Player.m_localPlayer) return;
            if (badge == null) badge = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerRight, fontSize = Mathf.Max(12, Screen.height / 75) };
            badge.normal.textColor = new Color(1f, 0.45f, 0.35f);
            GUI.Label(new Rect(0f, 0f, Screen.width - 12, Screen.height - 8), Lang.F("SignLink {0} could not load: see BepInEx/LogOutput.log", "1.2.0"), badge);
        }

        private void StartPicking()
        {
            Picking = true;
            pickingAt = Time.unscaledTime;
            showNearby = false;
            LookAgain();
            Widgets.DropFocus();
        }

        /// <summary>Forgets the last hover look, so the next one runs at once.</summary>
        private void LookAgain()
        {
            // -100 lies far enough back that both of HoverAt's throttles and ShowHover's cache are
            // bypassed.
            hoverLookAt = hoverForAt = -100f;
            hoverFor = null;
        }

        /// <summary>Outlines the sign under the cursor; skipped while neither the mouse nor the camera moved.</summary>
        private void HoverAt(Vector3 screen)
        {
            Camera cam = Camera.main;
            float now = Time.unscaledTime;
            // Looks are spaced at least 0.05 s apart.
            if (now - hoverLookAt < LookMoving) return;
            Vector3 camPos = cam ? cam.transform.position : Vector3.zero;
            Quaternion camRot = cam ? cam.transform.rotation : Quaternion.identity;
            // Within 0.5 s a look is also skipped while mouse, camera position and rotation are
            // unchanged; e.g. a still mouse and camera are re-checked twice a second.
            if (now - hoverLookAt < LookEvery && screen.Equals(hoverMouse) && camPos.Equals(hoverCamPos) && camRot.Equals(hoverCamRot)) return;
            hoverLookAt = now;
            hoverMouse = screen;
            hoverCamPos = camPos;
            hoverCamRot = camRot;
            Sign found = null;
            List<Sign> stack = null;
            if (cam)
            {
                Ray ray = PointerRay(cam, screen);
                // The stack found along the ray is passed on, so ShowHover need not look it up
                // again.
                found = AlongRay(ray.origin, ray.direction, out stack);
            }
            // Nothing under the cursor hides the outline and clears the cache.
            if (!found)
            {
                if (hovering) hover.Hide();
                hovering = false;
                hoverFor = null;
                return;
            }
            ShowHover(found, stack);
        }

        private void ShowHover(Sign root, List<Sign> stack = null)
        {
            float now = Time.unscaledTime;
            // The same root within 0.5 s redraws the cached stack instead of rebuilding it.
            if (root == hoverFor && now - hoverForAt < LookEvery)
            {
                if (hovering && hoverFirst)
                {
                    try { hover.ShowStack(hoverFirst, hoverHost, hoverStack); }
                    catch (Exception e) { Failed(e); }
                }
                return;
            }
            hoverFor = root;
            hoverForAt = now;
            // Callers without a stack, such as list rows, have it looked up here.
            if (stack == null) stack = SignFinder.Stack(root);
            Sign first = stack.Count > 0 ? stack[0] : root;
            // When ghost.Frames reports the stack's first sign, the hover outline is hidden
            // instead of drawn.
            if (ghost.Frames(first))
            {
                if (hovering) hover.Hide();
                hovering = false;
                return;
            }
            // The last sign of the stack is passed as host, the first as its bottom.
            Sign host = stack.Count > 0 ? stack[stack.Count - 1] : root;
            hoverFirst = first;
            hoverHost = host;
            // A stack lookup that returns nothing is treated as the root sign on its own.
            hoverStack = stack.Count > 0 ? stack : new List<Sign> { root };
            try { hover.ShowStack(first, host, hoverStack); }
            catch (Exception e) { Failed(e); }
            hovering = true;
        }

        private void PickAt(Vector3 screen)
        {
            Camera cam = Camera.main;
            Sign found = null;
            if (cam)
            {
                Ray ray = PointerRay(cam, screen);
                found = AlongRay(ray.origin, ray.direction, out _);
            }
            // A miss keeps picking on and shows the "No sign there" hint for 1.5 s.
            if (!found) { missedAt = Time.unscaledTime; return; }
            Picking = false;
            // A manual pick cancels any pending close-after-put, so its selection message stays on
            // the status line.
            KeepOpen();
            SelectSign(found);
            Say(Selected(found));
        }

        /// <summary>The camera ray through a screen point, scaled when the camera renders to a texture.</summary>
        private static Ray PointerRay(Camera cam, Vector3 screen)
        {
            // When the camera renders to a texture, screen coordinates are scaled to its pixel
            // size; e.g. x 1000 on a 1920-wide screen with a 960-pixel camera becomes 500. Max(1,
            // …) guards a zero screen size.
            if (cam.targetTexture != null)
                return cam.ScreenPointToRay(new Vector3(screen.x * cam.pixelWidth / Mathf.Max(1, Screen.width), screen.y * cam.pixelHeight / Mathf.Max(1, Screen.height), 0f));
            return cam.ScreenPointToRay(new Vector3(screen.x, screen.y, 0f));
        }

        /// <summary>A click in the world outside the window selects the sign under it.</summary>
        private void ClickAt(Vector3 screen)
        {
            Camera cam = Camera.main;
            if (!cam) return;
            Ray ray = PointerRay(cam, screen);
            Sign found = AlongRay(ray.origin, ray.direction, out _);
            // A click on the already selected stack, compared by root, changes nothing.
            if (!found || Target && SignFinder.Root(found) == SignFinder.Root(Target)) return;
            if (ShowAll.On) SetShowAll(false);
            KeepOpen();
            SelectSign(found);
            Say(Selected(found));
        }

        /// <summary>The hint box shown instead of the window while picking.</summary>
        private void PickHint()
        {
            string key = PluginConfig.MenuKeyText();
            string lang = Lang.Current;
            // Hint texts are rebuilt only when the key or the language changes.
            if (key != hintKey || lang != hintLang)
            {
                hintKey = key;
                hintLang = lang;
                hintClick = key.Length > 0 ? Lang.F("Click a sign  ·  Esc / {0} cancels", key) : Lang.T("Click a sign  ·  Esc cancels");
                hintMissed = key.Length > 0 ? Lang.F("No sign there  ·  Esc / {0} cancels", key) : Lang.T("No sign there  ·  Esc cancels");
            }
            // The miss text shows for 1.5 s after a missed click.
            string text = Time.unscaledTime - missedAt < MissShown ? hintMissed : hintClick;
            hintContent.text = text;
            Vector2 size = Theme.Lead.CalcSize(hintContent);
            size.x += Widgets.U(6f);
            float pad = Widgets.U(24f);
            // The box is centred horizontally, 12% down the screen, with padding around the
            // measured text.
            Rect box = new Rect((Screen.width - size.x - 2f * pad) / 2f, Screen.height * 0.12f, size.x + 2f * pad, size.y + pad);
            GUI.Box(box, GUIContent.none, Theme.Section);
            GUI.Label(new Rect(box.x + pad, box.y + pad / 2f, size.x, size.y), text, Theme.Lead);
        }

        /// <summary>The bar at the top of the Sign tab: the selected sign's thumbnail and description, and the buttons to pick, list or clear.</summary>
        private void TargetBar()
        {
            using (Widgets.Horizontal(Theme.Section))
            {
                bool has = Session.HasTarget;
                // The bar text is rebuilt at most twice a second and only on Layout;
                // Session.Changed sets barAt to -1, so a new selection rebuilds it at once.
                if (has && Event.current.type == EventType.Layout && Time.unscaledTime - barAt > 0.5f)
                {
                    barAt = Time.unscaledTime;
                    barCount = Session.Stack.Count;
                    // A tilt or turn beyond 0.05 adds a pose description.
                    barPose = Mathf.Abs(Session.SignTilt) > 0.05f || Mathf.Abs(Session.SignTurn) > 0.05f ? " · " + SignPose.Describe(Session.SignTilt, Session.SignTurn) : "";
                    barName = Session.Name;
                    string name = barName.Length > 0 ? barName : Lang.T("A sign");
                    barLine = (barCount > 1 ? Lang.F("{0} · {1} · {2} signs", name, SignWords.Distance(Target), barCount) : Lang.F("{0} · {1}", name, SignWords.Distance(Target))) + barPose;
                }
                if (has)
                {
                    if (Session.View.Has) Session.View.DrawSmall(72f, 40f);
                    else Thumb.DrawEmpty("", 72f, 40f);
                    Widgets.Space(12f);
                }
                using (Widgets.Vertical())
                {
                    using (Widgets.Horizontal())
                    {
                        if (Widgets.Button(Lang.T("Select sign"), Theme.Button, Widgets.W(120f)))
                            Later(() => { if (ShowAll.On) SetShowAll(false); StartPicking(); });
                        bool list = showNearby;
                        if (Widgets.Button(showNearby ? Lang.T("Hide list") : Lang.T("Signs nearby"), Theme.Button, Widgets.W(140f))) list = !showNearby;
                        if (list != showNearby)
                            Later(() => { if (list && ShowAll.On) SetShowAll(false); showNearby = list; nearbyAt = -1f; });
                        if (showNearby) Widgets.KeysHere(Theme.Button, UpDownKeys);
                        GUILayout.FlexibleSpace();
                        bool enabled = GUI.enabled;
                        // Clear selection is disabled without a target; the previous GUI.enabled
                        // is restored afterwards.
                        GUI.enabled = enabled & has;
                        if (Widgets.TabButton(Lang.T("Clear selection"), Widgets.W(150f)))
                            Later(() => { SelectSign(null); Say(Lang.T("no sign selected.")); });
                        GUI.enabled = enabled;
                    }
                    // The label width leaves room for the thumbnail when there is a target.
                    float width = Widgets.ContentWidth - 40f - (has ? 92 : 0);
                    if (has) GUILayout.Label(barLine, Theme.Lead, Widgets.W(width));
                    else GUILayout.Label(Lang.T("Select a sign to work on"), Theme.Notice, Widgets.W(width));
                }
            }
        }

        /// <summary>The "Show all SignLink signs" check box; off and disabled while both highlights are off.</summary>
        private void ShowAllBox()
        {
            bool allowed = PluginConfig.Highlight.Value || PluginConfig.HighlightContent.Value;
            bool enabled = GUI.enabled;
            // While both highlights are off, a lingering show-all is switched off in the next
            // deferred run.
            if (!allowed && ShowAll.On && Event.current.type == EventType.Layout) Later(() => SetShowAll(false));
            GUI.enabled = enabled & allowed;
            bool show = Widgets.Check(allowed && ShowAll.On, Lang.T("Show all SignLink signs"));
            GUI.enabled = enabled;
            // Changes go through Later, and only while highlighting is allowed.
            if (allowed && show != ShowAll.On) Later(() => SetShowAll(show));
        }

        private static string[] ListModes
        {
            get
            {
                string lang = Lang.Current;
                // Cached per language; index 1 is the SignLink-only mode.
                if (listModes == null || listModesFor != lang)
                {
                    listModes = new[] { Lang.T("Every sign within 30 m"), Lang.F("SignLink signs within {0} m", 100) };
                    listModesFor = lang;
                }
                return listModes;
            }
        }

        /// <summary>Rebuilds the "Signs nearby" rows: one per stack in range, SignLink stacks first, then ones with text, then empty ones, each by distance.</summary>
        private void RefreshNearby()
        {
            nearbyAt = Time.unscaledTime;
            nearby.Clear();
            Player player = Player.m_localPlayer;
            if (!player) return;
            // Mode 1 lists only SignLink stacks within 100 m; mode 0 lists every stack within 30
            // m.
            bool linksOnly = listMode == 1;
            float radius = linksOnly ? 100f : NearbyRadius;
            Vector3 me = player.transform.position;
            // Directions are taken from the camera's facing flattened onto the ground, or the
            // player's when there is no game camera.
            Transform view = GameCamera.instance ? GameCamera.instance.transform : player.transform;
            Vector3 forward = Vector3.ProjectOnPlane(view.forward, Vector3.up).normalized;
            // Cross(up, forward) gives the right-hand direction in Unity's left-handed space.
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            List<Sign> close = new List<Sign>();
            foreach (Sign s in SignFinder.Loaded())
                if (s && SignFinder.Zdo(s) != null && Vector3.Distance(s.transform.position, me) <= radius + 1f) close.Add(s);
            // Signs are sorted nearest first before being grouped into stacks.
            close.Sort((a, b) => Vector3.Distance(a.transform.position, me).CompareTo(Vector3.Distance(b.transform.position, me)));
            foreach (List<Sign> stack in SignFinder.Stacks(close, null))
            {
                Sign first = stack[0];
                float distance = Vector3.Distance(first.transform.position, me);
                // Each stack is kept only if its first sign lies within the radius itself.
                if (distance > radius) continue;
                bool links = SignMarks.IsSignLinks(stack);
                if (linksOnly && !links) continue;
                Vector3 offset = first.transform.position - me;
                float ahead = Vector3.Dot(offset, forward);
                float side = Vector3.Dot(offset, right);
                // Height is measured from the camera, or from the player when there is no camera.
                float up = first.transform.position.y - view.position.y;
                int bytes = 0;
                foreach (Sign piece in stack) bytes += SignText.TextBytes(piece);
                byte[] anim = StoredAnims.Blob(first);
                // Save size is estimated as text bytes, plus 100 per sign, plus the animation data
                // and 8 more when present; e.g. two signs with 600 text bytes and no animation
                // give 800. A stack without text counts 0.
                long save = bytes == 0 ? 0L : bytes + 100L * stack.Count + (anim != null && anim.Length != 0 ? anim.Length + 8 : 0);
                string where = (ahead >= 0f ? Lang.F("{0:0.0} m ahead", ahead) : Lang.F("{0:0.0} m behind", -ahead)) + " · " +
                               (side >= 0f ? Lang.F("{0:0.0} m right", side) : Lang.F("{0:0.0} m left", -side)) + " · " +
                               (up >= 0f ? Lang.F("{0:0.0} m up", up) : Lang.F("{0:0.0} m down", -up));
                string what = What(stack, first, bytes, save);
                // Labels carry rich-text size and colour tags; the selected variant uses a
                // different colour for the highlighted row.
                nearby.Add(new NearbyRow
                {
                    Label = string.Format("{0}   <size={1}><color={2}>{3}</color></size>", what, Theme.SmallSize, Theme.DimHex, where),
                    SelectedLabel = string.Format("{0}   <size={1}><color={2}>{3}</color></size>", what, Theme.SmallSize, Theme.DimOnHex, where),
                    Sign = first,
                    Order = links ? 0 : bytes > 0 ? 1 : 2,
                    Distance = distance
                });
            }
            // SignLink stacks come first, then stacks with text, then empty ones, nearest first
            // within each group.
            nearby.Sort((a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order) : a.Distance.CompareTo(b.Distance));
        }

        /// <summary>A row's description: its name or short text, sign count, save size and pose.</summary>
        private static string What(List<Sign> stack, Sign first, int bytes, long save)
        {
            string name = Session.ShownName(first);
            // Short text is read only for a single unnamed sign with 1 to 399 bytes, limited by
            // TextReadback.Words to 28.
            bool shortText = name.Length == 0 && stack.Count == 1 && bytes > 0 && bytes < 400;
            string words = shortText && first.m_isViewable ? SignRecipe.Clean(TextReadback.Words(new[] { SignText.SavedText(first) }, 28)) : "";
            List<string> parts = new List<string>();
            if (bytes == 0) parts.Add(Lang.T("empty"));
            else
            {
                // The label falls back from the name, to the hidden-words text for a sign that
                // isn't viewable, to the quoted words, then to "a picture" for a stack or "a
                // sign".
                parts.Add(name.Length > 0 ? name : shortText && !first.m_isViewable ? Session.HiddenWords : words.Length > 0 ? "\"" + words + "\"" : stack.Count > 1 ? Lang.T("a picture") : Lang.T("a sign"));
                if (stack.Count > 1) parts.Add(Lang.F("{0} signs", stack.Count));
                parts.Add(SaveCost.Label(save));
            }
            SignPose.Read(first, out float tilt, out float turn);
            if (Mathf.Abs(tilt) > 0.05f || Mathf.Abs(turn) > 0.05f) parts.Add(SignPose.Describe(tilt, turn));
            return string.Join(" · ", parts.ToArray());
        }

        /// <summary>Lists the SignLink stacks within 100 m that aren't loaded, grouped by position and rotation, nearest first; at most every 10 seconds.</summary>
        private void WalkFar(Vector3 me)
        {
            // Runs at most every 10 seconds, and only while the object manager and scene exist.
            if (ZDOMan.instance == null || !ZNetScene.instance || Time.unscaledTime - farAt < 10f) return;
            farAt = Time.unscaledTime;
            far.Clear();
            farSigns.Clear();
            Vector2s zone = ZoneSystem.GetZone(me);
            // reach is 2, so a 5 × 5 block of zones around the player's zone is scanned.
            int reach = Mathf.FloorToInt(100f / 64f) + 1;
            for (int x = -reach; x <= reach; x++)
            {
                for (int y = -reach; y <= reach; y++)
                {
                    farZone.Clear();
                    ZDOMan.instance.FindSectorObjects(new Vector2s(zone.x + x, zone.y + y), new SimulationDistance(0, 0, false), farZone, null);
                    // Each zone's objects are gathered into the reused buffer, and only those with
                    // the sign prefab are kept.
                    foreach (ZDO zdo in farZone) if (zdo.GetPrefab() == SignPrefab) farSigns.Add(zdo);
                }
            }
            farZone.Clear();
            List<KeyValuePair<ZDO, int>> groups = new List<KeyValuePair<ZDO, int>>();
            Dictionary<Vector3Int, List<int>> cells = new Dictionary<Vector3Int, List<int>>();
            foreach (ZDO zdo in farSigns)
            {
                // Signs that have a loaded instance, or aren't marked as SignLink, are skipped.
                if (ZNetScene.instance.FindInstance(zdo) != null || !SignMarks.IsSignLinks(zdo)) continue;
                Vector3 pos = zdo.GetPosition();
                // 10000 is 100 m squared.
                if ((pos - me).sqrMagnitude > 10000f) continue;
                // Positions are bucketed into 0.3 m cells, so a match only needs checking in the
                // 27 cells around.
                Vector3Int cell = Vector3Int.FloorToInt(pos / 0.3f);
                int found = -1;
                for (int n = 0; n < 27 && found < 0; n++)
                {
                    // n walks the 3 × 3 × 3 neighbourhood: x from n % 3, y from n / 3 % 3, z from
                    // n / 9, each shifted to -1..1; e.g. n = 13 is the cell itself.
                    if (!cells.TryGetValue(cell + new Vector3Int(n % 3 - 1, n / 3 % 3 - 1, n / 9 - 1), out List<int> list)) continue;
                    foreach (int i in list)
                    {
                        // Two signs join a group when they are within 0.3 m and turned less than 1
                        // degree apart.
                        if (Vector3.Distance(groups[i].Key.GetPosition(), pos) < 0.3f && Quaternion.Angle(groups[i].Key.GetRotation(), zdo.GetRotation()) < 1f) { found = i; break; }
                    }
                }
                if (found < 0)
                {
                    // Only a group's first sign is indexed in the cell map; later members just
                    // raise its count.
                    groups.Add(new KeyValuePair<ZDO, int>(zdo, 1));
                    if (!cells.TryGetValue(cell, out List<int> here)) cells[cell] = here = new List<int>();
                    here.Add(groups.Count - 1);
                }
                else
                {
                    // The group keeps its current sign if that one has a name, otherwise it
                    // switches to the new one.
                    ZDO named = groups[found].Key.GetString(SignMarks.NameKey, "").Length > 0 ? groups[found].Key : zdo;
                    groups[found] = new KeyValuePair<ZDO, int>(named, groups[found].Value + 1);
                }
            }
            farSigns.Clear();
            // Groups are listed nearest first, capped at 60 lines.
            groups.Sort((a, b) => Vector3.Distance(a.Key.GetPosition(), me).CompareTo(Vector3.Distance(b.Key.GetPosition(), me)));
            foreach (KeyValuePair<ZDO, int> group in groups)
            {
                if (far.Count >= 60) return;
                Vector3 offset = group.Key.GetPosition() - me;
                string name = SignRecipe.Clean(group.Key.GetString(SignMarks.NameKey, ""));
                far.Add("   " + (name.Length > 0 ? name : Lang.T("a sign")) + " · " + (group.Value > 1 ? Lang.F("{0} signs", group.Value) : Lang.T("1 sign")) + " · " + Compass(offset));
            }
        }

        /// <summary>Horizontal distance and one of eight compass directions.</summary>
        private static string Compass(Vector3 d)
        {
            float distance = new Vector2(d.x, d.z).magnitude;
            // The angle is measured from +z toward +x and rounded to the nearest 45°. For example,
            // offset (10, 0, 10) gives 45°, index 1, north-east. Offset (-10, 0, 0) gives -90°,
            // index -2, which the double modulo turns into 6, west.
            switch ((Mathf.RoundToInt(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg / 45f) % 8 + 8) % 8)
            {
                case 0: return Lang.F("{0:0} m north", distance);
                case 1: return Lang.F("{0:0} m north-east", distance);
                case 2: return Lang.F("{0:0} m east", distance);
                case 3: return Lang.F("{0:0} m south-east", distance);
                case 4: return Lang.F("{0:0} m south", distance);
                case 5: return Lang.F("{0:0} m south-west", distance);
                case 6: return Lang.F("{0:0} m west", distance);
                default: return Lang.F("{0:0} m north-west", distance);
            }
        }

        /// <summary>The "Signs nearby" list: a mode toolbar, then a scroll list of rows that select their sign, and in SignLink mode the unloaded ones too far to select.</summary>
        private void NearbyPanel()
        {
            int mode = Widgets.Toolbar(listMode, ListModes, Theme.Tab, Widgets.W(Widgets.ContentWidth - 30f));
            // A mode change resets both refresh timers, so the list and the far lines rebuild at
            // once.
            if (mode != listMode) Later(() => { listMode = mode; nearbyAt = -1f; farAt = -100f; });
            if (Event.current.type == EventType.Layout)
            {
                // The list refreshes at most once a second on Layout, and not while a row waits to
                // be scrolled into view, so nearbyReveal still indexes the same row.
                if (Time.unscaledTime - nearbyAt > 1f && nearbyReveal < 0) RefreshNearby();
                // In SignLink mode the far scan runs too; it throttles itself.
                if (listMode == 1 && Player.m_localPlayer) WalkFar(Player.m_localPlayer.transform.position);
            }
            float viewHeight = Widgets.U(Widgets.Tall(170f));
            // A row chosen by the arrow keys is scrolled into view on the next Layout, using edges
            // recorded on the last Repaint; e.g. with the view at 100, height 170 and a row from
            // 300 to 330, the scroll moves to 160.
            if (Event.current.type == EventType.Layout && nearbyReveal >= 0 && nearbyReveal < nearbyTops.Count)
            {
                float top = nearbyTops[nearbyReveal];
                float bottom = nearbyBottoms[nearbyReveal];
                if (top < nearbyScroll.y) nearbyScroll.y = top;
                else if (bottom > nearbyScroll.y + viewHeight) nearbyScroll.y = bottom - viewHeight;
                nearbyReveal = -1;
            }
            using (Widgets.Scroll(ref nearbyScroll, 170f, null))
            {
                if (nearby.Count == 0) Widgets.Hint(Lang.F("None within {0} m", listMode == 1 ? 100 : NearbyRadius));
                GUILayoutOption[] width = { Widgets.W(Widgets.ContentWidth - 30f) };
                float visibleBottom = nearbyScroll.y + viewHeight;
                bool repaint = Event.current.type == EventType.Repaint;
                // Row edges are recorded afresh on each Repaint in list order, so nearbyTops[i]
                // belongs to nearby[i].
                if (repaint) { nearbyTops.Clear(); nearbyBottoms.Clear(); }
                foreach (NearbyRow row in nearby)
                {
                    bool selected = row.Sign == Target;
                    // Clicking a row toggles it; any change selects that sign through Later and
                    // closes the list.
                    if (GUILayout.Toggle(selected, selected ? row.SelectedLabel : row.Label, Theme.ItemRich, width) != selected)
                    {
                        Sign s = row.Sign;
                        Later(() =>
                        {
                            if (s != Target) { KeepOpen(); SelectSign(s); Say(Selected(s)); }
                            showNearby = false;
                        });
                    }
                    Vector2 mouse = Event.current.mousePosition;
                    if (repaint)
                    {
                        Rect r = GUILayoutUtility.GetLastRect();
                        nearbyTops.Add(r.y);
                        nearbyBottoms.Add(r.yMax);
                        // The list hover counts only when the mouse is over the row and inside the
                        // visible part of the scroll view.
                        if (row.Sign && r.Contains(mouse) && mouse.y >= nearbyScroll.y && mouse.y <= visibleBottom)
                        {
                            listHover = row.Sign;
                            listHoverAt = Time.frameCount;
                        }
                    }
                }
                if (listMode == 1 && far.Count > 0)
                {
                    Widgets.Hint(Lang.T("Too far:"));
                    foreach (string line in far) Widgets.Hint(line);
                }
            }
        }

        /// <summary>Up and down arrows step through the "Signs nearby" list, repeating while held.</summary>
        private void NearbyKeys()
        {
            // Arrows are ignored while a GUI field, the console or chat has focus, or the list is
            // empty; a held key is then forgotten.
            if (GUIUtility.keyboardControl != 0 || Console.IsVisible() || (Chat.instance && Chat.instance.HasFocus()) || nearby.Count == 0) { nearbyHeld = KeyCode.None; return; }
            KeyCode key = Input.GetKeyDown(KeyCode.UpArrow) ? KeyCode.UpArrow : Input.GetKeyDown(KeyCode.DownArrow) ? KeyCode.DownArrow : KeyCode.None;
            if (key != KeyCode.None)
            {
                nearbyHeld = key;
                // A fresh press steps at once, then waits 0.4 s before repeating.
                nearbyRepeatAt = Time.unscaledTime + 0.4f;
            }
            else if (nearbyHeld != KeyCode.None && Input.GetKey(nearbyHeld) && Time.unscaledTime >= nearbyRepeatAt)
            {
                key = nearbyHeld;
                // While the key stays held, steps repeat every 0.12 s.
                nearbyRepeatAt = Time.unscaledTime + 0.12f;
            }
            else if (nearbyHeld != KeyCode.None && !Input.GetKey(nearbyHeld)) nearbyHeld = KeyCode.None;
            if (key != KeyCode.None) NearbyStep(key == KeyCode.UpArrow ? -1 : 1);
        }

        private void NearbyStep(int step)
        {
            if (nearby.Count == 0) return;
            int at = nearby.FindIndex(row => row.Sign == Target);
            // Without the target in the list, down starts at the first row and up at the last;
            // otherwise the step stops at either end.
            int next = at < 0 ? (step > 0 ? 0 : nearby.Count - 1) : Mathf.Clamp(at + step, 0, nearby.Count - 1);
            Sign s = nearby[next].Sign;
            // Nothing happens at an end or when the row's sign is gone.
            if (next == at || !s) return;
            Later(() =>
            {
                KeepOpen();
                SelectSign(s);
                // The list stays open and the newly selected row is scrolled into view.
                showNearby = true;
                nearbyReveal = next;
                Say(Selected(s));
            });
        }

        private static string Selected(Sign s)
        {
            // Session.ShownName supplies the name; without one a plain message is used.
            string name = Session.ShownName(s);
            return name.Length > 0 ? Lang.F("selected the sign with {0}.", name) : Lang.T("selected the sign.");
        }

        /// <summary>
        /// Ghost for the selected stack, updated in Draw from the session and current content.
        /// </summary>
        private readonly Ghost ghost = new Ghost();
        /// <summary>
        /// Separate ghost for the hover outline, built with its own fill, line and board styles.
        /// </summary>
        private readonly Ghost hover = new Ghost(Ghost.Fill, Ghost.Line, Ghost.HoverBoard);
        private readonly HeldVeil veil = new HeldVeil();
        private readonly BoardDouble boardDouble = new BoardDouble();
        private readonly ShowAll showAll = new ShowAll();
        private readonly AllBoards boards = new AllBoards();
        /// <summary>
        /// Frame count of the last Repaint that found the mouse over a list row; -10 reads as long
        /// ago.
        /// </summary>
        private int listHoverAt = -10;
        /// <summary>-1 when no open is pending; otherwise when it was asked for.</summary>
        private float openAt = -1;
        /// <summary>The sign a pending open should select (<see cref="OpenSoonFor"/>).</summary>
        private Sign openForSign;
        /// <summary>
        /// Starting at -100 keeps the initial empty status stale.
        /// </summary>
        private float statusAt = -100f;
        private float closeArmedAt = -100f;
        /// <summary>
        /// Shared throttle for the warnings from Update and EditorButton.
        /// </summary>
        private float lastUpdateWarning = -100f;

        /// <summary>
        /// Mouse and camera state of the last hover look, compared by HoverAt to skip repeats.
        /// </summary>
        private Vector3 hoverMouse;
        private Vector3 hoverCamPos;
        private Quaternion hoverCamRot;
        /// <summary>
        /// Root of the last ShowHover, plus the stack details kept for redrawing it.
        /// </summary>
        private Sign hoverFor;
        private Sign hoverFirst;
        private Sign hoverHost;
        private List<Sign> hoverStack;
        /// <summary>
        /// When HoverAt last cast its ray; -100 forces the next one.
        /// </summary>
        private float hoverLookAt = -100f;
        private float hoverForAt = -100f;
        /// <summary>
        /// When the last pick missed; drives the hint text.
        /// </summary>
        private float missedAt = -100f;

        private string hintKey;
        private string hintLang;
        private string hintClick;
        private string hintMissed;
        private readonly GUIContent hintContent = new GUIContent();

        /// <summary>
        /// Whether the Sign tab shows the nearby list; selecting, picking and show-all close it.
        /// </summary>
        private bool showNearby;
        private int listMode;
        private static string[] listModes;
        private static string listModesFor;
        private Vector2 nearbyScroll;
        /// <summary>
        /// Arrow key held for repeating, or None.
        /// </summary>
        private KeyCode nearbyHeld;
        private float nearbyRepeatAt;

        /// <summary>
        /// When the list was last rebuilt; -1 forces a rebuild.
        /// </summary>
        private float nearbyAt = -1;
        /// <summary>
        /// -100 lets the first far scan run at once.
        /// </summary>
        private float farAt = -100f;
        private readonly List<NearbyRow> nearby = new List<NearbyRow>();
        /// <summary>The remembered spots too far to be loaded (<see cref="WalkFar"/>).</summary>
        private readonly List<string> far = new List<string>();
        /// <summary>
        /// Buffers reused by the far scan and emptied after each use.
        /// </summary>
        private readonly List<ZDO> farZone = new List<ZDO>(), farSigns = new List<ZDO>();
        /// <summary>How long <see cref="CloseAfterPut"/> stays armed.</summary>
        private const float CloseArmedSeconds = 60f;
        /// <summary>
        /// Empty until the first AreaTitle call.
        /// </summary>
        private string[] areaTitle = new string[0];
        private float areaTitleAt = -1;
        private float barAt = -1f;
        private int barCount;
        private string barPose = "";
        private string barName = "";
        private string barLine = "";
        /// <summary>The row to scroll into view on the next layout pass, or -1.</summary>
        private int nearbyReveal = -1;

        /// <summary>The rows' top and bottom edges, filled on every Repaint.</summary>
        private readonly List<float> nearbyTops = new List<float>(), nearbyBottoms = new List<float>();

        /// <summary>A row of the "Signs nearby" list.</summary>
        private sealed class NearbyRow { public string Label, SelectedLabel; public Sign Sign; public int Order; public float Distance; }
    }
}
