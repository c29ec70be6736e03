// Stand-in for the game's player side: Character, Humanoid, Player, PlayerController, GameCamera, ZInput and ZCursor.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public Transform m_eye;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // Without an EyePos child this stub uses the root transform as the eye, whereas the game's
        // Character looks up the EyePos child and has no such fallback.
        m_eye = transform.Find("EyePos") ?? transform;
    }
}

public class Humanoid : Character
{
}

public interface IDoodadController
{
    void OnUseStop(Player player);
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public long m_playerID = 1;
    public string m_playerName = "Host";
    public GameObject m_hovering;
    public IDoodadController m_doodadController;
    public float m_stamina = 100f;
    public float m_maxInteractDistance = 5f;
    public Quaternion m_lookYaw = Quaternion.identity;
    public float m_lookPitch;
    // The controls of the last physics step (SetControls).
    public Vector3 m_moveDir;
    public bool m_run;
    public bool m_autoRun;
    public bool m_jump;
    public bool m_crouch;
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;

    // Host side: the local player standing at pos, facing yaw degrees (0 = +z), eyes 1.6 m up.
    public static Player CreateLocal(Vector3 pos, float yaw = 0f)
    {
        var go = new GameObject("Player");
        go.transform.position = pos;
        var eye = new GameObject("EyePos");
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        go.AddComponent<ZNetView>();
        Player p = go.AddComponent<Player>();
        go.AddComponent<PlayerController>();
        m_localPlayer = p;
        p.m_lookYaw = Quaternion.Euler(0f, yaw, 0f);
        p.UpdateLook();
        return p;
    }

    // Host side: turn the eyes onto a world point; what the view ray then meets becomes the hover object.
    public void LookAt(Vector3 point)
    {
        Vector3 d = point - m_eye.position;
        float flat = new Vector2(d.x, d.z).magnitude;
        m_lookYaw = Quaternion.Euler(0f, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0f);
        m_lookPitch = -Mathf.Atan2(d.y, flat) * Mathf.Rad2Deg;
        UpdateLook();
        UpdateHover();
    }

    public GameObject GetHoverObject() => m_hovering;
    public float GetStamina() => m_stamina;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;

    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw *= Quaternion.Euler(0f, mouseLook.x, 0f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        UpdateLook();
    }

    void UpdateLook()
    {
        transform.rotation = m_lookYaw;
        m_eye.rotation = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f);
        if (GameCamera.instance)
            GameCamera.instance.Follow(this);
    }

    // The nearest piece along the view ray within reach.
    public void UpdateHover()
    {
        Transform from = GameCamera.instance ? GameCamera.instance.transform : m_eye;
        int mask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small");
        m_hovering = Physics.Raycast(from.position, from.forward, out RaycastHit hit, m_maxInteractDistance + GameCameraDistance(), mask)
            ? hit.collider.gameObject : null;
    }

    static float GameCameraDistance() => GameCamera.instance ? GameCamera.instance.m_distance : 0f;

    // Input reaches the player only while no game panel holds it.
    public bool TakeInput() =>
        (!Chat.instance || !Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible() && !StoreGui.IsVisible()
        && !InventoryGui.IsVisible() && !Menu.IsVisible() && (!TextViewer.instance || !TextViewer.instance.IsVisible()) && !Minimap.IsOpen();

    // The local player's frame: hover, then Use on what is hovered (a held Use repeats as hold).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (this != m_localPlayer || !m_nview || !m_nview.IsOwner())
            return;
        UpdateHover();
        if (!TakeInput())
            return;
        bool alt = ZInput.GetButton("AltPlace");
        if (ZInput.GetButtonDown("Use"))
        {
            if (m_hovering)
                Interact(m_hovering, false, alt);
            else if (m_doodadController != null)
                StopDoodadControl();
        }
        else if (ZInput.GetButton("Use") && m_hovering)
        {
            Interact(m_hovering, true, alt);
        }
    }

    public void Interact(GameObject go, bool hold, bool alt)
    {
        Interactable target = go ? go.GetComponentInParent<Interactable>() : null;
        target?.Interact(this, hold, alt);
    }

    public void StopDoodadControl()
    {
        m_doodadController?.OnUseStop(this);
        m_doodadController = null;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0)
    {
        if (MessageHud.instance)
            MessageHud.instance.ShowMessage(type, msg, amount);
    }

    // One 50 Hz physics step of movement along the look yaw; the other controls are kept as given.
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block,
        bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        m_moveDir = movedir;
        m_jump = jump;
        m_crouch = crouch;
        m_run = run;
        m_autoRun = autoRun;
        // This stub moves the transform itself, at a fixed walk or run speed per 0.02 s step,
        // whereas the game's SetControls only records the controls and the character's physics
        // then moves the body.
        transform.position += m_lookYaw * movedir * ((run ? m_runSpeed : m_walkSpeed) * 0.02f);
        if (GameCamera.instance)
            GameCamera.instance.Follow(this);
    }
}

public class PlayerController : MonoBehaviour
{
    public static float m_mouseSens = 0.2f;
    public static bool m_invertMouse;

    public Player m_character;
    public ZNetView m_nview;

    public void Awake()
    {
        m_character = GetComponent<Player>();
        m_nview = GetComponent<ZNetView>();
    }

    public bool TakeInput(bool look = false) =>
        (!Chat.instance || !Chat.instance.HasFocus()) && !Menu.IsVisible() && !Console.IsVisible() && !TextInput.IsVisible()
        && (!look || !InInventoryEtc());

    public bool InInventoryEtc() => InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible() || Hud.IsPieceSelectionVisible();

    // Movement keys to the player's controls.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (!m_character || m_nview && !m_nview.IsOwner())
            return;
        if (!TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        Vector3 dir = Vector3.zero;
        if (ZInput.GetButton("Forward")) dir.z++;
        if (ZInput.GetButton("Backward")) dir.z--;
        if (ZInput.GetButton("Left")) dir.x--;
        if (ZInput.GetButton("Right")) dir.x++;
        m_character.SetControls(dir.normalized, false, false, false, false, false, false, ZInput.GetButtonDown("Jump"),
            ZInput.GetButtonDown("Crouch"), ZInput.GetButton("Run"), ZInput.GetButton("AutoRun"));
    }

    // Mouse movement turns the player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (!m_character || m_character != Player.m_localPlayer || !TakeInput(true))
            return;
        Vector2 d = ZInput.GetMouseDelta() * m_mouseSens;
        if (m_invertMouse)
            d.y = -d.y;
        m_character.SetMouseLook(d);
    }
}

// The camera behind the local player's eyes (m_distance 0: first person); the wheel zooms.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; set; }

    public float m_distance;
    public float m_minDistance;
    public float m_maxDistance = 6f;

    public void Awake() => instance = this;

    public void LateUpdate()
    {
        UpdateMouseCapture();
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel(), m_minDistance, m_maxDistance);
        if (Player.m_localPlayer)
            Follow(Player.m_localPlayer);
    }

    public void Follow(Player player)
    {
        Quaternion rot = player.m_eye.rotation;
        transform.SetPositionAndRotation(player.m_eye.position - rot * Vector3.forward * m_distance, rot);
    }

    // The cursor is free while a game panel is open, else locked and hidden.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible() || Console.IsVisible() || (Chat.instance && Chat.instance.HasFocus()) || TextInput.IsVisible()
            || InventoryGui.IsVisible() || StoreGui.IsVisible() || Minimap.IsOpen() || UnifiedPopup.IsVisible()
            || (TextViewer.instance && TextViewer.instance.IsVisible());
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        ZCursor.Visible = free;
    }
}

// Named buttons over the game's default keys, read from Unity's input.
public class ZInput
{
    /// <summary>
    /// The buttons here are fixed keyboard keys, whereas the game's ZInput reads bindings the
    /// player can change and also takes gamepad input.
    /// </summary>
    public static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E }, { "AltPlace", KeyCode.LeftShift }, { "Forward", KeyCode.W }, { "Backward", KeyCode.S },
        { "Left", KeyCode.A }, { "Right", KeyCode.D }, { "Jump", KeyCode.Space }, { "Run", KeyCode.LeftShift },
        { "AutoRun", KeyCode.Q }, { "Crouch", KeyCode.LeftControl }, { "Inventory", KeyCode.Tab },
    };

    public static bool ToggleRun { get; set; }

    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);

    // How far the pointer moved this frame, in pixels.
    public static Vector2 GetMouseDelta() => Input.mousePositionDelta;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }
    public static bool Visible { get; set; } = true;

    public static void Hide() => Visible = false;
}
