using System;
using System.Collections.Generic;
using UnityEngine;

namespace CynoVex.Kit
{
  // Shared window handling: lays the window out at a share of the screen, remembers its position without
  // writing it back when nothing changed, resizes it by dragging its edges or corners, draws the title bar,
  // body, footer and close row, and runs actions asked for during drawing in a later frame. The values it
  // reads and saves travel through IWindowLook.
  internal sealed class KitWindow : IDeferred
  {
    readonly int id;
    readonly IWindowLook look;
    readonly Action<string> logInfo;
    readonly Action<string> logWarning;

    // The rect the window is drawn at.
    Rect rect = new Rect(60, 60, 620, 640);

    // Whether the saved position has been applied.
    bool placed;

    // Set by Opened and cleared by the next Layout, which logs the measurement.
    bool logOpen;

    // Whether a window drawn wider than asked has been logged since it opened.
    bool overSaid;

    // The size the window was last painted at, which can exceed the size asked for.
    float drawnWidth, drawnHeight;

    // The position last saved, so a paint that ends where it began writes nothing.
    float savedX, savedY;

    // The height of the title area: the rule under it is drawn there and the window is dragged by it.
    public const float TitleRule = 37f;

    // The heights the top and the body measured last, held as minimums while steady.
    float topMin, bodyMin;

    // The visible height of the body's scroll view.
    float viewHeight;

    // True while a control holds the mouse or the keyboard, so the measured heights only grow.
    bool steady;

    // The body's scroll position.
    public Vector2 Scroll;

    // The top part's scope, open from BeginTop to EndTop.
    Widgets.Scope topScope;

    // Actions deferred with Later and the frame each was asked in.
    readonly List<Action> later = new List<Action>();
    /// <summary>
    /// Kept parallel to later, index for index. Later adds to both and RunLater removes from both
    /// together.
    /// </summary>
    readonly List<int> laterFrames = new List<int>();

    // The footer's held height.
    float footKeep = -1f;

    // What the footer's height was measured for: the width, the scale and the screen; a change starts it over.
    float footWidth = -1f, footScale = -1f;
    int footFor = int.MinValue;

    // How long after the last input the footer keeps its held height.
    const float FootSettle = 0.75f;

    // When input was last seen during a layout pass.
    float inputAt = -100f;

    static readonly GUILayoutOption[] NoOptions = new GUILayoutOption[0];

    public KitWindow(int id, IWindowLook look, Action<string> logInfo, Action<string> logWarning)
    {
      this.id = id;
      this.look = look;
      // Missing loggers become no-ops, so the logging calls need no null checks.
      this.logInfo = logInfo ?? (_ => { });
      this.logWarning = logWarning ?? (_ => { });
    }

    // The size the window is drawn at.
    public Vector2 Size { get { return rect.size; } }

    // The width the window is drawn at.
    public float Width { get { return rect.width; } }

    // Defers an action to a later frame, so edits asked for in a drawing pass do not change what that pass
    // is still drawing.
    public void Later(Action a)
    {
      later.Add(a);
      // The frame stamp lets RunLater skip actions asked for in the current frame until a later
      // one.
      laterFrames.Add(Time.frameCount);
    }

    // Whether an action is waiting to run.
    public bool Waiting { get { return later.Count > 0; } }

    // Runs the actions asked for in earlier frames, or all of them when all is set. A failing action is
    // handed to failed and the rest still run.
    public void RunLater(bool all, Action<Exception> failed)
    {
      if (later.Count == 0) { return; }
      int now = Time.frameCount;
      // Due actions are taken out before any runs, so one that calls Later waits for a following
      // call.
      var due = new List<Action>();
      // The index moves on only when nothing was removed, since RemoveAt shifts the next item into
      // i.
      for (int i = 0; i < later.Count;)
      {
        if (all || laterFrames[i] < now)
        {
          due.Add(later[i]);
          later.RemoveAt(i);
          laterFrames.RemoveAt(i);
        }
        else
        {
          i++;
        }
      }
      foreach (Action a in due)
      {
        try { a(); }
        catch (Exception e) { if (failed != null) { failed(e); } }
      }
    }

    // Runs everything still waiting, for when no later frame will come.
    public void RunAll(Action<Exception> failed)
    {
      // Bounded at eight sweeps, so actions that keep asking for more cannot loop forever.
      for (int sweep = 0; sweep < 8 && later.Count > 0; sweep++)
      {
        RunLater(true, failed);
      }
      // Whatever is still waiting after eight sweeps is dropped unrun.
      later.Clear();
      laterFrames.Clear();
    }

    // Asks for a log note at the next Layout.
    public void Opened() { logOpen = true; }

    // Lays the window out at the scale that fits the screen and the share asked for, sets up the theme, applies
    // the saved position once and logs the measurement when Opened asked for it.
    public void Layout()
    {
      // A 1080 px high screen at TextScale 1 gives 1 and a 720 px one gives 0.67, kept within 0.5
      // to 3.
      float s = Mathf.Clamp(Screen.height / 1080f * look.TextScale, 0.5f, 3f);
      WindowSizing.Size(Screen.width, Screen.height, look.WidthShare, look.HeightShare, s,
        out float width, out float height, out float scale);
      rect.width = width;
      rect.height = height;
      // A drag on the left or top edge moves the origin, so while resizing the place comes from
      // the drag.
      if (resizing) { rect.position = dragPlace; }

      Widgets.Scale = scale;
      // In unscaled units: 620 px wide at scale 1 gives 556.
      Widgets.ContentWidth = width / scale - 64;
      // 912 px high at scale 1 is 912 / 760 = 1.2, held within 1 to 1.6.
      Widgets.HeightFactor = Mathf.Clamp(height / scale / 760f, 1f, 1.6f);
      Theme.Ensure(scale, look.Opacity, look.ThemeName);
      if (!placed)
      {
        placed = true;
        // A negative saved coordinate means none, and the default place stays.
        if (look.X >= 0)
        {
          rect.x = look.X;
        }
        if (look.Y >= 0)
        {
          rect.y = look.Y;
        }
        // Marks the applied place as saved, so the first paint writes nothing back.
        savedX = rect.x;
        savedY = rect.y;
      }

      if (logOpen)
      {
        logOpen = false;
        overSaid = false;
        // Cleared so the clamp in Show goes by the asked size until the next repaint measures it.
        drawnWidth = drawnHeight = 0;
        logInfo(string.Format("window: open at text scale {0:0.00}, {1:0} x {2:0} px at {3:0},{4:0} on {5} x {6}, {7} look, fonts: {8}", scale, width, height, rect.x, rect.y, Screen.width, Screen.height, look.ThemeName, Theme.Faces) + (Theme.LookError != null ? ", flat: the look failed (" + Theme.LookError + ")" : ""));
      }
    }

    // Draws the window, keeps it on screen, records the size it was painted at and saves a moved position.
    public void Show(GUI.WindowFunction draw, Func<string> wideWhere = null)
    {
      // The drag can carry the window past the screen.
      rect.x = Mathf.Clamp(rect.x, 0f, Mathf.Max(0f, Screen.width - Mathf.Max(rect.width, drawnWidth)));
      // Uses the larger of the asked and drawn sizes. A window larger than the screen is pinned at
      // 0.
      rect.y = Mathf.Clamp(rect.y, 0f, Mathf.Max(0f, Screen.height - Mathf.Max(rect.height, drawnHeight)));
      // Taken before GUILayout.Window, which can return a wider rect.
      float requested = rect.width;
      // The theme's skin is set around the draw and the caller's skin put back after it.
      GUISkin heldSkin = GUI.skin;
      if (Theme.Skin) { GUI.skin = Theme.Skin; }
      try
      {
        rect = GUILayout.Window(id, rect, draw, "", Theme.Window,
          GUILayout.Width(rect.width), GUILayout.Height(rect.height));
      }
      finally { GUI.skin = heldSkin; }
      if (Event.current.type == EventType.Repaint)
      {
        // Only a repaint has the laid-out size.
        drawnWidth = rect.width;
        drawnHeight = rect.height;
        // A 1 px margin; said once per opening, since the logging Layout clears overSaid.
        if (rect.width > requested + 1f && !overSaid)
        {
          overSaid = true;
          logWarning("window: drawn " + rect.width.ToString("0") + " px wide, " +
            (rect.width - requested).ToString("0") + " px over its width (a row on " +
            (wideWhere != null ? wideWhere() ?? "it" : "it") + " is wider than the window)");
        }
      }
      // A window that is back where it was saved writes nothing.
      if (Event.current.type == EventType.Repaint && GUIUtility.hotControl == 0)
      {
        if (Mathf.Abs(rect.x - savedX) > 0.5f || Mathf.Abs(rect.y - savedY) > 0.5f)
        {
          SavePlace();
        }
      }
    }

    // True when the window's last drawn place holds the point.
    public bool Covers(Vector2 at)
    {
      // Uses the larger of the asked and drawn sizes, as the clamp in Show does.
      return new Rect(rect.x, rect.y, Mathf.Max(rect.width, drawnWidth),
        Mathf.Max(rect.height, drawnHeight)).Contains(at);
    }

    // Hands the current place to the owner's look and remembers it as saved.
    void SavePlace()
    {
      savedX = rect.x;
      savedY = rect.y;
      look.X = Mathf.Round(rect.x);
      look.Y = Mathf.Round(rect.y);
    }

    // At the top of the window's drawing: drops stale input and handles the edge resizing.
    public void BeginDraw()
    {
      Widgets.DropInput();
      ResizeEdges();
    }

    // At the end of the window's drawing: the edge marks, an open list, the title drag and the focus.
    public void EndDraw()
    {
      EdgeMarks();
      Widgets.DropList(rect.height); // An open list folds away behind the window frame.
      GUI.DragWindow(new Rect(0, 0, 10000, Widgets.U(TitleRule))); // Only where no control claimed the press.
      // A press that no focused control took drops the keyboard focus.
      if (Event.current.rawType == EventType.MouseDown && GUIUtility.keyboardControl != 0
        && GUIUtility.hotControl != GUIUtility.keyboardControl)
      {
        Widgets.DropFocus();
      }
    }

    // The top line: the name and the version side by side, and to their right the first of the facts that
    // fits the room left, or the last one, in the warning style when warn is set.
    public void TitleBar(string name, string version, string[] right, bool warn)
    {
      float pad = Widgets.U(12), top = Widgets.U(6), h = Widgets.U(30);
      float rightEdge = rect.width - Widgets.U(12);
    GUIContent nameContent = new GUIContent(name);
    GUIContent versionContent = new GUIContent(version);
    float nameW = Theme.TitleName.CalcSize(nameContent).x;
      float versionW = Theme.TitleVersion.CalcSize(versionContent).x;
      // At least one whole pixel, so the shadow shows at small scales.
      float shadow = Mathf.Max(1, Mathf.Round(Widgets.U(1)));
      if (Theme.TitleShadow != null)
      {
        GUI.Label(new Rect(pad + shadow, top + shadow, nameW, h), nameContent, Theme.TitleShadow);
      }
      GUI.Label(new Rect(pad, top, nameW, h), nameContent, Theme.TitleName);
      GUI.Label(new Rect(pad + nameW + Widgets.U(7), top, versionW, h - Widgets.U(5)), versionContent, Theme.TitleVersion);

      // The facts start 28 units after the version.
      float at = pad + nameW + Widgets.U(7) + versionW + Widgets.U(28);
      float room = rightEdge - at;
      // With less than 40 units of room, no fact is drawn.
      if (right == null || right.Length == 0 || room < Widgets.U(40)) { return; }
      GUIStyle style = warn ? Theme.TitleAreaOver : Theme.TitleArea;
      GUIContent show = new GUIContent(right[right.Length - 1]);
      // The first one in list order that fits wins. When none fits, the last one is shown in that
      // room.
      foreach (string line in right)
      {
        GUIContent content = new GUIContent(line);
        if (style.CalcSize(content).x <= room)
        {
          show = content;
          break;
        }
      }
      GUI.Label(new Rect(at, top, room, h), show, Theme.Fitted(style, show, room));
    }

    public void BeginTop()
    {
      // Read during the layout pass: a held control, a pressed key or a turned wheel counts as input.
      if (Event.current.type == EventType.Layout)
      {
        // Keyboard focus counts as holding, so typing keeps the heights steady too.
        steady = GUIUtility.hotControl != 0 || GUIUtility.keyboardControl != 0;
        if (steady || Input.anyKey || Input.mouseScrollDelta.y != 0)
        {
          inputAt = Time.unscaledTime;
        }
      }
      // While steady, the top keeps at least the height last measured, so it never shrinks under a
      // held control.
      topScope = Widgets.Vertical(steady && topMin > 0
        ? new[] { GUILayout.MinHeight(topMin) } : NoOptions);
    }

    public void EndTop()
    {
      // BeginTop and EndTop must pair; the scope opened there is closed here.
      topScope.Dispose();
      Measure(ref topMin);
    }

    // The body's scroll view, its content held at the least height WindowSizing.BodyLeast gives, with the
    // visible part handed to Widgets.BodyView while draw runs.
    public void Body(Action draw)
    {
      Scroll = GUILayout.BeginScrollView(Scroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar,
        GUILayout.ExpandHeight(true));
      using (new Widgets.Scope(2))
      {
        float least = WindowSizing.BodyLeast(Scroll.y, viewHeight, bodyMin, steady);
        using (Widgets.Vertical(least > 0
          ? new[] { GUILayout.MinHeight(least) } : NoOptions))
        {
          // In the scroll content's coordinates, wide enough on x that only the vertical range
          // matters. It stays null until a repaint has measured the view.
          Widgets.BodyView = viewHeight > 0 ? (Rect?)new Rect(-10000, Scroll.y, 20000, viewHeight) : null;
          // Cleared even when draw throws, so no later drawing sees a stale view.
          try { draw(); }
          finally { Widgets.BodyView = null; }
        }
        Measure(ref bodyMin);
      }
      if (Event.current.type == EventType.Repaint)
      {
        // The scroll view's own height.
        viewHeight = GUILayoutUtility.GetLastRect().height;
      }
    }

    // The trailer under the body, its height held while input goes on so it does not jump under the pointer.
    // what names the screen it belongs to; a different one starts the height over. boxed false leaves the
    // contents without the section box.
    public void Footer(int what, Action draw, bool boxed = true)
    {
      // True for 0.75 s after input was last seen in a layout pass.
      bool inputRecent = Time.unscaledTime - inputAt < FootSettle;
      if (Event.current.type == EventType.Layout)
      {
        // Once input is quiet, every layout pass starts the held height at zero, so the footer
        // takes its natural height. It is also reset when the screen, width or scale changes.
        if (!inputRecent || what != footFor || Mathf.Abs(rect.width - footWidth) > 0.5f
          || Widgets.Scale != footScale)
        {
          footFor = what;
          footWidth = rect.width;
          footScale = Widgets.Scale;
          footKeep = 0f;
        }
      }
      var holds = footKeep > 0 ? new[] { GUILayout.MinHeight(footKeep) } : NoOptions;
      using (boxed ? Widgets.Vertical(Theme.Section, holds) : Widgets.Vertical(holds))
      {
        draw();
      }
      if (Event.current.type == EventType.Repaint)
      {
        // Only grows while held, so the footer never shrinks under the pointer during input.
        footKeep = Mathf.Max(footKeep, GUILayoutUtility.GetLastRect().height);
      }
    }

    // A close row: what left draws, the hotkeys, then Close at a width of ninety. Returns whether Close was
    // pressed.
    public bool CloseRow(string[] keys, Action left = null)
    {
      using (Widgets.Horizontal())
      {
        if (left != null) { left(); }
        Widgets.Keys(keys);
        return Widgets.Button(Lang.T("Close"), Theme.Button, Widgets.W(90));
      }
    }

    // Reads the height of the part just drawn on a repaint: kept at its greatest while steady, taken as it
    // is otherwise.
    void Measure(ref float least)
    {
      if (Event.current.type != EventType.Repaint)
      {
        return;
      }
      float received = GUILayoutUtility.GetLastRect().height;
      // While steady a part only grows; otherwise it takes its present height, shrinking included.
      least = steady ? Mathf.Max(least, received) : received;
    }

    // The pointer's position on screen, with y counted down from the top as the GUI counts it.
    static Vector2 Mouse { get { return new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y); } }

    // Which edges the pointer is over, as a mask: a corner area, wider than the edge bed, gives both of its
    // edges.
    const int Left = 1, Right = 2, Top = 4, Bottom = 8;

    int EdgesAt(Vector2 p)
    {
      // p is in window coordinates, and a point outside the window touches no edge.
      if (p.x < 0 || p.y < 0 || p.x > rect.width || p.y > rect.height)
      {
        return 0;
      }
      float bed = Widgets.U(7);
      float corner = Widgets.U(16);
      // At U = 1, a point 10 px from the left and the top is a corner (Left | Top), but 10 px from
      // the left at mid height is no edge.
      bool l = p.x <= corner, r = p.x >= rect.width - corner, t = p.y <= corner, b = p.y >= rect.height - corner;
      if ((l || r) && (t || b))
      {
        return (l ? Left : Right) | (t ? Top : Bottom);
      }
      return (p.x <= bed ? Left : 0) | (p.x >= rect.width - bed ? Right : 0) | (p.y <= bed ? Top : 0) | (p.y >= rect.height - bed ? Bottom : 0);
    }

    // Takes a press on an edge and resizes the window along with the pointer until the button is let go.
    int gripId;
    bool resizing;
    int dragEdges;
    Rect dragFrom;
    Vector2 gripFrom;
    Vector2 dragPlace;

    void ResizeEdges()
    {
      Event e = Event.current;
      // Asked in every event before any return, so the control ID stays the same across the layout
      // and repaint passes.
      gripId = GUIUtility.GetControlID(FocusType.Passive);
      if (!resizing)
      {
        if (e.type != EventType.MouseDown || e.button != 0)
        {
          return;
        }
        int edges = EdgesAt(e.mousePosition);
        if (edges == 0)
        {
          return;
        }
        resizing = true;
        dragEdges = edges;
        GUIUtility.hotControl = gripId; // The GUI keeps the press while the pointer is elsewhere.
        // Screen coordinates, because the window-local mouse position shifts as a left or top drag
        // moves the window.
        gripFrom = Mouse;
        // The size is always worked from the press, not added up from event to event.
        dragFrom = rect;
        dragPlace = rect.position;
        e.Use();
        return;
      }
      // The button state is read in every event, so a release is never missed.
      if (!Input.GetMouseButton(0))
      {
        StopResize();
        if (e.type == EventType.MouseUp)
        {
          e.Use();
        }
        return;
      }
      Vector2 d = Mouse - gripFrom;
      // On 1920 x 1080 at scale 1: max(620, 384) = 620 wide and max(560, 432) = 560 high.
      float minWidth = Mathf.Max(WindowSizing.MinWidth * Widgets.Scale, WindowSizing.WidthLeast * Screen.width);
      float minHeight = Mathf.Max(WindowSizing.MinHeight * Widgets.Scale, WindowSizing.HeightLeast * Screen.height);
      WindowSizing.Drag(dragFrom.x, dragFrom.y, dragFrom.width, dragFrom.height, d.x, d.y, dragEdges,
        minWidth, minHeight, Screen.width, Screen.height,
        out float x, out float y, out float width, out float height);
      if (e.type == EventType.Repaint)
      {
        // Set only on repaint. Layout picks up the place, and the look gets the size as shares of
        // the screen.
        dragPlace = new Vector2(x, y);
        look.Resizing(width / Screen.width, height / Screen.height);
      }
      if (e.type == EventType.MouseDrag || e.type == EventType.MouseUp)
      {
        e.Use();
      }
    }

    // Ends a resize drag, releases the press and tells the owner's look it is done.
    public void StopResize()
    {
      if (!resizing)
      {
        return;
      }
      resizing = false;
      // Released only if the press is still ours; another control may have taken it.
      if (GUIUtility.hotControl == gripId)
      {
        GUIUtility.hotControl = 0;
      }
      look.Resized();
    }

    // The grip dots in the bottom right corner, a bar along each edge the pointer is over or dragging, and the
    // rule under the title.
    void EdgeMarks()
    {
      if (Event.current.type != EventType.Repaint)
      {
        return;
      }
      Color was = GUI.color;
      float thick = Mathf.Max(2, Widgets.U(2.5f));
      Color grip = resizing ? Theme.GripHeld : Theme.GripColor;
      GUI.color = new Color(grip.r, grip.g, grip.b, resizing ? 0.9f : Theme.Painted ? 1f : 0.45f);
      // A triangle of 1 + 2 + 3 = 6 dots, two thicknesses apart, growing from the corner.
      for (int row = 0; row < 3; row++)
      {
        for (int col = 0; col <= row; col++)
        {
          GUI.DrawTexture(new Rect(rect.width - thick * 2 * (col + 1), rect.height - thick * 2 * (row - col + 1), thick, thick), Texture2D.whiteTexture);
        }
      }
      // Hover bars show only while no control holds the mouse.
      int edges = resizing ? dragEdges : GUIUtility.hotControl == 0 ? EdgesAt(Event.current.mousePosition) : 0;
      if (edges != 0)
      {
        float side = Mathf.Max(2f, Widgets.U(Theme.EdgeThickness));
        Color edge = Theme.EdgeColor;
        GUI.color = new Color(edge.r, edge.g, edge.b, resizing ? 0.95f : 0.7f);
        if ((edges & Left) != 0) { GUI.DrawTexture(new Rect(0, 0, side, rect.height), Texture2D.whiteTexture); }
        if ((edges & Right) != 0) { GUI.DrawTexture(new Rect(rect.width - side, 0, side, rect.height), Texture2D.whiteTexture); }
        if ((edges & Top) != 0) { GUI.DrawTexture(new Rect(0, 0, rect.width, side), Texture2D.whiteTexture); }
        if ((edges & Bottom) != 0) { GUI.DrawTexture(new Rect(0, rect.height - side, rect.width, side), Texture2D.whiteTexture); }
      }
      // The rule under the title.
      GUI.color = Theme.TitleRuleColor;
      // Painted looks round the rule to whole pixels.
      float rule = Theme.Painted ? Mathf.Max(1, Mathf.Round(Widgets.U(Theme.TitleRuleThickness)))
        : Mathf.Max(1, Widgets.U(Theme.TitleRuleThickness));
      GUI.DrawTexture(new Rect(Widgets.U(12f), Widgets.U(KitWindow.TitleRule), rect.width - Widgets.U(24f), rule), Texture2D.whiteTexture);
      // The caller's color is put back.
      GUI.color = was;
    }
  }
}
