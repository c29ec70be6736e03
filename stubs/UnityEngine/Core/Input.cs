// Stand-in for UnityEngine's Input and KeyCode: key and mouse state that the host sets each frame.
using System.Collections.Generic;

namespace UnityEngine;

public static class Input
{
    static readonly HashSet<KeyCode> held = new(), down = new(), tapped = new();

    static Vector3? mouse, lastFrameMouse;

    // Until the host moves it, the pointer sits where the game's locked cursor left it: the centre of the screen.
    public static Vector3 mousePosition => mouse ?? new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
    public static Vector2 mouseScrollDelta { get; private set; }
    // How far the pointer moved since the last frame, whether or not anything read it then.
    public static Vector3 mousePositionDelta => mousePosition - (lastFrameMouse ?? mousePosition);

    public static bool GetKey(KeyCode key) => held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
    public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

    // Host side: a key (or KeyCode.Mouse0..) goes down now and is let go at the end of this frame.
    public static void Press(KeyCode key)
    {
        Hold(key);
        tapped.Add(key);
    }

    // Host side: a key goes down and stays down until Release.
    public static void Hold(KeyCode key)
    {
        if (held.Add(key)) down.Add(key);
    }

    public static void Release(KeyCode key) => held.Remove(key);

    // Host side: the pointer in screen pixels, origin at the bottom left as in Unity.
    public static void SetMouse(Vector2 position) => mouse = new Vector3(position.x, position.y, 0f);

    // Host side: one frame of wheel movement (y > 0 scrolls up).
    public static void Scroll(Vector2 delta) => mouseScrollDelta = delta;

    // Host side: after a frame, the one-frame states end and tapped keys are let go.
    public static void EndFrame()
    {
        down.Clear();
        foreach (KeyCode k in tapped) Release(k);
        tapped.Clear();
        mouseScrollDelta = Vector2.zero;
        lastFrameMouse = mousePosition;
    }

    // Host side: everything up, as at start.
    public static void Reset()
    {
        held.Clear();
        down.Clear();
        tapped.Clear();
        mouseScrollDelta = Vector2.zero;
        mouse = lastFrameMouse = null;
    }
}

public enum KeyCode
{
    None = 0,
    Backspace = 8,
    Tab = 9,
    Clear = 12,
    Return = 13,
    Pause = 19,
    Escape = 27,
    Space = 32,
    Exclaim = 33,
    DoubleQuote = 34,
    Hash = 35,
    Dollar = 36,
    Percent = 37,
    Ampersand = 38,
    Quote = 39,
    LeftParen = 40,
    RightParen = 41,
    Asterisk = 42,
    Plus = 43,
    Comma = 44,
    Minus = 45,
    Period = 46,
    Slash = 47,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    Colon = 58,
    Semicolon = 59,
    Less = 60,
    Equals = 61,
    Greater = 62,
    Question = 63,
    At = 64,
    LeftBracket = 91,
    Backslash = 92,
    RightBracket = 93,
    Caret = 94,
    Underscore = 95,
    BackQuote = 96,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    LeftCurlyBracket = 123,
    Pipe = 124,
    RightCurlyBracket = 125,
    Tilde = 126,
    Delete = 127,
    Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    KeypadPeriod = 266,
    KeypadDivide = 267,
    KeypadMultiply = 268,
    KeypadMinus = 269,
    KeypadPlus = 270,
    KeypadEnter = 271,
    KeypadEquals = 272,
    UpArrow = 273,
    DownArrow = 274,
    RightArrow = 275,
    LeftArrow = 276,
    Insert = 277,
    Home = 278,
    End = 279,
    PageUp = 280,
    PageDown = 281,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
    Numlock = 300,
    CapsLock = 301,
    ScrollLock = 302,
    RightShift = 303,
    LeftShift = 304,
    RightControl = 305,
    LeftControl = 306,
    RightAlt = 307,
    LeftAlt = 308,
    RightCommand = 309,
    RightApple = 309,
    LeftCommand = 310,
    LeftApple = 310,
    LeftWindows = 311,
    RightWindows = 312,
    AltGr = 313,
    Help = 315,
    Print = 316,
    SysReq = 317,
    Break = 318,
    Menu = 319,
    Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
}
