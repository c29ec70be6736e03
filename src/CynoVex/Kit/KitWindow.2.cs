using System;
using System.Collections.Generic;
using UnityEngine;

namespace CynoVex.Kit
{

    // The mod window: position and size, remembering a drag, resizing from
    // its edges, the title bar, the scrolled body and the footer that keeps
    // its height while the page stays the same.
    internal sealed class KitWindow : IDeferred
    {
        private readonly int id;
        private readonly IWindowLook look;
        private readonly Action<string> logInfo;
        private readonly Action<string> logWarning;

        private Rect rect = new Rect(60f, 60f, 620f, 640f);
        private bool placed;
        private bool logOpen;
        private bool overSaid;             // over its width, once per opening

        private float drawnWidth;           // the size it was last
        private float drawnHeight;          // drawn at

        private float savedX;
        private float savedY;               // where it was, to know when it moved

        public const float TitleRule = 37f;

        private float topMin;
        private float bodyMin;
        private float viewHeight;
        private bool steady;

        public Vector2 Scroll;

        private static readonly GUILayoutOption[] NoOptions = new GUILayoutOption[0];

        public Vector2 Size { get { return rect.size; } }
        public float Width { get { return rect.width; } }
        public void Later(Action a) { later.Add(a); laterFrames.Add(Time.frameCount); }
        public bool Waiting { get { return later.Count > 0; } }

        // Work deferred to a later frame, with the frame it was queued in.
        private readonly List<Action> later = new List<Action>();
        private readonly List<int> laterFrames = new List<int>();

        public KitWindow(int id, IWindowLook look, Action<string> logInfo, Action<string> logWarning)
        {
            this.id = id; this.look = look;
            this.logInfo = logInfo ?? delegate(string _) { };
            this.logWarning = logWarning ?? delegate(string _) { };
        }

        // Runs whatever is waiting, a few rounds at most, then drops the rest.
        public void RunAll(Action<Exception> failed)
        {
            // Each round may queue more work from the work it runs, so the loop is capped at eight
            // rounds; whatever is still queued after that is dropped, not run.
            for (int round = 0; round < 8 && later.Count > 0; round++) RunLater(true, failed);
            later.Clear(); laterFrames.Clear();
        }

        public void RunLater(bool all, Action<Exception> failed)
        {
            if (later.Count == 0) return;
            int frame = Time.frameCount;
            List<Action> take = new List<Action>();
            for (int i = 0; i < later.Count; )
                if (all || laterFrames[i] < frame) { take.Add(later[i]); later.RemoveAt(i); laterFrames.RemoveAt(i); }
                else i++;
            // The actions run after they are taken out of the list, so one that queues more adds
            // to the list without disturbing this walk; one that throws is reported and the rest
            // still run.
            foreach (Action a in take)
            {
                try { a(); }
                catch (Exception ex) { if (failed != null) failed(ex); }
            }
        }

        public void Opened()
        {
            logOpen = true;
        }

        public void Layout()
        {
            // At 1080 px high and a text scale of 1 this is 1; on a 2160 px screen it is 2, and it
            // never goes below 0.5 or above 3.
            float scale = Mathf.Clamp(Screen.height / 1080f * look.TextScale, 0.5f, 3f);
            float w, h, widgetScale;
            WindowSizing.Size(Screen.width, Screen.height, look.WidthShare, look.HeightShare, scale, out w, out h, out widgetScale);
            rect.width = w;
            rect.height = h;
            // While resizing, the place comes from the drag, so moving the left or top edge moves
            // the window as its size changes.
            if (resizing) rect.position = dragPlace;
            Widgets.Scale = widgetScale;
            // The content width is in unscaled units: 1280 px wide at a widget scale of 2 gives
            // 640 - 64 = 576.
            Widgets.ContentWidth = w / widgetScale - 64f;
            // A window 1520 px high at scale 1 gives 2, clamped to 1.6; anything under 760 units
            // gives 1.
            Widgets.HeightFactor = Mathf.Clamp(h / widgetScale / 760f, 1f, 1.6f);
            Theme.Ensure(widgetScale, look.Opacity);

            // A saved place below zero counts as none, and the default place at 60,60 stays.
            if (!placed) { placed = true; if (look.X >= 0f) rect.x = look.X; if (look.Y >= 0f) rect.y = look.Y; savedX = rect.x; savedY = rect.y; }

            if (logOpen)
            {
                logOpen = false;
                // Each opening may log an over-wide row once more, and the size kept from the last
                // drawing is forgotten.
                overSaid = false; drawnWidth = drawnHeight = 0f;
                logInfo(string.Format("window: open at text scale {0:0.00}, {1:0} x {2:0} px at {3:0},{4:0} on {5} x {6}",
                    widgetScale, w, h, rect.x, rect.y, Screen.width, Screen.height));
            }
        }

        public void Show(GUI.WindowFunction draw, Func<string> wideWhere = null)
        {
            // Kept on the screen, as large as it was last drawn.
            rect.x = Mathf.Clamp(rect.x, 0f, Mathf.Max(0f, Screen.width - Mathf.Max(rect.width, drawnWidth)));
            rect.y = Mathf.Clamp(rect.y, 0f, Mathf.Max(0f, Screen.height - Mathf.Max(rect.height, drawnHeight)));
            // The width asked for, to compare with what the layout drew.
            float was = rect.width;
            rect = GUILayout.Window(id, rect, draw, "", Theme.Window,
                GUILayout.Width(rect.width), GUILayout.Height(rect.height));

            // The size that was drawn - and a row wider than the window is
            // said in the log, once per opening.
            if (Event.current.type == EventType.Repaint)
            {
                drawnWidth = rect.width; drawnHeight = rect.height;
                // A 1 px margin keeps rounding from counting as over-wide.
                if (rect.width > was + 1f && !overSaid)
                {
                    overSaid = true;
                    logWarning(string.Format("window: drawn {0:0} px wide, {1:0} px over its width ", rect.width, rect.width - was)
                        + "(a row on " + ((wideWhere != null ? wideWhere() : null) ?? "it") + " is wider than the window)");
                }
            }

            // Its place is saved once it has moved and nothing is held.
            if (Event.current.type == EventType.Repaint && GUIUtility.hotControl == 0)
                if (Mathf.Abs(rect.x - savedX) > 0.5f || Mathf.Abs(rect.y - savedY) > 0.5f)
                    SavePlace();
        }

        // Whether a point is on the window, as large as it was last drawn.
        public bool Covers(Vector2 at)
        {
            return new Rect(rect.x, rect.y,
                Mathf.Max(rect.width, drawnWidth), Mathf.Max(rect.height, drawnHeight)).Contains(at);
        }

        private void SavePlace()
        {
            savedX = rect.x; savedY = rect.y;
            look.X = Mathf.Round(rect.x);
            look.Y = Mathf.Round(rect.y);
        }

        // The drawing's own bookkeeping, around everything a page is.
        public void BeginDraw() { ResizeEdges(); }
        public void EndDraw()
        {
            EdgeMarks();
            // Last, over the clicks it must miss: the title bar moves it, and
            // a click off the focused control drops the keyboard focus.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, Widgets.U(TitleRule)));
            // rawType is read because a control may already have used the event; a press that no
            // control took drops the keyboard focus.
            if (Event.current.rawType == EventType.MouseDown
                && GUIUtility.keyboardControl != 0 && GUIUtility.hotControl != GUIUtility.keyboardControl)
                Widgets.DropFocus();
        }

        // The title bar: the name and the version on the left, and to their
        // right the first of the lines that fits beside them.
        public void TitleBar(string name, string version, string[] right, bool warn)
        {
            float left = Widgets.U(12f);
            float top = Widgets.U(6f);
            float height = Widgets.U(30f);
            float rightEdge = rect.width - Widgets.U(12f);

            GUIContent nameText = new GUIContent(name), versionText = new GUIContent(version);
            float nameW = Theme.TitleName.CalcSize(nameText).x;
            float versionW = Theme.TitleVersion.CalcSize(versionText).x;
            GUI.Label(new Rect(left, top, nameW, height), nameText, Theme.TitleName);
            GUI.Label(new Rect(left + nameW + Widgets.U(7f), top, versionW, height - Widgets.U(5f)), versionText, Theme.TitleVersion);

            float area = left + nameW + Widgets.U(7f) + versionW + Widgets.U(28f);
            float room = rightEdge - area;
            // With no lines, or under 40 units of room, nothing is drawn on the right.
            if (right == null || right.Length == 0 || room < Widgets.U(40f)) return;

            GUIStyle style = warn ? Theme.TitleAreaOver : Theme.TitleArea;
            // If no line fits, the last one is shown and fitted to the room.
            GUIContent text = new GUIContent(right[right.Length - 1]);
            foreach (string w in right)
            {
                GUIContent got = new GUIContent(w);
                if (style.CalcSize(got).x <= room) { text = got; break; }
            }
            GUI.Label(new Rect(area, top, room, height), text, Theme.Fitted(style, text, room));
        }

        // The top and the body keep the least height they were measured at
        // while a control is held or has the keyboard, so they do not jump.
        private Widgets.Scope topScope;
        public void BeginTop()
        {
            if (Event.current.type == EventType.Layout)
                steady = GUIUtility.hotControl != 0 || GUIUtility.keyboardControl != 0;
            topScope = Widgets.Vertical(steady && topMin > 0f ? new[] { GUILayout.MinHeight(topMin) } : NoOptions);
        }
        public void EndTop() { topScope.Dispose(); Measure(ref topMin); }

        public void Body(Action draw)
        {
            Scroll = GUILayout.BeginScrollView(Scroll, false, false,
                GUIStyle.none, GUI.skin.verticalScrollbar,
                GUILayout.ExpandHeight(true));
            using (new Widgets.Scope(2))
            {
                // The body's least height may depend on the scroll, its view height and what was
                // measured while steady.
                float ask = WindowSizing.BodyLeast(Scroll.y, viewHeight, bodyMin, steady);
                using (Widgets.Vertical(ask > 0f ? new[] { GUILayout.MinHeight(ask) } : NoOptions))
                {
                    // The part of the body in view, while the page draws.
                    Widgets.BodyView = viewHeight > 0f ? new Rect(-10000f, Scroll.y, 20000f, viewHeight) : (Rect?)null;
                    try { draw(); }
                    finally { Widgets.BodyView = null; }
                }
                Measure(ref bodyMin);
            }
            if (Event.current.type == EventType.Repaint)
                viewHeight = GUILayoutUtility.GetLastRect().height;
        }

        // The footer keeps the tallest height it was drawn at, until the
        // page, the window's width or the text scale changes.
        private float footKeep = -1f;
        private float footWidth = -1f;
        private float footScale = -1f;
        private int footFor = int.MinValue;

        public void Footer(int what, Action draw)
        {
            if (Event.current.type == EventType.Layout
                && (what != footFor || Mathf.Abs(rect.width - footWidth) > 0.5f || Widgets.Scale != footScale))
            { footFor = what; footWidth = rect.width; footScale = Widgets.Scale; footKeep = 0f; }
            using (Widgets.Vertical(Theme.Section, footKeep > 0f ? new[] { GUILayout.MinHeight(footKeep) } : NoOptions))
                draw();
            if (Event.current.type == EventType.Repaint)
                footKeep = Mathf.Max(footKeep, GUILayoutUtility.GetLastRect().height);
        }

        // The keys the footer says, with Close at the end.
        public bool CloseRow(string[] keys)
        {
            using (Widgets.Horizontal())
            {
                Widgets.Keys(keys);
                return Widgets.Button("Close", Theme.Button, Widgets.W(90f));
            }
        }

        // The height the last group was drawn at - while steady, never less
        // than it was before.
        private void Measure(ref float least)
        {
            if (Event.current.type != EventType.Repaint) return;
            float here = GUILayoutUtility.GetLastRect().height;
            // While not steady the height follows the content both ways; while steady it can only
            // grow.
            least = steady ? Mathf.Max(least, here) : here;
        }

        private int gripId;

        private bool resizing;
        private int dragEdges;
        private Rect dragFrom;
        private Vector2 gripFrom;           // where the drag began, in screen coordinates
        private Vector2 dragPlace;          // where the window goes while it is resized

        private static Vector2 Mouse { get { return new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y); } }

        // Which edges a point on the window is near: 1 left, 2 right, 4 top,
        // 8 bottom - the corners take a larger square.
        private int EdgesAt(Vector2 p)
        {
            // The point is in window coordinates; outside the window no edge is taken.
            if (p.x < 0f || p.y < 0f || p.x > rect.width || p.y > rect.height) return 0;
            float band = Widgets.U(7f);
            float corner = Widgets.U(16f);
            bool nearL = p.x <= corner, nearR = p.x >= rect.width - corner;
            bool nearT = p.y <= corner, nearB = p.y >= rect.height - corner;
            // In the 16-unit corner squares both edges are taken: top-left gives 1|4 = 5,
            // bottom-right gives 2|8 = 10.
            if ((nearL || nearR) && (nearT || nearB)) return (nearL ? WindowSizing.Left : WindowSizing.Right) | (nearT ? WindowSizing.Top : WindowSizing.Bottom);
            return (p.x <= band ? WindowSizing.Left : 0) | (p.x >= rect.width - band ? WindowSizing.Right : 0)
                 | (p.y <= band ? WindowSizing.Top : 0) | (p.y >= rect.height - band ? WindowSizing.Bottom : 0);
        }

        private void ResizeEdges()
        {
            Event e = Event.current;
            // The control id is asked for on every event, so the id stays the same across the
            // events of a frame.
            gripId = GUIUtility.GetControlID(FocusType.Passive);

            if (!resizing)
            {
                if (e.type != EventType.MouseDown || e.button != 0) return;
                int got = EdgesAt(e.mousePosition);
                if (got == 0) return;
                resizing = true;
                dragEdges = got;
                GUIUtility.hotControl = gripId;
                // The screen mouse is used, not the event's position, since the event's position
                // is relative to a window that moves during the drag.
                gripFrom = Mouse;
                dragFrom = rect;
                dragPlace = rect.position;
                e.Use();
                return;
            }

            // A release outside any event the window gets still ends the drag, since the button
            // state is read directly.
            if (!Input.GetMouseButton(0)) { StopResize(); if (e.type == EventType.MouseUp) e.Use(); return; }

            // Where the pointer is now, against where it was pressed - read
            // from the mouse itself; the new place and size are taken when
            // the window repaints.
            Vector2 move = Mouse - gripFrom;
            float x, y, w, h;
            WindowSizing.Drag(dragFrom.x, dragFrom.y, dragFrom.width, dragFrom.height, move.x, move.y, dragEdges,
                Mathf.Max(WindowSizing.MinWidth * Widgets.Scale, WindowSizing.WidthLeast * Screen.width), Mathf.Max(WindowSizing.MinHeight * Widgets.Scale, WindowSizing.HeightLeast * Screen.height),
                Screen.width, Screen.height, out x, out y, out w, out h);
            if (e.type == EventType.Repaint)
            {
                // The new place and size are applied only on Repaint, once per frame.
                dragPlace = new Vector2(x, y);
                look.Resizing(w / Screen.width, h / Screen.height);
            }
            if (e.type == EventType.MouseDrag || e.type == EventType.MouseUp) e.Use();
        }

        public void StopResize()
        {
            // Calling this when no resize is held does nothing, so it can be called freely.
            if (!resizing) return;
            resizing = false;
            if (GUIUtility.hotControl == gripId) GUIUtility.hotControl = 0;
            look.Resized();
        }

        private void EdgeMarks()
        {
            if (Event.current.type != EventType.Repaint) return;
            Color keep = GUI.color;
            float arm = Mathf.Max(2f, Widgets.U(2.5f));
            // The corner grip, always shown.
            GUI.color = new Color(1f, 1f, 1f, resizing ? 0.9f : 0.45f);
            // Six small squares in a stair of three rows, one more in each row toward the bottom
            // right corner.
            for (int row = 0; row < 3; row++)
                for (int used = 0; used <= row; used++)
                    GUI.DrawTexture(new Rect(rect.width - arm * 2f * (used + 1f), rect.height - arm * 2f * (row - used + 1f), arm, arm), Texture2D.whiteTexture);
            // And the edges a drag would take.
            int under = resizing ? dragEdges : GUIUtility.hotControl == 0 ? EdgesAt(Event.current.mousePosition) : 0;
            if (under != 0)
            {
                float band = Mathf.Max(2f, Widgets.U(3f));
                GUI.color = new Color(0.98f, 0.76f, 0.36f, resizing ? 0.95f : 0.7f);
                if ((under & WindowSizing.Left) != 0) GUI.DrawTexture(new Rect(0f, 0f, band, rect.height), Texture2D.whiteTexture);
                if ((under & WindowSizing.Right) != 0) GUI.DrawTexture(new Rect(rect.width - band, 0f, band, rect.height), Texture2D.whiteTexture);
                if ((under & WindowSizing.Top) != 0) GUI.DrawTexture(new Rect(0f, 0f, rect.width, band), Texture2D.whiteTexture);
                if ((under & WindowSizing.Bottom) != 0) GUI.DrawTexture(new Rect(0f, rect.height - band, rect.width, band), Texture2D.whiteTexture);
            }
            // The title bar's boundary: a single quiet amber rule.
            GUI.color = new Color(0.98f, 0.76f, 0.36f, 0.45f);
            GUI.DrawTexture(new Rect(Widgets.U(12f), Widgets.U(TitleRule), rect.width - Widgets.U(24f), Mathf.Max(1f, Widgets.U(1.5f))), Texture2D.whiteTexture);
            GUI.color = keep;
        }
    }
}
