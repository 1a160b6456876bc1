// Stand-in for the game's classes: networked object data (ZDO), its id, value keys and the zone
// coordinate type.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // A string hash that is the same in every process (FNV-1a), used for prefab names and ZDO keys.
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // The game's own stable string hash is a different function, so a hash made by this
            // stub does not match the game's value for the same string.
            uint hash = 2166136261;
            foreach (char c in text)
                hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public struct Vector2s : IEquatable<Vector2s>
{
    public int x;
    public int y;

    public Vector2s(int x, int y) { this.x = x; this.y = y; }

    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0U;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_support = "support".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_scaleScalarHash = "scaleScalar".GetStableHashCode();
}

// Values are kept per type under the int hash of their key; a bool is stored as an int.
public class ZDO
{
    public ZDOID m_uid;
    public bool Persistent = true;
    // Set once the scene has an instance for this ZDO, or while nothing should be instantiated.
    public bool Created;

    int m_prefab;
    long m_owner;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;
    Vector2s m_sector;
    // The manager's sector slot this ZDO is filed under; 0 while it is filed outside the zones.
    int m_sectorIndex;
    uint m_dataRevision;
    readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        InternalSetPosition(position);
    }

    public uint DataRevision => m_dataRevision;
    bool OutsideZones => m_sectorIndex == 0;

    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { if (m_prefab != prefab) { m_prefab = prefab; Changed(); } }
    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) { if (m_owner != uid) { m_owner = uid; Changed(); } }
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) { if (m_rotation != rotation) { m_rotation = rotation; Changed(); } }
    public Vector2s GetSector() => m_sector;
    public ZoneSystem.SectorIndex GetSectorIndex() => ZoneSystem.GetSectorIndex(m_sector);

    public void SetPosition(Vector3 position)
    {
        if (m_position == position) return;
        InternalSetPosition(position);
        Changed();
    }

    // Moves the ZDO and files it under the sector of its new position.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void InternalSetPosition(Vector3 position)
    {
        m_position = position;
        m_sector = ZoneSystem.GetZone(position);
        m_sectorIndex = ZoneSystem.GetSectorIndex(m_sector).Sector;
    }

    void SetSector(ZoneSystem.SectorIndex sectorIndex) { m_sectorIndex = sectorIndex.Sector; }

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out Quaternion v) ? v : defaultValue;

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => Put(m_floats, hash, value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => Put(m_ints, hash, value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, bool value) => Put(m_ints, hash, value ? 1 : 0);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => Put(m_longs, hash, value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => Put(m_strings, hash, value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) => Put(m_vec3, hash, value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Quaternion value) => Put(m_quats, hash, value);

    public bool RemoveFloat(string name) => Remove(m_floats, name.GetStableHashCode());
    public bool RemoveInt(string name) => Remove(m_ints, name.GetStableHashCode());
    public bool RemoveLong(string name) => Remove(m_longs, name.GetStableHashCode());
    public bool RemoveString(string name) => Remove(m_strings, name.GetStableHashCode());
    public bool RemoveVec3(string name) => Remove(m_vec3, name.GetStableHashCode());
    public bool RemoveQuaternion(string name) => Remove(m_quats, name.GetStableHashCode());

    void Put<T>(Dictionary<int, T> values, int hash, T value)
    {
        if (values.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        values[hash] = value;
        Changed();
    }

    bool Remove<T>(Dictionary<int, T> values, int hash)
    {
        if (!values.Remove(hash)) return false;
        Changed();
        return true;
    }

    void Changed() { m_dataRevision++; }

    internal void Serialize(ZPackage pkg)
    {
        pkg.Write(m_dataRevision);
        pkg.Write(m_prefab);
        pkg.Write(m_owner);
        pkg.Write(Persistent);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        WriteValues(pkg, m_floats, pkg.Write);
        WriteValues(pkg, m_ints, pkg.Write);
        WriteValues(pkg, m_longs, pkg.Write);
        WriteValues(pkg, m_strings, pkg.Write);
        WriteValues(pkg, m_vec3, pkg.Write);
        WriteValues(pkg, m_quats, pkg.Write);
    }

    // Data older than what this ZDO already has is skipped; returns whether it was applied.
    internal bool Deserialize(ZPackage pkg, bool isNew)
    {
        uint revision = pkg.ReadUInt();
        if (!isNew && revision <= m_dataRevision) return false;
        m_dataRevision = revision;
        m_prefab = pkg.ReadInt();
        m_owner = pkg.ReadLong();
        Persistent = pkg.ReadBool();
        InternalSetPosition(pkg.ReadVector3());
        m_rotation = pkg.ReadQuaternion();
        ReadValues(pkg, m_floats, pkg.ReadSingle);
        ReadValues(pkg, m_ints, pkg.ReadInt);
        ReadValues(pkg, m_longs, pkg.ReadLong);
        ReadValues(pkg, m_strings, pkg.ReadString);
        ReadValues(pkg, m_vec3, pkg.ReadVector3);
        ReadValues(pkg, m_quats, pkg.ReadQuaternion);
        return true;
    }

    static void WriteValues<T>(ZPackage pkg, Dictionary<int, T> values, Action<T> write)
    {
        pkg.Write(values.Count);
        foreach (KeyValuePair<int, T> pair in values)
        {
            pkg.Write(pair.Key);
            write(pair.Value);
        }
    }

    static void ReadValues<T>(ZPackage pkg, Dictionary<int, T> values, Func<T> read)
    {
        values.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            int key = pkg.ReadInt();
            values[key] = read();
        }
    }

    public override string ToString() => "ZDO " + m_uid + " prefab " + m_prefab;
}
