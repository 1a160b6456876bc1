/*
 * Harmony patches and small state holders that let combined ("baked") objects replace their
 * originals without breaking the game's own systems. When a baked object's cell has a ready GPU
 * cache and is not visually suppressed, the original renderers are hidden at creation and when the
 * instance is added. Wear and support updates, plant and vine growth, and roof checks wait on or
 * fall back to baked data while it is still loading. Navigation hits and links near baked or
 * restore-support cells are cleaned up, and on multiplayer guests restored ZDO sectors are
 * repaired after moves and received packets. Most patches leave vanilla behaviour unchanged while
 * Instance is null, and ZoneBodyGuard prepares exact collision ahead of moving bodies on dedicated
 * servers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        private static partial class HideBakedObjectAtCreationPatch
        {
            /// <summary>
            /// If TryUnloadRemoteOriginalAtCreation returns true, nothing else runs; otherwise the
            /// created object is hidden only when its ZDO carries the baked flag, its cell's GPU
            /// cache is ready, and that cell is not visually suppressed.
            /// </summary>
            private static void Postfix(ZDO zdo, GameObject __result)
            {
                if (Instance != null &&
                    Instance.TryUnloadRemoteOriginalAtCreation(zdo, __result))
                    return;

                if (Instance == null ||
                    zdo == null ||
                    __result == null ||
                    !zdo.GetBool(BakedKey, false))
                    return;

                // A ZDO without the cell keys yields (int.MinValue, int.MinValue), so it is hidden
                // only if that exact cell is in gpuCacheReadyCells.
                Vector2Int cell = new Vector2Int(
                    zdo.GetInt(CellXKey, int.MinValue),
                    zdo.GetInt(CellZKey, int.MinValue));

                // Both checks must pass; a suppressed cell keeps its originals visible even when
                // its cache is ready.
                if (!Instance.gpuCacheReadyCells.Contains(cell) ||
                    Instance.suppressedVisualCells.Contains(cell))
                    return;

                // Renderers are hidden through the ZNetView, so a created object without one stays
                // visible.
                ZNetView view = __result.GetComponent<ZNetView>();
                if (view != null)
                    Instance.HideOriginalRenderers(view);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "IsAreaReady")]
        private static class RemoteAreaReadyPatch
        {
            /// <summary>
            /// This only raises a false result to true and never lowers a true one; vanilla
            /// readiness always wins when it already succeeded.
            /// </summary>
            private static void Postfix(Vector3 point, ref bool __result)
            {
                if (!__result &&
                    Instance != null &&
                    Instance.IsRemoteAreaReadyIgnoringSuppressed(point))
                    __result = true;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "AddInstance")]
        private static class HideBakedObjectAtAddInstancePatch
        {
            /// <summary>
            /// ObserveRestoreSupportView is called before any filtering, so it sees every added
            /// instance, including non-baked ones and calls with null arguments. The hiding rule
            /// that follows matches the creation postfix.
            /// </summary>
            private static void Postfix(ZDO zdo, ZNetView nview)
            {
                Instance?.ObserveRestoreSupportView(zdo, nview);
                if (Instance == null ||
                    zdo == null ||
                    nview == null ||
                    !zdo.GetBool(BakedKey, false))
                    return;

                Vector2Int cell = new Vector2Int(
                    zdo.GetInt(CellXKey, int.MinValue),
                    zdo.GetInt(CellZKey, int.MinValue));
                if (Instance.gpuCacheReadyCells.Contains(cell) &&
                    !Instance.suppressedVisualCells.Contains(cell))
                    Instance.HideOriginalRenderers(nview);
            }
        }

        [HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
        private static class WearNTearSupportPatch
        {
            /// <summary>
            /// The support value read before vanilla runs goes to the Postfix through __state, or
            /// -1 when the mod or WearSupportField is missing. Returning false skips vanilla
            /// UpdateSupport while any blocker holds: a global block, a restore-support block, a
            /// zone transition within 2 units, or pending dependent collision.
            /// </summary>
            private static bool Prefix(WearNTear __instance, out float __state)
            {
                __state = Instance != null && WearSupportField != null
                    ? ReadWearSupport(__instance)
                    : -1f;
                return Instance == null ||
                    (!Instance.ShouldBlockSupportUpdate() &&
                     !Instance.IsRestoreSupportBlocked(__instance) &&
                     !Instance.IsZoneTransitionNear(__instance.transform.position, 2f) &&
                     !Instance.DependentCollisionPending(__instance));
            }

            /// <summary>
            /// Harmony runs this Postfix even when the Prefix skipped the original. The repair
            /// comes first, and then PreserveDependentSupport receives the value captured before
            /// the update.
            /// </summary>
            private static void Postfix(WearNTear __instance, float __state)
            {
                if (Instance != null)
                {
                    Instance.RepairDependentSupport(__instance);
                    Instance.PreserveDependentSupport(__instance, __state);
                }
            }
        }

        [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
        private static class WearNTearWearPatch
        {
            /// <summary>
            /// Uses the same gates as the support Prefix plus WearDataPending; wear is simply
            /// skipped rather than preserved, so no state is captured.
            /// </summary>
            private static bool Prefix(WearNTear __instance)
            {
                return Instance == null ||
                    (!Instance.ShouldBlockSupportUpdate() &&
                     !Instance.IsRestoreSupportBlocked(__instance) &&
                     !Instance.IsZoneTransitionNear(__instance.transform.position, 2f) &&
                     !Instance.DependentCollisionPending(__instance) &&
                     !Instance.WearDataPending(__instance));
            }
        }

        [HarmonyPatch(typeof(ZNet), "SaveWorld")]
        private static class ZNetSaveWorldPatch
        {
            /// <summary>
            /// BeforeVanillaWorldSave runs before the body of vanilla SaveWorld.
            /// </summary>
            private static void Prefix()
            {
                if (Instance != null)
                    Instance.BeforeVanillaWorldSave();
            }
        }

        private sealed class DedicatedBakeTarget
        {
            public long userId;
            public uint id;
            public int prefabHash;
            public Vector3 position;
        }
        private sealed class RemoteVisualHandoff
        {
            public ZDOID id;
            public MeshRenderer[] allRenderers;
            public List<MeshRenderer> enabledRenderers;
            public LODGroup[] allLodGroups;
            public List<LODGroup> enabledLodGroups;
        }
        private sealed class RemoteProvisionalVisualPublication
        {
            public GameObject root;
            public List<GpuDrawGroup> groups;
            public List<RemoteVisualHandoff> originals;
            public int queuedFrame;
        }
        /// <summary>
        /// total is the expected record count for the cell, and records collects what has arrived
        /// so far.
        /// </summary>
        private sealed class IncomingRecordTransfer
        {
            public Vector2Int cell;
            public string cacheId;
            public int total;
            public readonly List<BakedRecord> records = new List<BakedRecord>();
        }
        private sealed class RemoteCellManifest
        {
            public Vector2Int cell;
            public string cacheId;
            public int recordCount;
            public ulong fingerprint;
        }
        /// <summary>
        /// received counts bytes taken in so far, set against the expected length and the sha256
        /// value.
        /// </summary>
        private sealed class IncomingFile
        {
            public string name;
            public long length;
            public string sha256;
            public long received;
        }
        /// <summary>
        /// Files are keyed case-insensitively, so two names that differ only by letter case refer
        /// to the same entry.
        /// </summary>
        private sealed class IncomingCellTransfer
        {
            public Vector2Int cell;
            public string cacheId;
            public float lastActivity;
            public readonly Dictionary<string, IncomingFile> files =
                new Dictionary<string, IncomingFile>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Holds both the new root and groups and the previous ones, along with the frame and time
        /// at which the handoff was queued.
        /// </summary>
        private sealed class RemoteFinalVisualHandoff
        {
            public GameObject root;
            public List<GpuDrawGroup> groups;
            public GameObject previousRoot;
            public List<GpuDrawGroup> previousGroups;
            public int queuedFrame;
            public float queuedTime;
        }

        [HarmonyPatch(typeof(Pathfinding), "FindGround")]
        private static class NavigationDuplicatePatch
        {
            /// <summary>
            /// Records how many hits existed before FindGround, so the Postfix can tell which
            /// entries this call appended.
            /// </summary>
            private static void Prefix(List<Vector3> hits, out int __state)
            {
                __state = hits.Count;
            }
            private static void Postfix(Vector3 p, List<Vector3> hits, int __state)
            {
                InstanceCombinerMod mod = Instance;
                // Acts only when the call added at least two hits; for example __state 3 and Count
                // 4 means one new hit, so nothing is done. Otherwise the 3x3 block of cells around
                // p is scanned, and the first cell with records or restore support triggers
                // deduplication starting at index __state.
                if (mod == null || hits.Count - __state < 2)
                    return;
                Vector2Int origin = GetCell(p);
                for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    Vector2Int cell = origin + new Vector2Int(dx, dz);
                    if (mod.records.ContainsKey(cell) ||
                        mod.restoreSupportCells.ContainsKey(cell))
                    {
                        mod.RemoveDuplicateNavigationPoints(hits, __state);
                        return;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Pathfinding), "ConnectAlongEdge")]
        private static class NavigationReplacementScopePatch
        {
            /// <summary>
            /// __state is true only when Add returns true for this list, so if a list is already
            /// marked, the marker stays until the call that added it finishes.
            /// </summary>
            private static void Prefix(List<KeyValuePair<Vector3, UnityEngine.AI.NavMeshLinkInstance>> links,
                                       Vector3 p0, Vector3 p1, out bool __state)
            {
                InstanceCombinerMod mod = Instance;
                __state = mod != null &&
                          (mod.IsPupNavigationPoint(p0) || mod.IsPupNavigationPoint(p1)) &&
                          mod.replacingNavLinks.Add(links);
            }
            /// <summary>
            /// Finalizers run whether or not ConnectAlongEdge threw, so the marker is always
            /// removed by its owner. Returning __exception passes any exception on unchanged, and
            /// null means there was none.
            /// </summary>
            private static Exception Finalizer(List<KeyValuePair<Vector3, UnityEngine.AI.NavMeshLinkInstance>> links,
                                               bool __state, Exception __exception)
            {
                if (__state && Instance != null)
                    Instance.replacingNavLinks.Remove(links);
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Pathfinding), "ClearLinks", new[] { typeof(List<KeyValuePair<Vector3, UnityEngine.AI.NavMeshLinkInstance>>) })]
        private static class NavigationReplacementClearPatch
        {
            // While a list is marked, vanilla ClearLinks is replaced: each link is removed from
            // the NavMesh and the list is emptied in place.
            private static bool Prefix(List<KeyValuePair<Vector3, UnityEngine.AI.NavMeshLinkInstance>> links)
            {
                InstanceCombinerMod mod = Instance;
                if (mod == null || !mod.replacingNavLinks.Contains(links))
                    return true;
                foreach (KeyValuePair<Vector3, UnityEngine.AI.NavMeshLinkInstance> item in links)
                    UnityEngine.AI.NavMesh.RemoveLink(item.Value);
                links.Clear();
                return false;
            }
        }

        private sealed class PlantSupportShape
        {
            public Collider source;
            public Collider proxy;
            public Matrix4x4 matrix;
            public Bounds bounds;
            public bool noVines;
            public int prefab;
        }
        /// <summary>
        /// tiles groups the shapes under sub-keys within the cell, and proxies collects the proxy
        /// colliders. temporaryCollisionShapes maps a shape to a float kept per shape.
        /// </summary>
        private sealed class PlantSupportCell
        {
            public Vector2Int cellId;
            public readonly Dictionary<Vector2Int, List<PlantSupportShape>> tiles =
                new Dictionary<Vector2Int, List<PlantSupportShape>>();
            public List<BakedRecord> rows;
            public int count;
            public readonly HashSet<Collider> proxies = new HashSet<Collider>();
            public string cacheId;
            public GameObject root;
            public bool incomplete;
            public float retry;
            public readonly Dictionary<PlantSupportShape, float> temporaryCollisionShapes =
                new Dictionary<PlantSupportShape, float>();
        }

        [HarmonyPatch(typeof(Plant), "SUpdate")]
        private static class PlantLoadingPatch
        {
            /// <summary>
            /// Plants with no attach distance, and plants that already find an attach object,
            /// update normally. Any other plant skips SUpdate while support near its position is
            /// still pending, so it is not judged unsupported early.
            /// </summary>
            private static bool Prefix(Plant __instance)
            {
                if (Instance == null || __instance.m_attachDistance <= 0f)
                    return true;
                if (__instance.GetClosestAttachObject() != null)
                    return true;
                return !Instance.PlantSupportPending(__instance.transform.position);
            }
        }

        [HarmonyPatch(typeof(Vine), "CheckSupport")]
        private static class VineLoadingSupportPatch
        {
            private static bool Prefix(Vine __instance)
            {
                // CheckSupport is skipped only when the vine lacks support and support near it is
                // still pending.
                return Instance == null ||
                       HasVineSupport(__instance) ||
                       !Instance.PlantSupportPending(__instance.transform.position);
            }
        }

        [HarmonyPatch(typeof(Vine), "UpdateGrow")]
        private static class VineLoadingGrowthPatch
        {
            /// <summary>
            /// In the same case as CheckSupport, UpdateGrow reports no growth and vanilla is
            /// skipped.
            /// </summary>
            private static bool Prefix(Vine __instance, ref bool __result)
            {
                if (Instance == null ||
                    HasVineSupport(__instance) ||
                    !Instance.PlantSupportPending(__instance.transform.position))
                    return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Plant), "GetClosestAttachObject", new[] { typeof(Vector3) })]
        private static class PlantAttachmentPatch
        {
            // Only fills in a missing attach object. Candidates come from EnsurePlantSupport, and
            // only those also returned by the overlap sphere qualify. The nearest by bounds centre
            // wins; for example, squared distances 4 and 1 pick the second. The result stays null
            // when none overlap.
            private static void Postfix(Plant __instance, Vector3 __0, ref Collider __result)
            {
                if (__result != null || Instance == null || __instance.m_attachDistance <= 0f)
                    return;
                List<Collider> candidates = Instance.EnsurePlantSupport(
                    __0, __instance.m_attachDistance, true);
                int mask = (int)PlantPieceMask.GetValue(null);
                // Vanilla checks planting eligibility immediately after planting,
                // before Unity has necessarily refreshed the newly enabled baked
                // colliders. Snapshot the normal overlap result in that frame so
                // a vine is not refused as unsupported merely because the optional
                // collider caches were not yet active. Later vine support checks
                // still require the cached collider to remain present.
                HashSet<Collider> overlapping = new HashSet<Collider>(Physics.OverlapSphere(
                    __0, __instance.m_attachDistance, mask));
                __result = candidates.Where(c => c != null && overlapping.Contains(c))
                                 .OrderBy(c => (c.bounds.center - __0).sqrMagnitude)
                                 .FirstOrDefault();
            }
        }

        [HarmonyPatch(typeof(Vine), "IsSupported")]
        private static class VineSupportPatch
        {
            /// <summary>
            /// Only turns false into true. The sensor box is read through reflection and its centre
            /// is moved to world space, and the search radius is half the box diagonal, so a size
            /// of (2,2,1) gives a magnitude of 3 and a radius of 1.5. The vine counts as supported
            /// if any collider overlapping the box is a candidate.
            /// </summary>
            private static void Postfix(Vine __instance, ref bool __result)
            {
                if (__result || Instance == null)
                    return;
                BoxCollider sensor =
                    VineSupportSensor.GetValue(__instance) as BoxCollider;
                if (sensor == null)
                    return;
                Vector3 center =
                    __instance.transform.TransformPoint(sensor.center);
                List<Collider> candidates = Instance.EnsurePlantSupport(
                    center, sensor.size.magnitude * 0.5f, false);
                if (candidates.Count == 0)
                    return;
                int mask = (int)VinePieceMask.GetValue(null);
                Collider[] current = Physics.OverlapBox(
                    center, sensor.size * 0.5f, sensor.transform.rotation, mask);
                __result = current.Any(c => candidates.Contains(c));
            }
        }

        private sealed class RestoreLookup
        {
            /// <summary>
            /// stable and positions map ordinal string keys to lists, so several ZDOs may share a
            /// key. parked groups ZDOs by cell and then by ZDOID.
            /// </summary>
            internal readonly Dictionary<string, List<ZDO>> stable =
                new Dictionary<string, List<ZDO>>(StringComparer.Ordinal);
            internal readonly Dictionary<string, List<ZDO>> positions =
                new Dictionary<string, List<ZDO>>(StringComparer.Ordinal);
            internal readonly Dictionary<Vector2Int, Dictionary<ZDOID, ZDO>> parked =
                new Dictionary<Vector2Int, Dictionary<ZDOID, ZDO>>();
        }

        [HarmonyPatch(typeof(ZDO), "InternalSetPosition")]
        private static class RestoreSectorAfterPositionPatch
        {
            /// <summary>
            /// On guests only, every position change on a ZDO is followed by a sector repair with
            /// the false flag.
            /// </summary>
            private static void Postfix(ZDO __instance)
            {
                if (Instance != null && Instance.IsMultiplayerGuest())
                    Instance.RepairRestoredZdoSector(__instance, false);
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
        private static class RestoreSectorAfterPacketPatch
        {
            /// <summary>
            /// Candidates are captured from the package before the vanilla handler runs, or null
            /// when this is not a guest or ZDOMan is absent. The Postfix passes that value on
            /// unchanged, null included.
            /// </summary>
            private static void Prefix(ZPackage pkg,
                                       out List<KeyValuePair<ZDOID, string>> __state)
            {
                __state = Instance != null && Instance.IsMultiplayerGuest() &&
                          ZDOMan.instance != null
                    ? Instance.CaptureRestoreSectorCandidates(pkg)
                    : null;
            }
            private static void Postfix(List<KeyValuePair<ZDOID, string>> __state)
            {
                if (Instance != null && Instance.IsMultiplayerGuest())
                    Instance.RepairReceivedRestoreSectors(__state);
            }
        }

        private sealed class StateText
        {
            internal Vector2Int cell;
            internal string customId;
            internal string prefix;
            internal string suffix;
            internal long userId;
            internal long fracture;
            internal uint id;
            internal int prefab;
            internal byte wear;
            internal Vector3 position;
            internal Vector3 scale;
            internal Quaternion rotation;
        }
        /// <summary>
        /// destroyed starts empty with ordinal comparison and materialized starts as an empty list.
        /// pending, coverGroups and identities start null until assigned.
        /// </summary>
        private sealed class RestoreSupportCell
        {
            internal List<BakedRecord> pending;
            internal readonly HashSet<string> destroyed =
                new HashSet<string>(StringComparer.Ordinal);
            internal List<BakedRecord> materialized = new List<BakedRecord>();
            internal float readyAfter;
            internal bool rechecking;
            internal int lastCompleteReadyCount;
            internal bool visualCover;
            internal GameObject coverRoot;
            internal List<GpuDrawGroup> coverGroups;
            internal HashSet<string> identities;
        }

        [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
        private static class RestoredObjectDestroyedPatch
        {
            /// <summary>
            /// Confirmation is skipped when no restore-support cells exist, and the ZDO is looked
            /// up before the vanilla handler runs.
            /// </summary>
            private static void Prefix(ZDOMan __instance, ZDOID __0)
            {
                if (Instance != null && Instance.restoreSupportCells.Count > 0)
                    Instance.ConfirmRestoredObjectDestroyed(__instance.GetZDO(__0));
            }
        }

        private sealed class RoofQueryShape
        {
            internal Collider collider;
            internal Bounds bounds;
        }
        /// <summary>
        /// A shape lives either in a keyed bin or in the separate large list, so queries must check
        /// both.
        /// </summary>
        private sealed class RoofQueryIndex
        {
            internal GameObject root;
            internal readonly Dictionary<Vector2Int, List<RoofQueryShape>> bins =
                new Dictionary<Vector2Int, List<RoofQueryShape>>();
            internal readonly List<RoofQueryShape> large = new List<RoofQueryShape>();
        }

        [HarmonyPatch(typeof(WearNTear), "HaveRoof")]
        private static class BakedRoofReadinessPatch
        {
            /// <summary>
            /// A failed roof check gets one more chance through RetryInactiveBakedRoof and is never
            /// turned from true to false.
            /// </summary>
            private static void Postfix(WearNTear __instance, ref bool __result)
            {
                if (!__result && Instance != null)
                    __result = Instance.RetryInactiveBakedRoof(__instance);
            }
        }

        [HarmonyPatch(typeof(RandomPieceRotation), "Awake")]
        private static class ParkedRuinRotationPatch
        {
            /// <summary>
            /// For baked objects whose prefab name is in RotatedRuinNames, the random rotation is
            /// replaced by a fixed one derived from the stored position, falling back to the ZDO
            /// position. Returning false skips vanilla Awake, so no random angle is applied.
            /// </summary>
            private static bool Prefix(RandomPieceRotation __instance)
            {
                if (Instance == null)
                    return true;
                ZNetView view = __instance.GetComponentInParent<ZNetView>(true);
                ZDO zdo = view != null ? view.GetZDO() : null;
                if (zdo == null || !zdo.GetBool(BakedKey, false) ||
                    ZNetScene.instance == null)
                    return true;
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (prefab == null || !RotatedRuinNames.Contains(prefab.name))
                    return true;
                // Some ruin pieces rotate on more than one axis. Only replace
                // the simple Y-axis form so no unrelated piece keeps a random angle.
                if (__instance.m_rotateX || !__instance.m_rotateY || __instance.m_rotateZ ||
                    __instance.m_stepsY != 4)
                    return true;
                // view is non-null here because zdo was found through it. Vanilla runs if the walk
                // reaches null before the view's transform or if any transform on the way has a
                // nonzero local position, compared exactly. A component on the view's own object
                // skips the loop.
                for (Transform t = __instance.transform; t != view.transform; t = t.parent)
                {
                    if (t == null || !t.localPosition.Equals(Vector3.zero))
                        return true;
                }
                __instance.transform.localRotation = RuinRotationAt(
                    zdo.GetVec3(PositionKey, zdo.GetPosition()));
                return false;
            }
        }

        private sealed class FastColliderCellState
        {
            public string directory;
            public string cacheId;
            public GameObject root;
            public List<Mesh> owned;
            public readonly List<SubClusterCacheEntry> pending =
                new List<SubClusterCacheEntry>();
            public readonly HashSet<string> required = new HashSet<string>();
        }
        private sealed class PreparedGpuRead
        {
            public string cacheId;
            public ulong fingerprint;
            public Task<RawGpuCache> task;
        }

        [HarmonyPatch(typeof(StaticPhysics), "SUpdate")]
        private static class BakedWorldBuildingPhysicsPatch
        {
            /// <summary>
            /// Returning false from AllowWorldBuildingPhysics skips vanilla StaticPhysics SUpdate;
            /// FallUpdate below uses the same gate.
            /// </summary>
            private static bool Prefix(StaticPhysics __instance)
            {
                return AllowWorldBuildingPhysics(__instance);
            }
        }

        [HarmonyPatch(typeof(StaticPhysics), "FallUpdate")]
        private static class BakedWorldBuildingFallPatch
        {
            private static bool Prefix(StaticPhysics __instance)
            {
                return AllowWorldBuildingPhysics(__instance);
            }
        }

        public sealed partial class ZoneBodyGuard : MonoBehaviour
        {
            private InstanceCombinerMod mod;
            private ZNetView view;
            private Rigidbody[] bodies;
            /// <summary>
            /// kinematic, velocity and angular are parallel to bodies by index and are allocated in
            /// Initialize.
            /// </summary>
            private bool[] kinematic;
            private Vector3[] velocity;
            private Vector3[] angular;
            private Vector3 lastPosition;
            private Vector3 heldAhead = Vector3.zero;
            private float nextCheck;
            private bool held;
            private Vector3 preparedPosition;
            private float nextPreparation;
            /// <summary>
            /// Returns false while the bodies are not held and for any body not in the guarded
            /// list. Otherwise it reports the inverse of the kinematic flag stored for that body.
            /// </summary>
            internal bool WasDynamic(Rigidbody body)
            {
                if (!held)
                    return false;
                for (int i = 0; i < bodies.Length; i++)
                    if (bodies[i] == body)
                        return !kinematic[i];
                return false;
            }
            /// <summary>
            /// Must run before any other member uses the arrays. The view falls back to a parent,
            /// including inactive ones, and on a dedicated server the guard is also queued for
            /// collision preparation.
            /// </summary>
            internal void Initialize(InstanceCombinerMod instance, Rigidbody[] guardedBodies)
            {
                mod = instance;
                bodies = guardedBodies;
                view = GetComponent<ZNetView>();
                if (view == null)
                    view = GetComponentInParent<ZNetView>(true);
                kinematic = new bool[guardedBodies.Length];
                velocity = new Vector3[guardedBodies.Length];
                angular = new Vector3[guardedBodies.Length];
                mod.zoneBodies.Add(this);
                if (ZNet.instance != null && ZNet.instance.IsDedicated())
                    mod.dedicatedCollisionQueue.Enqueue(this);
            }
            /// <summary>
            /// Runs only on a dedicated server for an enabled guard whose view, if present, is
            /// valid and owned. It is throttled while the coverage revision is unchanged, the retry
            /// time has not passed, and the body has moved less than 0.5 units (squared 0.25).
            /// </summary>
            internal void PrepareDedicatedCollision()
            {
                if (mod == null || !mod.enabled || !isActiveAndEnabled ||
                    ZNet.instance == null || !ZNet.instance.IsDedicated() ||
                    (view != null && (!view.IsValid() || !view.IsOwner())))
                    return;
                Vector3 current = transform.position;
                if (preparedRevision == mod.collisionCoverageRevision &&
                    Time.unscaledTime < nextPreparation &&
                    (current - preparedPosition).sqrMagnitude < 0.25f)
                    return;
                // The look-ahead is heldAhead while held; otherwise it is half the first body's
                // velocity clamped to 16, so a speed of 40 gives 20, which is clamped to 16.
                Vector3 ahead = held
                    ? heldAhead
                    : bodies.Length > 0 && bodies[0] != null
                        ? Vector3.ClampMagnitude(
                            bodies[0].linearVelocity * 0.5f, 16f)
                        : Vector3.zero;
                // Nothing is prepared near a zone transition at either point, and the throttle
                // state is left as it was, so the next call tries again.
                if (mod.IsZoneTransitionNear(current, 8f) ||
                    mod.IsZoneTransitionNear(current + ahead, 8f))
                    return;
                bool ready = mod.PrepareExactCollision(current, 8f);
                // The expression equals ahead, so the second point is prepared only when the
                // look-ahead is longer than 1 unit; readiness requires both points.
                if ((current + ahead - current).sqrMagnitude > 1f)
                    ready &= mod.PrepareExactCollision(current + ahead, 8f);
                preparedRevision = mod.collisionCoverageRevision;
                preparedPosition = current;
                // A failed preparation retries after 0.1 s, and a successful one after 0.5 s.
                nextPreparation = Time.unscaledTime + (ready ? 0.5f : 0.1f);
            }
            private void Start()
            {
                // Step runs once at Start and then on every physics tick.
                Step();
            }
            private void FixedUpdate()
            {
                Step();
            }
        }
    }
}
