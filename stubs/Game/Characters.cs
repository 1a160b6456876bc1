// Stand-in for the game's classes: characters and the local player, AI, spawners, carts, ships,
// synced bodies, comfort, effects and navigation. The game ticks these itself, so each calls its
// own update methods from FixedUpdate (or Update) when this peer owns it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

public class Character : MonoBehaviour
{
    public bool m_dead;

    protected ZNetView m_nview;
    protected Rigidbody m_body;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }

    protected virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || m_nview.IsOwner()) CustomFixedUpdate(Time.fixedDeltaTime);
    }

    public bool IsDead() => m_dead;

    // Moves the character by its body's velocity.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        // This stub only moves the transform by the body's velocity. The game's character update
        // also handles walking, gravity and ground contact.
        if (m_body != null && !m_body.isKinematic) transform.position += m_body.linearVelocity * fixedDeltaTime;
    }
}

public class Humanoid : Character
{
}

// OnSpawned makes the player the local player. A teleport moves the player after two seconds and
// ends once the destination area is ready.
public class Player : Humanoid
{
    public static Player m_localPlayer;

    public bool m_debugFly;

    bool m_teleporting;
    float m_teleportTimer;
    Vector3 m_teleportTargetPos;
    Quaternion m_teleportTargetRot;
    bool m_distantTeleport;

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        UpdateTeleport(Time.fixedDeltaTime);
    }

    void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        m_localPlayer = this;
    }

    public bool IsDebugFlying() => m_debugFly;
    public bool IsTeleporting() => m_teleporting;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        m_distantTeleport = distantTeleport;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer < 2f) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        if (!m_distantTeleport || ZNetScene.instance == null || ZNetScene.instance.IsAreaReady(m_teleportTargetPos))
            m_teleporting = false;
    }
}

public class BaseAI : MonoBehaviour
{
    ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); }

    void FixedUpdate() { UpdateAI(Time.fixedDeltaTime); }

    // Returns whether this peer ran the AI.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateAI(float dt)
    {
        // This stub runs no AI and only reports whether this peer may run it. The game's UpdateAI
        // also drives the creature's behaviour.
        return m_nview == null || (m_nview.IsValid() && m_nview.IsOwner());
    }
}

// Each spawner ticks while this peer owns it and the local player is within its trigger
// distance, and spawns one creature once its own check lets it.
public abstract class CreatureSpawnerBase : MonoBehaviour
{
    public float m_triggerDistance = 10f;

    ZNetView m_nview;
    ZNetView m_spawned;

    void Awake() { m_nview = GetComponent<ZNetView>(); }

    void Update()
    {
        if (m_spawned != null || (m_nview != null && !m_nview.IsOwner()) || Player.m_localPlayer == null ||
            (Player.m_localPlayer.transform.position - transform.position).sqrMagnitude > m_triggerDistance * m_triggerDistance) return;
        m_spawned = TrySpawn();
    }

    protected abstract ZNetView TrySpawn();

    // Creates a ZDO for the registered prefab at the point and instantiates it.
    protected static ZNetView SpawnAt(GameObject prefab, Vector3 point)
    {
        if (prefab == null || ZDOMan.instance == null || ZNetScene.instance == null) return null;
        ZDO zdo = ZDOMan.instance.CreateNewZDO(point, prefab.name.GetStableHashCode());
        GameObject go = ZNetScene.instance.CreateObject(zdo);
        return go != null ? go.GetComponent<ZNetView>() : null;
    }
}

public class SpawnArea : CreatureSpawnerBase
{
    public float m_spawnRadius = 2f;
    public GameObject m_prefab;

    protected override ZNetView TrySpawn() => FindSpawnPoint(m_prefab, out Vector3 point) ? SpawnAt(m_prefab, point) : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindSpawnPoint(GameObject prefab, out Vector3 point)
    {
        // This stub ignores m_spawnRadius and always uses the spawner's own position, succeeding
        // for any non-null prefab. The game's FindSpawnPoint looks for a suitable spot within the
        // spawn radius and can fail.
        point = transform.position;
        return prefab != null;
    }
}

public class CreatureSpawner : CreatureSpawnerBase
{
    public GameObject m_creaturePrefab;

    protected override ZNetView TrySpawn() => Spawn();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZNetView Spawn() => SpawnAt(m_creaturePrefab, transform.position);
}

public class SpawnSystem : CreatureSpawnerBase
{
    public class SpawnData
    {
        public GameObject m_prefab;
    }

    public GameObject m_prefab;

    protected override ZNetView TrySpawn()
    {
        Vector3 point = transform.position;
        return IsSpawnPointGood(new SpawnData { m_prefab = m_prefab }, ref point) ? SpawnAt(m_prefab, point) : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        // This stub never checks or changes the point, so any spawn with a prefab passes. The
        // game's IsSpawnPointGood tests the spot and can reject it.
        return spawn != null && spawn.m_prefab != null;
    }
}

public class Vagon : MonoBehaviour
{
    ZNetView m_nview;
    Rigidbody m_body;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        // This stub only caches the view and the body here. The game's cart does further setup in
        // Awake.
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }
}

// A body its owner moves each fixed frame.
public abstract class OwnedBody : MonoBehaviour
{
    protected ZNetView m_nview;
    protected Rigidbody m_body;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }

    void FixedUpdate()
    {
        if (m_nview == null || m_nview.IsOwner()) CustomFixedUpdate(Time.fixedDeltaTime);
    }

    public abstract void CustomFixedUpdate(float fixedDeltaTime);
}

// Pushes the body up while it is below the water level.
public class Floating : OwnedBody
{
    public float m_waterLevel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_body == null || m_body.isKinematic || transform.position.y >= m_waterLevel) return;
        Vector3 velocity = m_body.linearVelocity;
        m_body.linearVelocity = new Vector3(velocity.x, Mathf.Max(velocity.y, 1f), velocity.z);
    }
}

// Moves by its body's velocity and damps both velocities.
public class Ship : OwnedBody
{
    public float m_damping = 0.5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_body == null || m_body.isKinematic) return;
        transform.position += m_body.linearVelocity * fixedDeltaTime;
        float keep = Mathf.Max(0f, 1f - m_damping * fixedDeltaTime);
        m_body.linearVelocity = m_body.linearVelocity * keep;
        m_body.angularVelocity = m_body.angularVelocity * keep;
    }
}

// The owner writes the transform into the ZDO (clamping its body's velocities first); other
// peers take the transform from the ZDO.
public class ZSyncTransform : MonoBehaviour
{
    const float MaxVelocity = 100f;
    const float MaxAngularVelocity = 50f;
    static readonly int s_velHash = "vel".GetStableHashCode();

    ZNetView m_nview;
    Rigidbody m_body;
    bool m_isKinematicBody;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_isKinematicBody = m_body != null && m_body.isKinematic;
    }

    void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) OwnerSync();
        else ClientSync(Time.fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OwnerSync()
    {
        ZDO zdo = m_nview.GetZDO();
        if (m_body != null && !m_isKinematicBody)
        {
            if (m_body.linearVelocity.magnitude > MaxVelocity) m_body.linearVelocity = m_body.linearVelocity.normalized * MaxVelocity;
            if (m_body.angularVelocity.magnitude > MaxAngularVelocity) m_body.angularVelocity = m_body.angularVelocity.normalized * MaxAngularVelocity;
            zdo.Set(s_velHash, m_body.linearVelocity);
        }
        zdo.SetPosition(transform.position);
        zdo.SetRotation(transform.rotation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void ClientSync(float dt)
    {
        ZDO zdo = m_nview.GetZDO();
        transform.position = zdo.GetPosition();
        transform.rotation = zdo.GetRotation();
    }
}

public class SE_Rested
{
    // Pieces with comfort within 10 m of the point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<Piece> GetNearbyComfortPieces(Vector3 point)
    {
        var pieces = new List<Piece>();
        foreach (Piece piece in Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
            if (piece.m_comfort > 0 && (piece.transform.position - point).sqrMagnitude < 100f) pieces.Add(piece);
        return pieces;
    }
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null)
    {
        var created = new List<GameObject>();
        foreach (GameObject prefab in m_effectPrefabs)
        {
            if (prefab == null) continue;
            GameObject go = Object.Instantiate(prefab, basePos, baseRot, baseParent);
            if (!go.activeSelf) go.SetActive(true);
            created.Add(go);
        }
        return created.ToArray();
    }
}

// Ground is the top of each solid collider in a vertical column through the point; an edge is
// connected by clearing its links and placing one at each ground hit every metre along it. Each
// second the edge through the local player is connected anew.
public class Pathfinding : MonoBehaviour
{
    public static Pathfinding instance;

    public readonly List<KeyValuePair<Vector3, NavMeshLinkInstance>> m_playerEdgeLinks = new List<KeyValuePair<Vector3, NavMeshLinkInstance>>();

    float m_nextEdgeUpdate;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        if (Player.m_localPlayer == null || Time.time < m_nextEdgeUpdate) return;
        m_nextEdgeUpdate = Time.time + 1f;
        Vector3 p = Player.m_localPlayer.transform.position;
        ConnectAlongEdge(m_playerEdgeLinks, p - Vector3.right, p + Vector3.right);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindGround(Vector3 p, List<Vector3> hits)
    {
        foreach (Collider collider in Physics.OverlapBox(p, new Vector3(0.05f, 100f, 0.05f), Quaternion.identity, GameLayers.Solid))
            if (!collider.isTrigger) hits.Add(new Vector3(p.x, collider.bounds.max.y, p.z));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConnectAlongEdge(List<KeyValuePair<Vector3, NavMeshLinkInstance>> links, Vector3 p0, Vector3 p1)
    {
        ClearLinks(links);
        var hits = new List<Vector3>();
        int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(p0, p1)));
        for (int i = 0; i <= steps; i++)
        {
            hits.Clear();
            FindGround(Vector3.Lerp(p0, p1, i / (float)steps), hits);
            foreach (Vector3 hit in hits) links.Add(new KeyValuePair<Vector3, NavMeshLinkInstance>(hit, new NavMeshLinkInstance()));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearLinks(List<KeyValuePair<Vector3, NavMeshLinkInstance>> links)
    {
        foreach (KeyValuePair<Vector3, NavMeshLinkInstance> link in links) NavMesh.RemoveLink(link.Value);
        links.Clear();
    }
}
