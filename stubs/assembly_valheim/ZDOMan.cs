// Stand-in for the game's ZDOMan, ZoneSystem, Vector2s and SimulationDistance: ZDOs by id and by 64 m zone.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance { get; set; }

    // One session: every ZDO made here is owned by it.
    public long m_sessionID = 1;
    public uint m_nextUid = 1;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new Dictionary<Vector2s, List<ZDO>>();

    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position) { m_prefab = prefabHash, m_owner = m_sessionID };
        m_objectsByID[zdo.m_uid] = zdo;
        Sector(ZoneSystem.GetZone(position), true).Add(zdo);
        return zdo;
    }

    // As in the game, only the owner destroys a ZDO.
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner() || !m_objectsByID.Remove(zdo.m_uid))
            return;
        Sector(ZoneSystem.GetZone(zdo.GetPosition()), false)?.Remove(zdo);
        zdo.m_destroyed = true;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;

    // The ZDOs within the active area around the sector; those in the distant ring only when marked Distant.
    public void FindSectorObjects(Vector2s sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int far = Math.Max(area.m_activeArea, area.m_distantArea);
        for (int dy = -far; dy <= far; dy++)
            for (int dx = -far; dx <= far; dx++)
            {
                List<ZDO> list = Sector(new Vector2s(sector.x + dx, sector.y + dy), false);
                if (list == null)
                    continue;
                bool near = Math.Abs(dx) <= area.m_activeArea && Math.Abs(dy) <= area.m_activeArea;
                foreach (ZDO z in list)
                    if (near)
                        sectorObjects.Add(z);
                    else if (z.Distant)
                        (distantSectorObjects ?? sectorObjects).Add(z);
            }
    }

    public void MoveSector(ZDO zdo, Vector2s from, Vector2s to)
    {
        if (from.Equals(to) || !m_objectsByID.ContainsKey(zdo.m_uid))
            return;
        Sector(from, false)?.Remove(zdo);
        Sector(to, true).Add(zdo);
    }

    List<ZDO> Sector(Vector2s zone, bool make)
    {
        if (!m_objectsBySector.TryGetValue(zone, out List<ZDO> list) && make)
            m_objectsBySector[zone] = list = new List<ZDO>();
        return list;
    }
}

// A zone coordinate (64 m squares).
public readonly struct Vector2s : IEquatable<Vector2s>
{
    public readonly short x;
    public readonly short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object obj) => obj is Vector2s o && Equals(o);
    public override int GetHashCode() => x * 65536 + y;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

// How many zones around a sector count as active, and how many more as distant.
public readonly struct SimulationDistance
{
    public readonly int m_activeArea;
    public readonly int m_distantArea;
    // Passed on by the game's callers; nothing here reads it.
    public readonly bool m_flag;

    public SimulationDistance(int activeArea, int distantArea, bool flag)
    {
        m_activeArea = activeArea;
        m_distantArea = distantArea;
        m_flag = flag;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;

    public static ZoneSystem instance { get; set; }

    // Zones around the player whose objects are loaded (1: a 3 x 3 block).
    public int m_activeArea = 1;

    public void Awake() => instance = this;

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
}
