// Stand-in for the game's classes: zones, the networked scene that instantiates ZDOs from
// registered prefabs, and the view that links an instance to its ZDO.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public struct SectorIndex
    {
        public int Sector;

        public SectorIndex(int sector) { Sector = sector; }
    }

    public const float ZoneSize = 64f;
    // Zones closer than this to the origin on both axes have a sector slot; others lie outside.
    public const int SectorRange = 256;

    public static ZoneSystem instance;

    // How many zones of the active area Update loads per frame.
    public int m_zonesPerFrame = 25;

    readonly HashSet<Vector2s> m_loadedZones = new HashSet<Vector2s>();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static Vector2s GetZone(Vector3 point) => new Vector2s(Mathf.FloorToInt(point.x / ZoneSize), Mathf.FloorToInt(point.z / ZoneSize));

    public static SectorIndex GetSectorIndex(Vector2s zone)
    {
        if (Math.Abs(zone.x) >= SectorRange || Math.Abs(zone.y) >= SectorRange) return new SectorIndex(0);
        return new SectorIndex((zone.y + SectorRange) * SectorRange * 2 + zone.x + SectorRange + 1);
    }

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
    public bool IsZoneLoaded(Vector2s zone) => m_loadedZones.Contains(zone);

    public bool IsActiveAreaLoaded()
    {
        foreach (Vector2s zone in ActiveZones())
            if (!m_loadedZones.Contains(zone)) return false;
        return true;
    }

    // Loads the active area's zones, nearest ring first, and unloads zones that left it.
    void Update()
    {
        List<Vector2s> wanted = ActiveZones();
        var keep = new HashSet<Vector2s>(wanted);
        m_loadedZones.RemoveWhere(zone => !keep.Contains(zone));
        int budget = m_zonesPerFrame;
        foreach (Vector2s zone in wanted)
        {
            if (budget <= 0) break;
            if (m_loadedZones.Add(zone)) budget--;
        }
    }

    static List<Vector2s> ActiveZones()
    {
        var zones = new List<Vector2s>();
        if (ZNet.instance == null) return zones;
        int near = ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance;
        foreach (Vector3 position in ZNet.instance.GetStreamingPositions())
        {
            Vector2s center = GetZone(position);
            for (int ring = 0; ring <= near; ring++)
                for (int dy = -ring; dy <= ring; dy++)
                    for (int dx = -ring; dx <= ring; dx++)
                    {
                        var zone = new Vector2s(center.x + dx, center.y + dy);
                        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) == ring && !zones.Contains(zone)) zones.Add(zone);
                    }
        }
        return zones;
    }
}

// Prefabs are registered with AddPrefab (kept on inactive GameObjects so they never wake) and
// found by the stable hash of their name. Each Update instantiates the uncreated ZDOs of loaded
// zones in the active area and unloads instances whose ZDO left it.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    int m_namedCount = -1;
    readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public void AddPrefab(GameObject prefab)
    {
        m_prefabs.Add(prefab);
        m_namedCount = -1;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedCount != m_prefabs.Count)
        {
            m_namedPrefabs.Clear();
            foreach (GameObject prefab in m_prefabs)
                if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            m_namedCount = m_prefabs.Count;
        }
        return m_namedPrefabs.TryGetValue(hash, out GameObject found) && found != null ? found : null;
    }

    public bool HasPrefab(int hash) => GetPrefab(hash) != null;

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        zdo.Created = true;
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        // The clone's ZNetView takes this ZDO in its Awake.
        ZNetView.s_initZDO = zdo;
        try
        {
            GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            Vector3 scale = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
            if (scale != Vector3.zero) go.transform.localScale = scale;
            if (!go.activeSelf) go.SetActive(true);
            return go;
        }
        finally
        {
            ZNetView.s_initZDO = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInstance(ZDO zdo, ZNetView nview)
    {
        m_instances[zdo] = nview;
    }

    internal void RemoveInstance(ZNetView view)
    {
        ZDO zdo = view.GetZDO();
        if (zdo != null && m_instances.TryGetValue(zdo, out ZNetView current) && ReferenceEquals(current, view))
            m_instances.Remove(zdo);
    }

    internal void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView view)) return;
        m_instances.Remove(zdo);
        if (view == null) return;
        view.ResetZDO();
        UnityEngine.Object.Destroy(view.gameObject);
    }

    // Destroys the object together with its ZDO.
    public void Destroy(GameObject go)
    {
        ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
        if (view != null && view.GetZDO() != null && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(view.GetZDO());
        if (go != null) UnityEngine.Object.Destroy(go);
    }

    public static bool InActiveArea(Vector2s zone, Vector2s refCenterZone)
    {
        int near = ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance : 2;
        return Math.Abs(zone.x - refCenterZone.x) <= near && Math.Abs(zone.y - refCenterZone.y) <= near;
    }

    public static bool InActiveArea(Vector3 point, Vector3 refPoint) => InActiveArea(ZoneSystem.GetZone(point), ZoneSystem.GetZone(refPoint));

    // Ready once the point's zone is loaded and every ZDO of a known prefab in the loaded zones
    // around it has an instance.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAreaReady(Vector3 point)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        if (ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(zone)) return false;
        if (ZDOMan.instance == null) return true;
        var zdos = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0, false), zdos);
        foreach (ZDO zdo in zdos)
        {
            if (ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(zdo.GetSector())) continue;
            if (HasPrefab(zdo.GetPrefab()) && FindInstance(zdo) == null) return false;
        }
        return true;
    }

    void Update()
    {
        if (ZNet.instance == null || ZDOMan.instance == null) return;
        List<Vector3> positions = ZNet.instance.GetStreamingPositions();
        foreach (KeyValuePair<ZDO, ZNetView> pair in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            if (pair.Value != null && InStreamedArea(pair.Key.GetSector(), positions)) continue;
            m_instances.Remove(pair.Key);
            pair.Key.Created = false;
            if (pair.Value == null) continue;
            pair.Value.ResetZDO();
            UnityEngine.Object.Destroy(pair.Value.gameObject);
        }
        var zdos = new List<ZDO>();
        var near = new SimulationDistance(ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance, 0, false);
        foreach (Vector3 position in positions) ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(position), near, zdos);
        foreach (ZDO zdo in zdos)
        {
            if (zdo.Created || !zdo.IsValid() || !HasPrefab(zdo.GetPrefab())) continue;
            if (ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(zdo.GetSector())) continue;
            CreateObject(zdo);
        }
    }

    static bool InStreamedArea(Vector2s sector, List<Vector3> positions)
    {
        foreach (Vector3 position in positions)
            if (InActiveArea(sector, ZoneSystem.GetZone(position))) return true;
        return false;
    }
}

public class ZNetView : MonoBehaviour
{
    internal static ZDO s_initZDO;

    ZDO m_zdo;

    // A view made outside ZNetScene.CreateObject (a prefab, or a plain AddComponent) has no ZDO.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        // A view that finds no waiting ZDO stays without one in this stub, unlike the game's
        // ZNetView, which then creates a new ZDO for itself at its own position.
        if (s_initZDO == null) return;
        m_zdo = s_initZDO;
        s_initZDO = null;
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ResetZDO() { m_zdo = null; }
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
}
