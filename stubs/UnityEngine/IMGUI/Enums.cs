// Stand-in for UnityEngine's IMGUI enums (EventType, FocusType, FontStyle, ...), with Unity's member values.
namespace UnityEngine;

/// <summary>
/// Unity's drag-and-drop, command and context-click event types have no member here.
/// </summary>
public enum EventType
{
    MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
    Repaint = 7, Layout = 8, Ignore = 11, Used = 12,
}

public enum FocusType
{
    Keyboard = 1, Passive = 2,
}

public enum FontStyle
{
    Normal, Bold, Italic, BoldAndItalic,
}

public enum ImagePosition
{
    ImageLeft, ImageAbove, ImageOnly, TextOnly,
}

public enum ScaleMode
{
    StretchToFill, ScaleAndCrop, ScaleToFit,
}

public enum TextAnchor
{
    UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight,
}

public enum TextClipping
{
    Overflow, Clip,
}
