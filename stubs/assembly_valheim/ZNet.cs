// Stand-in for the game's networking layer: ZNet, ZNetPeer, ZNetView and ZNetScene for one in-memory host.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; set; }

    // Host side: this process is the server; peers listed here make the world shared.
    public bool m_isServer = true;
    public static bool m_openServer;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public void Awake() => instance = this;

    public bool IsServer() => m_isServer;
    public static bool IsOpenServer() => m_openServer;
    public List<ZNetPeer> GetPeers() => m_peers;
    public double GetTimeSeconds() => Time.time;

    // No server here hands out display names.
    public static bool TryGetServerAssignedDisplayName(Splatform.PlatformUserID user, out string displayName)
    {
        displayName = null;
        return false;
    }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
}

// Binds a GameObject to its ZDO: adopts the init ZDO the scene hands over, else makes a new one.
public class ZNetView : MonoBehaviour
{
    public static ZDO m_initZDO;
    public static bool m_useInitZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public ZDO m_zdo;

    public void Awake()
    {
        if (ZDOMan.instance == null)
            return;
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.m_rotation = transform.rotation.eulerAngles;
        }
        if (ZNetScene.instance)
            ZNetScene.instance.AddInstance(m_zdo, this);
    }

    // A clone is named after its prefab plus "(Clone)".
    public static string GetPrefabName(GameObject go)
    {
        string name = go.name;
        int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return cut >= 0 ? name.Substring(0, cut).TrimEnd() : name;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && !m_zdo.m_destroyed;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ResetZDO() => m_zdo = null;

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner())
            m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}

// Holds the prefabs and the live instance of each ZDO; loads what is near the player and unloads the rest.
public class ZNetScene : MonoBehaviour
{
    public const string SignPrefabName = "sign";

    public static ZNetScene instance { get; set; }

    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    readonly List<ZDO> m_scratch = new List<ZDO>();

    public void Awake()
    {
        instance = this;
        // Prefabs wait under an inactive holder: not live, not awake; their clones are.
        var holder = new GameObject("Prefabs");
        holder.SetActive(false);
        holder.transform.SetParent(transform, false);
        AddPrefab(Sign.MakePrefab(SignPrefabName, holder.transform));
    }

    public void AddPrefab(GameObject prefab)
    {
        m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    public GameObject FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) && view ? view.gameObject : null;

    // Removes an object from the world: its ZDO goes too when this session owns it.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner())
                ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    // Outside the zones around the local player (with no player, nothing is).
    public bool OutsideActiveArea(Vector3 point)
    {
        if (!Player.m_localPlayer)
            return false;
        Vector2s zone = ZoneSystem.GetZone(point), playerZone = ZoneSystem.GetZone(Player.m_localPlayer.transform.position);
        int area = ZoneSystem.instance ? ZoneSystem.instance.m_activeArea : 1;
        return Math.Abs(zone.x - playerZone.x) > area || Math.Abs(zone.y - playerZone.y) > area;
    }

    // Builds the body of a stored ZDO, handing the ZDO over as the game does.
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab)
            return null;
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        try
        {
            return Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.m_initZDO = null;
            ZNetView.m_useInitZDO = false;
        }
    }

    // Each frame: bodies of objects out of the player's area are unloaded, stored ones in it are built.
    public void Update()
    {
        if (ZDOMan.instance == null || !Player.m_localPlayer)
            return;
        m_scratch.Clear();
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances)
            if (!kv.Value || m_namedPrefabs.ContainsKey(kv.Key.GetPrefab()) && OutsideActiveArea(kv.Key.GetPosition()))
                m_scratch.Add(kv.Key);
        foreach (ZDO zdo in m_scratch)
        {
            if (m_instances[zdo])
                Object.Destroy(m_instances[zdo].gameObject);
            m_instances.Remove(zdo);
        }
        m_scratch.Clear();
        int area = ZoneSystem.instance ? ZoneSystem.instance.m_activeArea : 1;
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(Player.m_localPlayer.transform.position), new SimulationDistance(area, 0, false), m_scratch);
        foreach (ZDO zdo in m_scratch)
            if (!m_instances.ContainsKey(zdo) && m_namedPrefabs.ContainsKey(zdo.GetPrefab()))
                CreateObject(zdo);
        m_scratch.Clear();
    }

    // Host side: places a sign the way a player's build does (creator stamped), then writes its text.
    public Sign SpawnSign(Vector3 pos, Quaternion rot, string text)
    {
        Sign sign = Object.Instantiate(GetPrefab(SignPrefabName), pos, rot).GetComponent<Sign>();
        ZDO zdo = sign.m_nview.GetZDO();
        if (Player.m_localPlayer)
        {
            zdo.Set(ZDOVars.s_creator, Player.m_localPlayer.GetPlayerID());
            zdo.Set(ZDOVars.s_creatorName, Player.m_localPlayer.GetPlayerName());
        }
        if (!string.IsNullOrEmpty(text))
            sign.SetText(text);
        return sign;
    }
}
