// Stand-in for the game's classes: building pieces and their wear and support, plants and vines,
// falling static objects, random piece rotation and plain marker components.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class GameLayers
{
    // Layer 0 (default), 10 (pieces) and 15 (static solids).
    public const int Solid = (1 << 0) | (1 << 10) | (1 << 15);
    // The piece layer alone: what plants and vines attach to.
    public const int Piece = 1 << 10;
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public int m_comfort;
    public GameObject m_comfortObject;
    public bool m_noVines;
}

// Support flows through touching colliders: a piece touching a collider that is not part of
// another piece (ground, static objects, merged geometry) is fully supported; otherwise it takes
// the best support of the pieces it touches less its material's loss. Without support, health
// stored in the ZDO wears away and the piece is destroyed at zero.
public class WearNTear : MonoBehaviour
{
    public enum MaterialType
    {
        Wood = 0,
        Stone = 1,
        Iron = 2,
        HardWood = 3,
        Marble = 4,
        Ashstone = 5
    }

    public MaterialType m_materialType;
    public float m_health = 100f;
    public bool m_noSupportWear = true;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public bool m_haveRoof;

    static readonly int s_supportMask = GameLayers.Solid;
    float m_support;
    float m_roofCheckOffset = 0.5f;
    Collider[] m_colliders;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_support = MaxSupport();
    }

    void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateSupport();
        UpdateWear(Time.deltaTime);
    }

    float MaxSupport()
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: return 1000f;
            case MaterialType.Iron: return 1500f;
            case MaterialType.HardWood: return 140f;
            case MaterialType.Marble: return 1500f;
            case MaterialType.Ashstone: return 2000f;
            default: return 100f;
        }
    }

    float SupportLoss() => MaxSupport() / 7f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool HaveSupport() => m_support > 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void ClearCachedSupport()
    {
        m_colliders = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateSupport()
    {
        if (m_colliders == null) m_colliders = GetComponentsInChildren<Collider>(true);
        float best = 0f;
        foreach (Collider own in m_colliders)
        {
            if (own == null || !own.enabled || own.isTrigger) continue;
            Bounds bounds = own.bounds;
            foreach (Collider other in Physics.OverlapBox(bounds.center, bounds.extents + new Vector3(0.05f, 0.05f, 0.05f), Quaternion.identity, s_supportMask))
            {
                if (other.isTrigger || other.transform.IsChildOf(transform)) continue;
                WearNTear piece = other.GetComponentInParent<WearNTear>();
                if (piece == null) best = MaxSupport();
                else if (piece.transform.position.y <= transform.position.y + 0.1f) best = Mathf.Max(best, piece.m_support - SupportLoss());
            }
        }
        m_support = best;
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_support, m_support);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateWear(float time)
    {
        m_haveRoof = HaveRoof();
        if (!m_noSupportWear || HaveSupport() || m_nview == null || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, m_health) - m_health * time;
        zdo.Set(ZDOVars.s_health, health);
        if (health <= 0f && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }

    // A roof is any solid collider of another object straight above the check point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool HaveRoof()
    {
        Vector3 origin = transform.position + Vector3.up * m_roofCheckOffset;
        foreach (Collider other in Physics.OverlapBox(origin + Vector3.up * 50f, new Vector3(0.05f, 50f, 0.05f), Quaternion.identity, s_supportMask))
            if (!other.isTrigger && !other.transform.IsChildOf(transform)) return true;
        return false;
    }
}

public class Plant : MonoBehaviour
{
    public float m_attachDistance;
    public bool m_attached = true;

    static int m_pieceMask = GameLayers.Piece;
    ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); }

    void Update()
    {
        if (m_nview == null || m_nview.IsOwner()) SUpdate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void SUpdate()
    {
        m_attached = m_attachDistance <= 0f || GetClosestAttachObject() != null;
    }

    public Collider GetClosestAttachObject() => GetClosestAttachObject(transform.position);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Collider GetClosestAttachObject(Vector3 from)
    {
        Collider closest = null;
        float best = float.MaxValue;
        foreach (Collider other in Physics.OverlapSphere(from, m_attachDistance, m_pieceMask))
        {
            if (other.isTrigger || other.transform.IsChildOf(transform)) continue;
            float distance = (other.ClosestPoint(from) - from).sqrMagnitude;
            if (distance < best)
            {
                best = distance;
                closest = other;
            }
        }
        return closest;
    }
}

// The support sensor is the first trigger BoxCollider in the vine's hierarchy.
public class Vine : MonoBehaviour
{
    public bool m_supported = true;
    public float m_growTime;

    static int s_pieceMask = GameLayers.Piece;
    BoxCollider m_supportCollider;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        foreach (BoxCollider box in GetComponentsInChildren<BoxCollider>(true))
            if (box.isTrigger)
            {
                m_supportCollider = box;
                break;
            }
    }

    void Update()
    {
        if (m_nview != null && !m_nview.IsOwner()) return;
        CheckSupport();
        if (UpdateGrow()) m_growTime += Time.deltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool IsSupported()
    {
        if (m_supportCollider == null) return true;
        Vector3 center = transform.TransformPoint(m_supportCollider.center);
        foreach (Collider other in Physics.OverlapBox(center, m_supportCollider.size * 0.5f, m_supportCollider.transform.rotation, s_pieceMask))
            if (!other.isTrigger && !other.transform.IsChildOf(transform)) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void CheckSupport()
    {
        m_supported = IsSupported();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool UpdateGrow()
    {
        return m_supported;
    }
}

// Falls while nothing solid is below it; y = 0 counts as ground.
public class StaticPhysics : MonoBehaviour
{
    public float m_fallSpeed = 5f;

    bool m_falling;

    void FixedUpdate()
    {
        SUpdate();
        FallUpdate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void SUpdate()
    {
        if (!m_falling) m_falling = !HaveGround();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FallUpdate()
    {
        if (!m_falling) return;
        transform.position += Vector3.down * (m_fallSpeed * Time.fixedDeltaTime);
        if (HaveGround()) m_falling = false;
    }

    bool HaveGround()
    {
        if (transform.position.y <= 0f) return true;
        foreach (Collider other in Physics.OverlapBox(transform.position + Vector3.down * 0.1f, new Vector3(0.1f, 0.1f, 0.1f), Quaternion.identity, GameLayers.Solid))
            if (!other.isTrigger && !other.transform.IsChildOf(transform)) return true;
        return false;
    }
}

// Turns the piece in steps about the chosen axes; the turn is seeded by where the piece stands, so
// a piece placed at the same spot always shows the same turn.
public class RandomPieceRotation : MonoBehaviour
{
    public bool m_rotateX;
    public bool m_rotateY;
    public bool m_rotateZ;
    public int m_stepsX = 4;
    public int m_stepsY = 4;
    public int m_stepsZ = 4;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        Random.State state = Random.state;
        Vector3 p = transform.position;
        Random.InitState((int)p.x * (int)(p.y * 10f) * (int)(p.z * 100f));
        float x = m_rotateX ? Random.Range(0, Mathf.Max(1, m_stepsX)) * 360f / Mathf.Max(1, m_stepsX) : 0f;
        float y = m_rotateY ? Random.Range(0, Mathf.Max(1, m_stepsY)) * 360f / Mathf.Max(1, m_stepsY) : 0f;
        float z = m_rotateZ ? Random.Range(0, Mathf.Max(1, m_stepsZ)) * 360f / Mathf.Max(1, m_stepsZ) : 0f;
        Random.state = state;
        transform.localRotation = Quaternion.Euler(x, y, z);
    }
}

public class MineRock : MonoBehaviour
{
    public float m_health = 100f;
    public GameObject m_areaRoot;
    public GameObject m_baseModel;
}

public class RandomSpawn : MonoBehaviour
{
    public GameObject m_OffObject;
}

public class Destructible : MonoBehaviour
{
}

public class DropOnDestroyed : MonoBehaviour
{
}

public class Aoe : MonoBehaviour
{
}

public class AutoJumpLedge : MonoBehaviour
{
}
