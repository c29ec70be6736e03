// Stand-in for the game's HUD, panels and world rules (MessageHud, Localization, InventoryGui, TextInput, ..., PrivateArea, Location); the host opens and closes them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance { get; set; }

    // Host side: the messages shown, oldest first ("Center: text").
    public readonly List<string> m_messages = new List<string>();

    public void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0)
    {
        text = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        m_messages.Add(type + ": " + text);
        if (m_messages.Count > 50)
            m_messages.RemoveAt(0);
    }
}

public class Localization
{
    static Localization s_instance;

    public static Localization instance => s_instance ??= new Localization();

    // Plain English for the game's tokens; an unknown token shows as its own name.
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        { "KEY_Use", "E" }, { "piece_sign", "Sign" }, { "piece_use", "Write" }, { "piece_sign_input", "Sign text" },
        { "piece_noaccess", "You have no access" },
    };

    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$([A-Za-z0-9_]+)", m => m_words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Groups[1].Value);
}

public class Container : MonoBehaviour
{
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; set; }

    public bool m_visible;
    public Container m_currentContainer;

    public void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_currentContainer = container;
        m_visible = true;
    }

    public void Hide()
    {
        m_currentContainer = null;
        m_visible = false;
    }

    // The inventory key opens and closes it, unless the console, chat or menu has the keys.
    public void Update()
    {
        if (!Player.m_localPlayer || !ZInput.GetButtonDown("Inventory") || Console.IsVisible() || Menu.IsVisible()
            || (Chat.instance && Chat.instance.HasFocus()))
            return;
        if (m_visible)
            Hide();
        else
            Show(null);
    }
}

// The game's one-line text dialog (a sign's editor): a panel on a screen canvas, centred.
public class TextInput : MonoBehaviour
{
    public static TextInput instance { get; set; }

    public GameObject m_panel;
    public TextReceiver m_queuedSign;
    public string m_topic;
    public string m_text;
    public int m_charLimit;

    public void Awake()
    {
        instance = this;
        var canvas = new GameObject("TextInputCanvas", typeof(RectTransform));
        canvas.transform.SetParent(transform, false);
        canvas.AddComponent<Canvas>();
        m_panel = new GameObject("panel", typeof(RectTransform));
        m_panel.transform.SetParent(canvas.transform, false);
        m_panel.transform.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        ((RectTransform)m_panel.transform).sizeDelta = new Vector2(600f, 200f);
        m_panel.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance && instance.m_panel && instance.m_panel.activeSelf;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_charLimit = charLimit;
        m_text = sign.GetText();
        m_panel.SetActive(true);
    }

    public void Hide() => m_panel.SetActive(false);

    // Host side: Enter in the dialog; the text, cut to the limit, goes to the waiting sign.
    public void OnEnter(string text)
    {
        if (m_queuedSign != null)
            m_queuedSign.SetText(m_charLimit > 0 && text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
        m_queuedSign = null;
        Hide();
    }
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance { get; set; }

    public bool m_visible;

    public void Awake() => instance = this;

    public bool IsVisible() => m_visible;
}

public class UnifiedPopup
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

public class StoreGui
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

public class Menu
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

public class Minimap
{
    public static bool s_open;

    public static bool IsOpen() => s_open;
}

public class Hud
{
    public static bool s_inRadial;
    public static bool s_pieceSelectionVisible;

    public static bool InRadial() => s_inRadial;
    public static bool IsPieceSelectionVisible() => s_pieceSelectionVisible;
}

// The main menu; absent while in a world.
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance { get; set; }

    public void Awake() => instance = this;
}

public class PrivateArea
{
    // Host side: wards the local player has no access to (centre, radius).
    public static readonly List<KeyValuePair<Vector3, float>> s_foreignWards = new List<KeyValuePair<Vector3, float>>();

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (KeyValuePair<Vector3, float> ward in s_foreignWards)
        {
            if (Vector3.Distance(point, ward.Key) > ward.Value + radius)
                continue;
            if (flash && Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$piece_noaccess");
            return false;
        }
        return true;
    }
}

public class Location
{
    // Host side: places where the game allows no building (centre, radius).
    public static readonly List<KeyValuePair<Vector3, float>> s_noBuildAreas = new List<KeyValuePair<Vector3, float>>();

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (KeyValuePair<Vector3, float> area in s_noBuildAreas)
            if (Vector3.Distance(point, area.Key) <= area.Value)
                return true;
        return false;
    }
}
