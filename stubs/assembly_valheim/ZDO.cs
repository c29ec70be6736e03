// Stand-in for the game's ZDO (networked object record): ZDO, ZDOID, ZDOVars and ZDOExtraData, kept in memory.
using System;
using System.Collections.Generic;
using UnityEngine;

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public readonly long UserID;
    public readonly uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public static ZDOID None => default;

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID * 397;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

// A typed key/value record of one world object. Every change raises DataRevision, which callers cache by.
public class ZDO
{
    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain,
    }

    public ZDOID m_uid;
    // Euler angles in degrees, as the game keeps them.
    public Vector3 m_rotation;
    public Vector3 m_position;
    public int m_prefab;
    public long m_owner;
    public bool m_destroyed;

    /// <summary>
    /// This stub keeps each ZDO's typed fields in its own dictionaries, whereas the game keeps them
    /// in ZDOExtraData, keyed by the ZDOID.
    /// </summary>
    public readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    public readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    public readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    public readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    public readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    public readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    public uint DataRevision { get; set; }
    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }

    public void IncreaseDataRevision() => DataRevision++;

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 pos)
    {
        if (pos == m_position)
            return;
        Vector2s from = ZoneSystem.GetZone(m_position);
        m_position = pos;
        ZDOMan.instance?.MoveSector(this, from, ZoneSystem.GetZone(pos));
        IncreaseDataRevision();
    }

    public Quaternion GetRotation() => Quaternion.Euler(m_rotation);

    public void SetRotation(Quaternion rot)
    {
        Vector3 euler = rot.eulerAngles;
        if (euler == m_rotation)
            return;
        m_rotation = euler;
        IncreaseDataRevision();
    }

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long uid)
    {
        if (m_owner == uid)
            return;
        m_owner = uid;
        IncreaseDataRevision();
    }

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out Quaternion v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_byteArrays.TryGetValue(hash, out byte[] v) ? v : defaultValue;

    public void Set(int hash, float value) => Put(m_floats, hash, value);
    public void Set(int hash, Vector3 value) => Put(m_vec3, hash, value);
    public void Set(int hash, Quaternion value) => Put(m_quats, hash, value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(m_ints, hash, value);
    public void Set(int hash, long value) => Put(m_longs, hash, value);
    public void Set(int hash, string value) => Put(m_strings, hash, value);
    public void Set(int hash, byte[] value) => Put(m_byteArrays, hash, value);

    void Put<T>(Dictionary<int, T> data, int hash, T value)
    {
        data[hash] = value;
        IncreaseDataRevision();
    }
}

// The field keys the game's own code uses, as stable hashes of their names.
public static class ZDOVars
{
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_author = "author".GetStableHashCode();
    public static readonly int s_authorDisplayName = "authorDisplayName".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_creatorName = "creatorName".GetStableHashCode();
    public static readonly int s_creatorIndex = "creatorIndex".GetStableHashCode();
}

public static class ZDOExtraData
{
    // The typed data of one ZDO, a list per type (null where the ZDO holds none of that type).
    public static void GetData(ZDOID id, out List<KeyValuePair<int, float>> floats, out List<KeyValuePair<int, Vector3>> vecs,
        out List<KeyValuePair<int, Quaternion>> quats, out List<KeyValuePair<int, int>> ints, out List<KeyValuePair<int, long>> longs,
        out List<KeyValuePair<int, string>> strings, out List<KeyValuePair<int, byte[]>> byteArrays, out ZDOID connection)
    {
        ZDO z = ZDOMan.instance?.GetZDO(id);
        floats = List(z?.m_floats);
        vecs = List(z?.m_vec3);
        quats = List(z?.m_quats);
        ints = List(z?.m_ints);
        longs = List(z?.m_longs);
        strings = List(z?.m_strings);
        byteArrays = List(z?.m_byteArrays);
        connection = ZDOID.None;
    }

    static List<KeyValuePair<int, T>> List<T>(Dictionary<int, T> data) =>
        data == null || data.Count == 0 ? null : new List<KeyValuePair<int, T>>(data);
}
