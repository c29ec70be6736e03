// Stand-in for the game's sign piece: Sign (with its prefab), TextReceiver, Interactable, Piece, HitData and WearNTear.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class Sign : MonoBehaviour, TextReceiver, Interactable
{
    public TextMeshProUGUI m_textWidget;
    public string m_defaultText = "";
    public int m_characterLimit = 50;
    public bool m_isViewable = true;
    public ZNetView m_nview;
    public string m_currentText;
    public uint m_lastRevision;
    public float m_checkTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null)
            return;
        UpdateText();
    }

    // The game re-reads every sign's text every two seconds, so others' writes show.
    public void Update()
    {
        if (Time.time < m_checkTime)
            return;
        m_checkTime = Time.time + 2f;
        UpdateText();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateText()
    {
        if (!m_nview || !m_nview.IsValid())
            return;
        ZDO zdo = m_nview.GetZDO();
        if (m_lastRevision == zdo.DataRevision)
            return;
        m_lastRevision = zdo.DataRevision;
        string text = GetText();
        if (m_currentText == text)
            return;
        m_currentText = text;
        m_textWidget.text = m_isViewable ? text : "[hidden]";
        // The new text is laid out on the board at once, so a long text costs its refresh.
        m_textWidget.ForceMeshUpdate();
    }

    public string GetText() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_text, m_defaultText) : m_defaultText;

    // As the game: without access nothing is written; the writer is stamped as the author.
    public void SetText(string text)
    {
        if (!PrivateArea.CheckAccess(transform.position) || !m_nview.IsValid())
            return;
        m_nview.ClaimOwnership();
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_text, text);
        zdo.Set(ZDOVars.s_author, Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID.ToString());
        UpdateText();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_isViewable ? "\"" + GetText() + "\"" : "[hidden]";
        if (!PrivateArea.CheckAccess(transform.position, 0f, false))
            return text;
        return text + "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    }

    // Use opens the game's text input for the sign; holding Use does nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
            return false;
        if (!PrivateArea.CheckAccess(transform.position))
            return true;
        TextInput.instance.RequestText(this, "$piece_sign_input", m_characterLimit);
        return true;
    }

    // The wooden sign: a 1 x 0.5 m board (origin at its centre, front along +z) and a world canvas 3 cm in front
    // of it whose text reads from the front, at 20 text units per metre (the plug-in's sign units, 40 a metre, are
    // half a text unit), centred on the board. The holder is inactive, so the prefab itself never wakes or counts
    // as live; its clones do.
    public static GameObject MakePrefab(string name, Transform holder)
    {
        int layer = LayerMask.NameToLayer("piece");
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(holder, false);
        go.AddComponent<ZNetView>().m_persistent = true;
        go.AddComponent<Piece>();
        go.AddComponent<WearNTear>();
        var board = new GameObject("board") { layer = layer };
        board.transform.SetParent(go.transform, false);
        board.AddComponent<BoxCollider>().size = new Vector3(1f, 0.5f, 0.05f);
        var canvas = new GameObject("Canvas", typeof(RectTransform)) { layer = layer };
        canvas.transform.SetParent(go.transform, false);
        canvas.transform.localPosition = new Vector3(0f, 0f, 0.03f);
        canvas.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        canvas.transform.localScale = Vector3.one * 0.05f;
        canvas.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
        var text = new GameObject("Text", typeof(RectTransform)) { layer = layer };
        text.transform.SetParent(canvas.transform, false);
        ((RectTransform)text.transform).sizeDelta = new Vector2(19f, 9f);
        var widget = text.AddComponent<TextMeshProUGUI>();
        widget.alignment = TextAlignmentOptions.Center;
        go.AddComponent<Sign>().m_textWidget = widget;
        return go;
    }
}

public class HitData
{
}

public class Piece : MonoBehaviour
{
    // Host side: resources given back to the world so far, all pieces together.
    public static int s_droppedResources;

    // What building the piece cost.
    public int m_resourceAmount = 1;
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources(HitData hitData = null) => s_droppedResources += m_resourceAmount;
}

// Structural support of a piece. The wear update keeps the piece's shell (its collider boxes) as the game measures it.
public class WearNTear : MonoBehaviour
{
    public struct BoundData
    {
        public Vector3 m_pos;
        public Quaternion m_rot;
        public Vector3 m_size;
    }

    public static int s_rayMask;

    public bool m_noSupportWear = true;
    public bool m_supports = true;
    public bool m_forceCorrectCOMCalculation;
    public List<BoundData> m_bounds;
    public Collider[] m_colliders;
    public ZNetView m_nview;
    public Piece m_piece;
    public float m_support = 100f;
    // Host side: when and how often the wear update last ran.
    public float m_lastWearTime;
    public int m_wearUpdates;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (s_rayMask == 0)
            s_rayMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
    }

    public void Update() => UpdateWear(Time.time);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear(float time)
    {
        if (!m_nview || !m_nview.IsValid())
            return;
        if (m_colliders == null)
            SetupColliders();
        m_lastWearTime = time;
        m_wearUpdates++;
    }

    // The shell: each solid box, grown by 0.3 m, as half sizes in world space.
    public void SetupColliders()
    {
        var solid = new List<Collider>();
        m_bounds = new List<BoundData>();
        foreach (Collider c in GetComponentsInChildren<Collider>(true))
        {
            if (c.isTrigger)
                continue;
            solid.Add(c);
            if (c is BoxCollider box)
                m_bounds.Add(new BoundData
                {
                    m_pos = box.transform.TransformPoint(box.center),
                    m_rot = box.transform.rotation,
                    m_size = (Vector3.Scale(box.transform.lossyScale, box.size) + Vector3.one * 0.3f) * 0.5f,
                });
        }
        m_colliders = solid.ToArray();
    }

    // Wood, as the game rates it.
    public void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        maxSupport = 100f;
        minSupport = 10f;
        horizontalLoss = 0.2f;
        verticalLoss = 0.125f;
    }

    public float GetMinSupport()
    {
        GetMaterialProperties(out _, out float min, out _, out _);
        return min;
    }

    public float GetSupport() => m_support;

    // The centre of the piece's colliders.
    public Vector3 GetCOM()
    {
        Vector3 sum = Vector3.zero;
        int n = 0;
        foreach (Collider c in GetComponentsInChildren<Collider>())
        {
            sum += c.bounds.center;
            n++;
        }
        return n > 0 ? sum / n : transform.position;
    }

    public static Vector3 FindSupportPoint(Vector3 com, WearNTear wnt, Collider otherCollider)
    {
        Bounds b = otherCollider.bounds;
        return Vector3.Max(b.min, Vector3.Min(b.max, com));
    }

    // Host side: the player takes the piece down with the hammer; the resources drop.
    public void Remove()
    {
        if (!m_nview || !m_nview.IsValid())
            return;
        m_nview.ClaimOwnership();
        if (m_piece)
            m_piece.DropResources();
        ZNetScene.instance.Destroy(gameObject);
    }
}
