/*
 * Decides whether a spawned object hierarchy can be flattened into a list of mesh, material and
 * submesh pieces for combined static drawing, and builds that list. Each TryDescribe overload
 * fills in a default (catalog membership as world-building status, wear state 0, fracture state 0)
 * and passes on to TryDescribeSnapshot. That method first scans every component in the hierarchy
 * against an allow list, then requires a ZNetView on the root, then checks each renderer of the
 * chosen wear and fracture snapshot and emits one Part per submesh. A rejection clears the partial
 * list and reports a short reason; success leaves a non-empty list and a null reason.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimInstanceCombiner;

internal static class ExperimentalStaticEligibility
{
    /// <summary>
    /// True only for a non-trigger MeshCollider with no mesh assigned whose root name, without a
    /// trailing "(Clone)", is one of the three stair names; for example
    /// "Morkhalla_Stairs_giant_short_broken1(Clone)" matches.
    /// </summary>
    internal static bool IsEmptyStairCollider(GameObject root, Collider collider)
    {
        var meshCollider = collider as MeshCollider;
        if (meshCollider == null || meshCollider.sharedMesh != null || collider.isTrigger)
        {
            return false;
        }
        var name = root.name;
        // Only one suffix is stripped, so "X(Clone)(Clone)" becomes "X(Clone)" and does not match.
        if (name.EndsWith("(Clone)", System.StringComparison.Ordinal))
        {
            name = name.Substring(0, name.Length - "(Clone)".Length);
        }
        return name == "Morkhalla_Stairs_giant_short"
            || name == "Morkhalla_Stairs_giant_short_broken1"
            || name == "Morkhalla_Stairs_giant_short_broken2";
    }

    internal static bool TryDescribe(GameObject root, out List<Part> parts, out string reason)
    {
        // World-building status comes from catalog membership; wear and fracture both default to 0
        // further down the chain.
        return TryDescribeRegistered(root, WorldBuildingCatalog.Contains(root), out parts, out reason);
    }

    internal static bool TryDescribeRegistered(
        GameObject root,
        bool worldBuilding,
        out List<Part> parts,
        out string reason)
    {
        return TryDescribeState(root, worldBuilding, 0, out parts, out reason);
    }

    internal static bool TryDescribeState(
        GameObject root,
        bool worldBuilding,
        byte wearState,
        out List<Part> parts,
        out string reason)
    {
        return TryDescribeSnapshot(root, worldBuilding, wearState, 0, out parts, out reason);
    }

    internal static bool TryDescribeSnapshot(
        GameObject root,
        bool worldBuilding,
        byte wearState,
        long fractureState,
        out List<Part> parts,
        out string reason)
    {
        // Both out values are assigned before any check, so every return path leaves them set.
        parts = new List<Part>();
        reason = null;
        if (root == null)
        {
            return Reject(parts, "missing-root", out reason);
        }
        var logicalName = root.name.EndsWith("(Clone)", System.StringComparison.Ordinal)
            ? root.name.Substring(0, root.name.Length - "(Clone)".Length)
            : root.name;
        // Mirrored transforms (negative determinant) are tolerated only for these two statue
        // pieces, and only as world buildings; everywhere else the determinant tests below reject
        // them.
        var allowReflection =
            worldBuilding
            && (logicalName == "Morkhalla_StatuePieceHorn2"
                || logicalName == "Morkhalla_StatuePieceHorn2_big");
        // Passing true includes inactive children, so a disabled child with an unlisted component
        // still rejects the object; a null entry is a missing script reference.
        foreach (var component in root.GetComponentsInChildren<Component>(true))
        {
            if (component == null)
            {
                return Reject(parts, "missing-script", out reason);
            }
            // These three types are allowed at any depth; most other exceptions below apply only
            // on the root object.
            if (component is Transform || component is MeshFilter || component is MeshRenderer)
            {
                continue;
            }
            // A ZNetView on a child is not skipped here and falls through to the final rejection.
            if (component is ZNetView && component.gameObject == root)
            {
                continue;
            }
            if (component.gameObject == root
                && component is Piece
                && InstanceCombinerMod.IsExpandedStaticRoot(root))
            {
                continue;
            }
            // ZSyncTransform is only tolerated when the root also carries a Piece and qualifies as
            // an expanded static root.
            if (component.gameObject == root && component is ZSyncTransform
                && root.GetComponent<Piece>() != null
                && InstanceCombinerMod.IsExpandedStaticRoot(root))
            {
                continue;
            }
            if (worldBuilding
                && component.gameObject == root
                && component is MineRock
                && InstanceCombinerMod.IsFracturedBuilding(root))
            {
                continue;
            }
            if (worldBuilding && component.gameObject == root
                && component is RandomSpawn spawn && spawn.m_OffObject == null)
            {
                // Valheim's Awake removes this component from every ordinary world piece.
                // It is only a source-pool marker; no gameplay or visual behavior remains.
                continue;
            }
            if (worldBuilding && component.gameObject == root
                && component is StaticPhysics physics)
            {
                // A StaticPhysics that is not stationary ends the scan at once rather than being
                // skipped.
                if (!InstanceCombinerMod.IsStationaryWorldBuilding(physics))
                {
                    return Reject(parts, "falling-world-building", out reason);
                }
                continue;
            }
            if (worldBuilding
                && component is RandomPieceRotation randomRotation
                && InstanceCombinerMod.IsQualifiedRuinRotation(randomRotation, root))
            {
                // The old quaternion is discarded at Awake.  This suffix is a
                // verified identity/default rotation and matches the prefab root.
                continue;
            }
            // Matched by type and assembly name strings instead of by type, so this check needs no
            // reference to that assembly.
            if (worldBuilding
                && component.GetType().FullName == "SimpleMeshCombine"
                && component.GetType().Assembly.GetName().Name == "assembly_simplemeshcombine")
            {
                // Ordinary building render-batch marker.  It carries settings but
                // does not rewrite geometry, materials or distortion.  Every local
                // renderer and mesh is still validated before owning visuals.
                continue;
            }
            if (worldBuilding && component is LODGroup)
            {
                continue;
            }
            if (worldBuilding && component.gameObject == root
                && component is WearNTear or Destructible or DropOnDestroyed)
            {
                // Valheim may disable render components after fire or destruction.
                // A fractured snapshot owns those disabled renderers with its
                // clone; the prefab/root destruction components remain inert.
                continue;
            }
            // Collider order matters: empty-stair skip, then trigger, physics material, shear, and
            // mesh presence; an empty trigger mesh still fails as "trigger" because
            // IsEmptyStairCollider refuses triggers.
            if (component is BoxCollider or SphereCollider or CapsuleCollider or MeshCollider)
            {
                var collider = (Collider)component;
                if (worldBuilding && IsEmptyStairCollider(root, collider))
                {
                    // This three-piece stair family has missing MeshCollider assets.
                    // Valheim ignores them and keeps platform/solid children.
                    continue;
                }
                if (collider.isTrigger)
                {
                    return Reject(parts, "trigger", out reason);
                }
                if (!InstanceCombinerMod.IsDefaultStaticPhysicsMaterial(collider.sharedMaterial))
                {
                    return Reject(parts, "custom-physics-material", out reason);
                }
                // The collider's full world matrix is checked, so shear from any ancestor counts,
                // not just the collider's own transform.
                if (!Orthogonal(collider.transform.localToWorldMatrix,
                    allowReflection))
                {
                    return Reject(parts, "sheared-collider", out reason);
                }
                // World-building colliders may use non-readable meshes; other objects need
                // readable ones, and a missing mesh always rejects.
                if (collider is MeshCollider meshCollider
                    && (meshCollider.sharedMesh == null
                        || (!worldBuilding && !meshCollider.sharedMesh.isReadable)))
                {
                    return Reject(parts, "unreadable-collision", out reason);
                }
                continue;
            }
            if (component is RandomSpawn rejectedSpawn)
            {
                // Gives a detailed reason for a RandomSpawn not skipped above, e.g. a child with
                // no off object yields "component:RandomSpawn; node=Foo; root=False; off=none".
                return Reject(parts, "component:RandomSpawn; node="
                    + component.name + "; root="
                    + (component.gameObject == root).ToString()
                    + "; off="
                    + (rejectedSpawn.m_OffObject != null
                        ? rejectedSpawn.m_OffObject.name
                        : "none"),
                    out reason);
            }
            // Any component not allowed above stops the scan with its full type name as the
            // reason.
            return Reject(parts, "component:" + component.GetType().FullName, out reason);
        }
        // Checked after the scan, so a disallowed component's reason takes precedence over this
        // one.
        if (root.GetComponent<ZNetView>() == null)
        {
            return Reject(parts, "no-network-root", out reason);
        }
        // Renderers come from the snapshot for the given wear and fracture state, not from a plain
        // hierarchy walk.
        foreach (var filter in InstanceCombinerMod.ExpandedStaticVisualsSnapshot(
            root.transform,
            wearState,
            fractureState))
        {
            var source = filter.GetComponent<MeshRenderer>();
            // Layer 0 always passes, layer 10 only for world buildings and layer 15 only for
            // fractured buildings; lightmap indices 0 through 65533 reject while -1 and 65534 or
            // higher pass; shadow mode must end up Off or On.
            if ((source.gameObject.layer != 0
                    && !(worldBuilding && source.gameObject.layer == 10)
                    && !(InstanceCombinerMod.IsFracturedBuilding(root)
                        && source.gameObject.layer == 15))
                || source.renderingLayerMask != 1u
                || (source.lightmapIndex >= 0 && source.lightmapIndex < 65534)
                || source.additionalVertexStreams != null
                || source.HasPropertyBlock() || source.forceRenderingOff
                || !source.receiveShadows || source.shadowCastingMode == ShadowCastingMode.ShadowsOnly
                || source.shadowCastingMode == ShadowCastingMode.TwoSided)
            {
                return Reject(parts, "per-renderer-state", out reason);
            }
            var meshFilter = source.GetComponent<MeshFilter>();
            var mesh = meshFilter != null ? meshFilter.sharedMesh : null;
            var materials = source.sharedMaterials;
            // One material per submesh is required so that material index and submesh index pair
            // up in the loop below.
            if (mesh == null || (!worldBuilding && !mesh.isReadable) || mesh.vertexCount == 0
                || mesh.subMeshCount != materials.Length)
            {
                return Reject(parts, "incomplete-geometry", out reason);
            }
            var worldMatrix = source.localToWorldMatrix;
            // Because && binds tighter than ?:, the absolute determinant is used only when both
            // flags hold; e.g. scale (-1,1,1) gives -1, rejected normally but passing as 1 for the
            // horn pieces.
            if (!Finite(worldMatrix)
                || (worldBuilding && allowReflection
                    ? Mathf.Abs(worldMatrix.determinant)
                    : worldMatrix.determinant) <= 0.000001f)
            {
                return Reject(parts, "unsupported-transform", out reason);
            }
            // Reflected horn pieces must also be free of shear, not just non-degenerate.
            if (allowReflection && !Orthogonal(worldMatrix, true))
            {
                return Reject(parts, "sheared-gpu-shadow", out reason);
            }
            // A non-readable mesh also requires an unsheared world matrix.
            if (!mesh.isReadable && !Orthogonal(worldMatrix, allowReflection))
            {
                return Reject(parts, "sheared-gpu-shadow", out reason);
            }
            for (var submesh = 0; submesh < materials.Length; submesh++)
            {
                var material = materials[submesh];
                if (material == null || material.shader == null
                    || mesh.GetTopology(submesh) != MeshTopology.Triangles
                    || mesh.GetIndexCount(submesh) == 0)
                {
                    return Reject(parts, "unsupported-material-or-topology", out reason);
                }
                var shaderName = material.shader.name;
                // Four shaders qualify for any object; three more qualify only for world
                // buildings.
                if (shaderName != "Standard" && shaderName != "Custom/Piece"
                    && shaderName != "Custom/StaticRock" && shaderName != "Custom/Trilinearmap")
                {
                    if (!worldBuilding
                        || (shaderName != "Custom/Vegetation" && shaderName != "Custom/Creature"
                            && shaderName != "Standard TwoSided"))
                    {
                        return Reject(parts, "unqualified-shader:" + shaderName, out reason);
                    }
                }
                // These three world-building shaders need an unsheared, unreflected matrix, since
                // Orthogonal is called without allowing reflection; a mirrored horn piece using
                // them rejects.
                if (worldBuilding
                    && (shaderName == "Custom/Vegetation" || shaderName == "Custom/Creature"
                        || shaderName == "Standard TwoSided")
                    && !Orthogonal(worldMatrix))
                {
                    return Reject(parts, "sheared-source-shadow", out reason);
                }
                // One Part per submesh, each keeping both its world matrix and its matrix relative
                // to the root.
                parts.Add(new Part
                {
                    Source = source.transform,
                    Mesh = mesh,
                    Material = material,
                    Submesh = submesh,
                    WorldMatrix = worldMatrix,
                    LocalMatrix = RelativeMatrix(source.transform, root.transform),
                    Shadows = source.shadowCastingMode
                });
            }
        }
        // A hierarchy that passes every check but yields no submesh still fails.
        return parts.Count > 0 ? true : Reject(parts, "no-visible-geometry", out reason);
    }

    internal static bool VisibleBranch(Transform child, Transform root)
    {
        // Walks from the child up to, but not including, the root; the root's own active flag is
        // never read, and if root is not an ancestor the walk runs to the top of the scene.
        for (var t = child; t != null && t != root; t = t.parent)
        {
            if (!t.gameObject.activeSelf)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Builds the child-to-root matrix by prepending each ancestor's TRS; e.g. a child at local
    /// (1,0,0) under a parent scaled 2 maps its origin to (2,0,0) in root space.
    /// </summary>
    internal static Matrix4x4 RelativeMatrix(Transform child, Transform root)
    {
        var result = Matrix4x4.identity;
        for (var t = child; t != null && t != root; t = t.parent)
        {
            result = Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale) * result;
        }
        return result;
    }

    private static bool Finite(Matrix4x4 matrix)
    {
        // Reads all 16 elements through the flat indexer.
        for (var i = 0; i < 16; i++)
        {
            if (float.IsNaN(matrix[i]) || float.IsInfinity(matrix[i]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Passes only finite, non-degenerate matrices whose first three columns are pairwise
    /// perpendicular within 0.0001 after normalizing; unequal axis scales pass, shear fails:
    /// columns (1,0,0) and (0.5,1,0) have a normalized dot of about 0.447.
    /// </summary>
    private static bool Orthogonal(Matrix4x4 m, bool allowReflection = false)
    {
        if (!Finite(m)
            || (allowReflection ? Mathf.Abs(m.determinant) : m.determinant) <= 0.000001f)
        {
            return false;
        }
        var x = (Vector3)m.GetColumn(0);
        var y = (Vector3)m.GetColumn(1);
        var z = (Vector3)m.GetColumn(2);
        return Mathf.Abs(Vector3.Dot(x.normalized, y.normalized)) < 0.0001f
            && Mathf.Abs(Vector3.Dot(x.normalized, z.normalized)) < 0.0001f
            && Mathf.Abs(Vector3.Dot(y.normalized, z.normalized)) < 0.0001f;
    }

    /// <summary>
    /// Clearing here means a caller never sees a partial list; returning false lets call sites
    /// return this directly.
    /// </summary>
    private static bool Reject(List<Part> parts, string value, out string reason)
    {
        parts.Clear();
        reason = value;
        return false;
    }

    /// <summary>
    /// One submesh of one mesh drawn with one material, as collected by TryDescribeSnapshot.
    /// </summary>
    internal sealed class Part
    {
        internal Mesh Mesh;
        internal Transform Source;
        internal Material Material;
        internal int Submesh;
        /// <summary>
        /// Captured when the object is described; later movement of the source does not update it.
        /// </summary>
        internal Matrix4x4 WorldMatrix;
        internal Matrix4x4 LocalMatrix;
        /// <summary>
        /// Copied from the renderer; the per-renderer check limits it to Off or On.
        /// </summary>
        internal ShadowCastingMode Shadows;
    }
}
