// Stand-in for UnityEngine's Event: the input of the current OnGUI pass, made by GuiDriver (no real input).
using System;

namespace UnityEngine;

public sealed class Event
{
    public static Event current { get; set; }

    internal Event(EventType type)
    {
        this.type = rawType = type;
    }

    public EventType type { get; set; }
    public EventType rawType { get; }
    public int button { get; set; }
    public char character { get; set; }
    public KeyCode keyCode { get; set; }
    public bool shift { get; set; }
    public bool control { get; set; }
    public bool alt { get; set; }
    public bool command { get; set; }
    public Vector2 delta { get; set; }

    // Where the pointer is on the screen (GUI space, y down); the property is relative to the
    // window or scroll view being drawn, as Unity's is.
    internal Vector2 screenMouse;
    public Vector2 mousePosition => GUIUtility.ScreenToGUIPoint(screenMouse);

    // The driver's script: the control number this event is aimed at (0 = none, -1 = whatever
    // lies under the pointer), the text typed into it and the value a slider is set to.
    internal int target = -1;
    internal GuiDriver.Control aim;
    internal string typed;
    internal float? slideTo;

    public void Use()
    {
        // Unity refuses to use Layout and Repaint; they stay what they are.
        if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used;
    }

    public override string ToString() => "Event:" + type;
}

// Thrown to leave the GUI pass at once; the driver swallows it as Unity does.
public sealed class ExitGUIException : Exception
{
}
