// The host's part and no more: a small world (the local player and three signs), the plug-in loaded as the
// mod loader loads it, frames, and typed lines on standard input (see the README for the words).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

Game.StartWorld();
Player player = Player.CreateLocal(Vector3.zero);
for (int i = 0; i < 3; i++)
    ZNetScene.instance.SpawnSign(new Vector3(i * 2 - 2, 1.5f, 3), Quaternion.Euler(0, 180, 0), "Sign " + (i + 1));

// As the loader does: the [BepInPlugin] class of the plug-in's assembly, added to a GameObject (Awake runs).
Type pluginType = Assembly.Load("SignLink").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
GameObject manager = new GameObject("BepInEx_Manager");
manager.AddComponent(pluginType);
Frames(1);

// The window's words hold arrows and dots: read and write UTF-8 whatever the locale says.
System.Console.InputEncoding = System.Console.OutputEncoding = System.Text.Encoding.UTF8;
Terminal console = Console.instance;
int heard = console.m_chatBuffer.Count;
string line;
while ((line = System.Console.ReadLine()) != null)
{
    string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    string rest = line.Trim().Length > words[0].Length ? line.Trim().Substring(words[0].Length + 1) : "";
    // A line that can't be carried out (a sign that isn't there, a word where a number belongs) is answered, and the host reads on.
    try
    {
        switch (words[0])
        {
            case "quit": return;
            case "restart":   // the plug-in unloaded and loaded again over the same world, as a new game session
                Object.Destroy(manager);
                Frames(1);
                (manager = new GameObject("BepInEx_Manager")).AddComponent(pluginType);
                Frames(1);
                break;
            case "frames": Frames(int.Parse(words[1])); break;
            case "screen": System.Console.Write(GuiDriver.Print()); break;
            case "click": if (int.TryParse(rest, out int n) ? GuiDriver.Press(n) : GuiDriver.Press(rest)) Frames(2); else Say("no such control in view"); break;
            case "type": if (GuiDriver.Type(int.Parse(words[1]), words.Length > 2 ? words[2] : "")) Frames(2); else Say("no such field in view"); break;
            case "slide": if (GuiDriver.Slide(int.Parse(words[1]), float.Parse(words[2], System.Globalization.CultureInfo.InvariantCulture))) Frames(2); else Say("no such slider in view"); break;
            case "drag":
                float[] at = rest.Split(' ').Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                Drag(new Vector2(at[0], at[1]), new Vector2(at[2], at[3]));
                break;
            case "wheel":
                float[] wheel = rest.Split(' ').Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                Wheel(new Vector2(wheel[0], wheel[1]), wheel[2]);
                break;
            case "hover": Say(player.GetHoverObject()?.GetComponentInParent<Sign>()?.GetHoverText() ?? "(nothing)"); break;
            case "remove": SignAt(words[1]).GetComponent<WearNTear>().Remove(); Frames(1); Say("resources dropped so far: " + Piece.s_droppedResources); break;
            case "wear": WearNTear wear = SignAt(words[1]).GetComponent<WearNTear>(); Say($"wear updated {wear.m_wearUpdates} times, last at {wear.m_lastWearTime:0.00} s"); break;
            case "goto":   // the player stands at x y z (the signs' zone stays loaded within 64 m or so)
                float[] to = rest.Split(' ').Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                player.transform.position = new Vector3(to[0], to[1], to[2]);
                Frames(1);
                break;
            case "objects":   // the live objects not a sign's, the player's or the manager's; the plug-in's own under signs; veiled canvases
                foreach (GameObject g in Resources.FindObjectsOfTypeAll<GameObject>())
                {
                    bool veiled = g.GetComponent<Canvas>() is { enabled: false };
                    if (g.GetComponentInParent<Player>(true) || g.GetComponentInParent(pluginType, true) || (g.transform.parent
                        ? !veiled && !(g.name.StartsWith("SignLink") && !g.transform.parent.name.StartsWith("SignLink")) : g.GetComponent<Sign>()))
                        continue;
                    Transform[] parts = g.GetComponentsInChildren<Transform>(true);
                    Say($"{g.name} {g.transform.position} {g.transform.eulerAngles} {(g.activeInHierarchy ? "on" : "off")}{(veiled ? ", canvas off" : "")}, {parts.Count(t => t != g.transform && t.gameObject.activeInHierarchy)} of {parts.Length - 1} parts on");
                }
                break;
            case "key": Keys(rest.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim(), true)).ToArray()); break;
            case "hold": Hold(words[1].Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim(), true)).ToArray(), words[2].Split(' ').Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray()); break;
            case "me": Say($"at {player.transform.position} yaw {player.m_lookYaw.eulerAngles.y:0.#} pitch {player.m_lookPitch:0.#} camera {GameCamera.instance.m_distance:0.##} m"); break;
            case "look": player.LookAt(SignAt(words[1]).transform.position); Frames(1); break;
            case "signs":
                int number = 0;
                foreach (Sign s in Signs())
                {
                    string saved = s.GetText(), drawn = s.m_textWidget.text;
                    Say($"{++number} {s.transform.position} {s.transform.rotation.eulerAngles} {saved.Length} {Head(saved)}; drawn {drawn.Length}{(drawn == saved ? "" : " " + Head(drawn))}");
                }
                break;
            case "write":   // sign N's saved text changed in the world's data only, as another player's edit arrives
                SignAt(words[1]).m_nview.GetZDO().Set(ZDOVars.s_text, words.Length > 2 ? words[2] : "");
                break;
            case "clip": if (rest.Length > 0) GUIUtility.systemCopyBuffer = rest; else Say(GUIUtility.systemCopyBuffer); break;
            default:
                if (!line.TrimStart().StartsWith("/")) { Say("unknown: " + words[0]); break; }
                console.TryRunCommand(line);
                Frames(1);
                break;
        }
    }
    catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException)
    {
        Say($"cannot do \"{line.Trim()}\": {e.Message}");
    }
    while (heard < console.m_chatBuffer.Count) Say(console.m_chatBuffer[heard++]);
}

// One frame a step, as the engine runs it; what the window's code threw is shown.
static void Frames(int count)
{
    for (int i = 0; i < count; i++)
    {
        PlayerLoop.Frame();
        foreach (Exception e in GuiDriver.Errors) Say("OnGUI: " + (e.InnerException ?? e).Message);
    }
}

// Keys pressed together for one frame, e.g. LeftShift+UpArrow: the game sees them through Input, the window as an event.
static void Keys(KeyCode[] keys)
{
    foreach (KeyCode k in keys) Input.Press(k);
    KeyCode main = keys[^1];
    GuiDriver.Key(main, keys.Any(k => k is KeyCode.LeftShift or KeyCode.RightShift), keys.Any(k => k is KeyCode.LeftControl or KeyCode.RightControl));
    Frames(2);
}

// Keys (or mouse buttons) held down for args[0] frames, the pointer gliding meanwhile to args[1], args[2] (pixels from the top left) if given.
static void Hold(KeyCode[] keys, float[] args)
{
    foreach (KeyCode k in keys) Input.Hold(k);
    Vector2 from = Input.mousePosition;
    for (int i = 1; i <= args[0]; i++)
    {
        if (args.Length > 2) Input.SetMouse(Vector2.Lerp(from, new Vector2(args[1], Screen.height - args[2]), i / args[0]));
        Frames(1);
    }
    foreach (KeyCode k in keys) Input.Release(k);
    Frames(1);
}

// The left button pressed at one point of the screen (pixels from the top left), moved and let go at another.
static void Drag(Vector2 from, Vector2 to)
{
    Input.SetMouse(new Vector2(from.x, Screen.height - from.y));
    Input.Hold(KeyCode.Mouse0);
    GuiDriver.MouseDown(from);
    Frames(1);
    Input.SetMouse(new Vector2(to.x, Screen.height - to.y));
    GuiDriver.MouseDrag(to);
    GuiDriver.MouseUp(to);
    Frames(2);
    Input.Release(KeyCode.Mouse0);
    Frames(2);
}

// The pointer at one screen point (pixels from the top left) and the wheel turned by steps (positive = down):
// the window sees a ScrollWheel event, the game Input.mouseScrollDelta (positive = up, as Unity's) for a frame.
static void Wheel(Vector2 at, float steps)
{
    Input.SetMouse(new Vector2(at.x, Screen.height - at.y));
    Input.Scroll(new Vector2(0f, -steps));
    GuiDriver.Scroll(at, new Vector2(0f, steps));
    Frames(2);
}

static Sign SignAt(string number)
{
    List<Sign> signs = Signs();
    int n = int.Parse(number);
    return n >= 1 && n <= signs.Count ? signs[n - 1] : throw new ArgumentException($"there is no sign {n}; there are {signs.Count}");
}

static List<Sign> Signs() => Object.FindObjectsByType<Sign>(FindObjectsSortMode.None).OrderBy(s => s.GetInstanceID()).ToList();

static string Head(string text) => text.Length > 60 ? text.Substring(0, 60).Replace("\n", "\\n") + "..." : text.Replace("\n", "\\n");

static void Say(string text) => System.Console.WriteLine(text);
