/*
 * Holds the shared fields of a BepInEx plugin class for Valheim, together with player collision
 * holding, comfort lookups for baked records and the filters that decide which prefabs a new bake
 * may take. The collision hold freezes the local player's Rigidbody until PrepareExactCollision
 * reports readiness at the player and at a predicted stopping point, re-checking on short timers
 * tied to collisionCoverageRevision. Comfort lookups turn baked or restoring records near a point
 * into prefab Piece components, using per-list caches that are dropped when the scene or record
 * count changes. The filter path binds one config entry per BakeMaterial, classifies each prefab
 * into one of them, and adds a full-health test.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using Object = UnityEngine.Object;
using UnityEngine;
using System.Reflection;
using HarmonyLib;
using System.Linq;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace ValheimInstanceCombiner {
    [BepInPlugin("com.pup.instancecombiner.safe", "PUP FPS", "1.0.38")]
    public partial class InstanceCombinerMod : BaseUnityPlugin {
        /// <summary>
        /// The player whose Rigidbody may be held and its hold state;
        /// PreparePlayerBoundaryCollision replaces both, releasing any hold first, when a different
        /// local player object shows up.
        /// </summary>
        private Player collisionPlayer;
        private MobCollisionState playerCollisionState;
        /// <summary>
        /// Indexed by (int)BakeMaterial and filled by ConfigureBakeFilters; while it is null,
        /// IsNewBakeAllowed treats every material as enabled.
        /// </summary>
        private ConfigEntry<bool>[] bakeMaterials;
        /// <summary>
        /// A null entry counts as true in IsNewBakeAllowed, so damaged pieces are allowed until
        /// config is bound.
        /// </summary>
        private ConfigEntry<bool> bakeDamagedPieces;
        private const double DiagnosticClock = 0.0;
        /// <summary>
        /// Compared with MobCollisionState.revision; any difference makes the cached collision
        /// verdict stale and forces a fresh PrepareExactCollision call.
        /// </summary>
        private int collisionCoverageRevision;
        private float nextCollisionDiagnostic;
        private bool repairingStructuralSupport;
        private AssetBundle crystalShaderBundle;
        private Shader crystalGroupedShader;
        private Shader crystalSinglePassShader;
        private MeshRenderer crystalReflectionQuery;
        private Camera crystalBatchCamera;
        private CrystalTransparentScene crystalSceneTracker;
        private bool crystalSceneTrackerFailed;
        private bool crystalSceneSeeded;
        private double crystalFrameSceneMs;
        private double crystalFrameGroupingMs;
        private double crystalFrameEnvironmentMs;
        private double crystalFrameReflectionMs;
        private double crystalFramePlanMs;
        private double crystalFrameSubmitMs;
        private int crystalFrameBatches;
        private int crystalFrameFastBatches;
        private int crystalFrameFastPanes;
        private long crystalReflectionRebuilds;
        private long crystalReflectionPayloadUpdates;
        private int crystalProbeRevision;
        private int crystalPayloadRevision;
        private Texture crystalSkyTexture;
        private Vector4 crystalSkyHdr;
        private int crystalSimpleLightCount;
        private Matrix4x4[] crystalUnifiedMatrices;
        private bool crystalUnifiedCompatible;
        private string[] crystalUnifiedKeys;
        private Bounds[] crystalUnifiedBounds;
        private bool crystalFrameUnified;
        private MaterialPropertyBlock crystalUnifiedFastBlock;
        private UnityEngine.Rendering.SphericalHarmonicsL2[] crystalUnifiedAmbient;
        private Vector4[] crystalUnifiedOcclusion;
        private UnityEngine.Rendering.SphericalHarmonicsL2 crystalUnifiedAmbientValue;
        private bool crystalUnifiedAmbientReady;
        private int[] crystalUnifiedProbeIds;
        private MaterialPropertyBlock crystalSharedAmbientBlock;
        private Camera crystalVisualCamera;
        private bool crystalVisualsVisible;
        private ConfigEntry<bool> expandedStaticBaking;
        private HashSet<string> expandedAmbiguousAssets;
        private static FieldInfo moreVanillaAddedPieces;
        private static bool moreVanillaRegistryChecked;
        /// <summary>
        /// The two markers occupy bits 62 and 61 of a long, below the sign bit, so they never
        /// overlap and can be tested independently.
        /// </summary>
        private const long FractureStateMarker = 0x4000000000000000L;
        private const long FractureRootBoxMarker = 0x2000000000000000L;
        private ConfigEntry<KeyCode> bakeKey;
        private ConfigEntry<KeyCode> unbakeKey;
        private ConfigEntry<KeyCode> highlightKey;
        private ConfigEntry<KeyCode> restoreAllKey;
        private bool invalidRecoveryRunning;
        internal static InstanceCombinerMod Instance;
        private const float CellSize = 64.0f;
        private const float ParkingCoordinate = 1900000.0f;
        private const string CacheSchema = "c14";
        private const string StateHeader = "PUP_SAFE|13|64|STABLE_OBJECT_ID|CACHE_ID|TRANSACTIONAL|MODE_ISOLATED|WEAR_STATE|FRACTURE_STATE";
        private const string WearStateHeader = "PUP_SAFE|12|64|STABLE_OBJECT_ID|CACHE_ID|TRANSACTIONAL|MODE_ISOLATED|WEAR_STATE";
        private const string PriorStateHeader = "PUP_SAFE|11|64|STABLE_OBJECT_ID|CACHE_ID|TRANSACTIONAL|MODE_ISOLATED";
        private const string LegacyStateHeader = "PUP_SAFE|8|64|GRAUSTEN|SUBCLUSTER16|CUSTOM_ID";
        private const string RestorePendingCacheId = "RESTORE_PENDING";
        private static Dictionary<string, Mesh> meshAssetCache;
        private static Dictionary<string, Material> materialAssetCache;
        private static Dictionary<string, (Mesh mesh, Material material)> gpuSourceCache;
        private static bool gpuSourceCacheBuilding;
        private bool startupVisualBatchRevealed;
        private bool visualWarmupRunning;
        private Vector3 previousPlayerPosition;
        private Vector3 smoothedTravelDirection;
        private float nextColliderActivationCheck;
        /// <summary>
        /// The disable radius is 16 units larger than the enable radius.
        /// </summary>
        private const float ColliderEnableRadius = 80.0f;
        private const float ColliderDisableRadius = 96.0f;
        private const float ColliderPreloadSeconds = 2.0f;
        private const double MainThreadLoadBudgetMs = 2.0;
        private const double ColliderLoadBudgetMs = 1.0;
        private const float SupportGuardGraceSeconds = 10.0f;
        private bool processing;
        private bool highlightEnabled;
        private bool cacheLoadingProgressActive;
        private bool cacheLoadingProgressVisible;
        private float cacheLoadingProgressStarted;
        private int cacheLoadingProgressCompleted;
        private int cacheLoadingProgressTotal;
        private bool multiplayerStartupProgressCaptured;
        private bool multiplayerStartupProgressCompleted;
        private GUIStyle cacheLoadingProgressStyle;
        private GUIStyle cacheLoadingProgressShadowStyle;
        private long worldUid;
        private float nextCellCheck;
        private int activeColliderLoads;
        private int pendingSubClusterLoads;
        private int queuedColliderCount;
        private int loadedQueuedColliders;
        private float supportGuardUntil;
        private ZNet loadedZNet;
        private ZDOMan stableZdoIndexOwner;
        private long stableZdoIndexWorldUid;
        private Dictionary<string, List<ZDO>> stableZdoIndexCache;
        private bool safeSaveRestoreInProgress;
        private bool applicationQuitting;
        private Mesh singlePlayerPrecipitationCubeMesh;
        private Camera gpuCullCamera;
        private Vector3 gpuCullCameraPosition;
        private Quaternion gpuCullCameraRotation;
        private float gpuCullCameraFieldOfView;
        private float gpuCullCameraAspect;
        private float meshStreamingBudgetStarted;
        /// <summary>
        /// A ThreadStatic field is separate on each thread and starts out null on each of them,
        /// since static initializers run only once.
        /// </summary>
        [ThreadStatic]
        private static byte[] meshWriteBuffer;
        private const string MultiplayerProtocol = "PUP_MP_7";
        private const string MultiplayerVersion = "1.0.38";
        private const string MultiplayerClientCacheHeader = "PUP_MP_CLIENT_RECORDS_5";
        private const string WearClientCacheHeader = "PUP_MP_CLIENT_RECORDS_4";
        private const string LegacyClientCacheHeader = "PUP_MP_CLIENT_RECORDS_3";
        private const int MultiplayerRecordBatchSize = 512;
        private const string MetadataAckName = "__PUP_METADATA_READY__";
        /// <summary>
        /// 1024 * 8 = 8192 bytes per chunk.
        /// </summary>
        private const int MultiplayerChunkSize = 1024 * 8;
        private const float MultiplayerRequestRadius = 192.0f;
        private const float MultiplayerChunkAckTimeout = 15.0f;
        private const float MultiplayerReceiveTimeout = 60.0f;
        private const float MultiplayerHandshakeTimeout = 30.0f;
        private const string RpcHello = "PUP_FPS_MP_HELLO";
        private const string RpcReject = "PUP_FPS_MP_REJECT";
        private const string RpcManifest = "PUP_FPS_MP_MANIFEST";
        private const string RpcRequestCell = "PUP_FPS_MP_REQUEST_CELL";
        private const string RpcCellFiles = "PUP_FPS_MP_CELL_FILES";
        private const string RpcCellChunk = "PUP_FPS_MP_CELL_CHUNK";
        private const string RpcCellAck = "PUP_FPS_MP_CELL_ACK";
        private const string RpcCellRemoved = "PUP_FPS_MP_CELL_REMOVED";
        private const string RpcCellRecords = "PUP_FPS_MP_CELL_RECORDS";
        private const string RpcRecordAck = "PUP_FPS_MP_RECORD_ACK";
        private const string RpcAdminCommand = "PUP_FPS_ADMIN_COMMAND";
        private const string RpcAdminResult = "PUP_FPS_ADMIN_RESULT";
        private const string RpcAdminHighlight = "PUP_FPS_ADMIN_HIGHLIGHT";
        private const string RpcRestoreAck = "PUP_FPS_MP_RESTORE_ACK";
        private const string RpcRestoreProgress = "PUP_FPS_MP_RESTORE_PROGRESS";
        private const string RpcBakeReady = "PUP_FPS_MP_BAKE_READY";
        private ZRoutedRpc multiplayerRpc;
        private float nextMultiplayerHello;
        private float nextMultiplayerPeerCheck;
        private bool multiplayerManifestReceived;
        private bool multiplayerRejected;
        private IncomingCellTransfer multiplayerIncomingTransfer;
        private long multiplayerServerPeerUid;
        /// <summary>
        /// Starts as Connected.
        /// </summary>
        private ZNet.ConnectionStatus multiplayerLastConnectionStatus = ZNet.ConnectionStatus.Connected;
        private Vector2Int? multiplayerOutstandingRequest;
        private float multiplayerOutstandingRequestStarted;
        private float nextMultiplayerCellRequestAllowed;
        private IncomingRecordTransfer multiplayerIncomingRecords;
        private int multiplayerBuildSession;
        private bool multiplayerClientShutdownInProgress;
        private bool multiplayerServerAdminAllowed;
        private bool multiplayerRemoteServerDedicated;
        private long multiplayerDedicatedBudgetStarted;
        private bool multiplayerDedicatedPortalPending;
        private Vector3 multiplayerDedicatedPortalTarget;
        private float multiplayerDedicatedPortalDeadline;
        private bool multiplayerProvisionalCacheScanned;
        private long multiplayerManifestRevision;
        private GameObject multiplayerSpawnSafety;
        private Vector2Int multiplayerSpawnSafetyCell;
        private float multiplayerSpawnSafetyY;
        private float nextPlantSupportMaintenance;
        private Dictionary<string, List<ZDO>> remoteRestoreFallback;
        private ZDOMan remoteRestoreFallbackOwner;
        private bool remoteRestoreFallbackBuilding;
        private ZDOMan restoreSupportOwner;
        private bool restoreSupportChecking;
        private float restoreSupportNextCheck;
        private bool retryingRoofCheck;
        private const int SinglePlayerDormantCellLimit = 20;
        private bool singlePlayerInitialVisualPipelineRunning;
        private bool fastColliderPumpRunning;
        private bool singlePlayerPortalCurtainActive;
        private float singlePlayerPortalCurtainReleaseAt;
        private bool singlePlayerStartupCurtainActive;
        private float singlePlayerStartupCurtainStarted;
        private int wearReadinessRecords;
        private int wearReadinessRemotes;
        private int wearReadinessPhysics;
        private int wearReadinessClusters;
        private int wearReadinessLoading;
        private int wearReadinessPlants;
        private int wearReadinessCoverage;
        private int wearReadinessZones;
        private long wearReadinessManifest;
        private int zoneGuardRevision;
        private long zoneTicket;
        private const string RpcZoneBarrier = "PUP_FPS_ZONE_BARRIER";
        private const string RpcZoneBarrierAck = "PUP_FPS_ZONE_BARRIER_ACK";
        /// <summary>
        /// Returns false while the local player must stay frozen because collision around it is not
        /// ready, and true otherwise; non-local players, or no ZNet instance, always pass.
        /// </summary>
        private bool PreparePlayerBoundaryCollision(Player player) {
            if (player == null || player != Player.m_localPlayer || ZNet.instance == null) return true;
            // A new player object, or no state yet, gets fresh state; the previous hold is
            // released first so an old body is not left kinematic.
            if (!ReferenceEquals(collisionPlayer, player) || playerCollisionState == null) {
                ReleasePlayerBoundaryCollision();
                collisionPlayer = player;
                playerCollisionState = new MobCollisionState {body = player.GetComponent<Rigidbody>()};
            }
            MobCollisionState state = playerCollisionState;
            // Debug flight ignores collision, so any hold is dropped; revision -1 and nextCheck 0
            // make the next normal call run a full check at once.
            if (player.IsDebugFlying()) {
                ReleaseMobCollisionHold(state); state.revision = -1; state.nextCheck = 0f;
                return true;
            }
            // Teleporting or dead players are released and marked stale, but keep their nextCheck.
            if (player.IsTeleporting() || player.IsDead()) {
                ReleaseMobCollisionHold(state); state.revision = -1;
                return true;
            }
            Vector3 position = player.transform.position;
            // Fast path: not held, same coverage revision, timer not expired and moved under 0.5 m
            // (0.25 is 0.5 squared), so the last "ready" verdict is reused.
            if (!state.held && state.revision == collisionCoverageRevision &&
                Time.unscaledTime < state.nextCheck && (position - state.position).sqrMagnitude < 0.25f)
                return true;
            // While held, a verdict within the same revision stands until the 0.05 s retry timer
            // expires.
            if (state.held && state.revision == collisionCoverageRevision && Time.unscaledTime < state.nextCheck)
                return false;
            // The player's own position must be covered within radius 4 before any predicted point
            // is checked.
            bool ready = PrepareExactCollision(position, 4.0f);
            // Predicts where the body will be in about 0.35 s, capped at 8 m; e.g. 30 m/s gives
            // 10.5 m, clamped to 8. A held body is kinematic, so its own position is used instead.
            Vector3 stopTarget = state.body != null && !state.held ?
                position + Vector3.ClampMagnitude(state.body.linearVelocity * 0.35f, 8.0f) : position;
            // The second check runs only when the predicted point is more than 1 m away; at 2 m/s
            // the offset is 0.7 m (0.49 squared) and is skipped.
            if (ready && (stopTarget - position).sqrMagnitude > 1.0f) ready = PrepareExactCollision(stopTarget, 4.0f);
            if (!ready) {
                if (!state.held) {
                    // Remembers whether the body was already kinematic before freezing it, so a
                    // release can put that flag back.
                    state.wasKinematic = state.body != null && state.body.isKinematic;
                    if (state.body != null) state.body.isKinematic = true;
                    state.held = true;
                }
                // Held players are re-tested every 0.05 s of unscaled time, so game time scaling
                // does not slow the retry.
                state.nextCheck = Time.unscaledTime + 0.05f;
            } else {
                // Once ready, the verdict is trusted for 0.2 s or until the player moves 0.5 m or
                // the revision changes.
                ReleaseMobCollisionHold(state); state.nextCheck = Time.unscaledTime + 0.20f;
            }
            // Stores the position and revision that the fast paths above compare against on the
            // next call.
            state.position = position; state.revision = collisionCoverageRevision;
            return ready;
        }
        /// <summary>
        /// Drops the hold and forgets the player, so the next PreparePlayerBoundaryCollision call
        /// builds fresh state.
        /// </summary>
        private void ReleasePlayerBoundaryCollision() {
            if (playerCollisionState != null) ReleaseMobCollisionHold(playerCollisionState);
            playerCollisionState = null; collisionPlayer = null;
        }
        /// <summary>
        /// In strict single-player fast mode, keeps a cell's colliders active when the cell is
        /// fully loaded; returns false and changes nothing if any condition fails.
        /// </summary>
        private bool RetainCompleteLocalCollision(Vector2Int cell) {
            // Requires an active collider root whose cacheId matches the cell's current cacheIds
            // entry, no pending world-save or multiplayer vanilla restore for the cell, and a
            // non-empty required subcluster set.
            if (!IsStrictSinglePlayerFastMode() || !fastColliderCells.TryGetValue(cell, out FastColliderCellState state) ||
                state.root == null || !state.root.activeInHierarchy || !cacheIds.TryGetValue(cell, out string cacheId) ||
                state.cacheId != cacheId || pendingWorldSaveRestores.Contains(cell) ||
                multiplayerPendingVanillaRestore.Contains(cell) ||
                !fastLoadedSubclusters.TryGetValue(cell, out HashSet<string> loadedSubclusters) ||
                state.required.Count == 0)
                return false;
            // Every required subcluster key must already be loaded; one missing key leaves the
            // cell to the normal load path.
            foreach (string key in state.required)
                if (!loadedSubclusters.Contains(key)) return false;
            // Keeps actor collision for this cell for another ColliderPreloadSeconds (2 s) of
            // unscaled time.
            actorCollisionRetention[cell] = Time.unscaledTime + ColliderPreloadSeconds;
            // Only a cell marked inactive gets its colliders switched on; the true argument also
            // reaches colliders on inactive children.
            if (colliderCellActive.TryGetValue(cell, out bool currentlyActive) && !currentlyActive) {
                foreach (Collider collider in state.root.GetComponentsInChildren<Collider>(true))
                    if (collider != null) collider.enabled = true;
                // Pushes the changed colliders into the physics scene at once, so queries in the
                // same frame see them.
                Physics.SyncTransforms();
            }
            colliderCellActive[cell] = true;
            return true;
        }
        /// <summary>
        /// Comfort rows for a cell under restore, drawn from both pending and materialized records.
        /// </summary>
        private List<BakedRecord> GetRestoringComfortRows(RestoreSupportCell guard) {
            if (restoringComfortRows.TryGetValue(guard, out List<BakedRecord> rows)) return rows;
            // Builds a new merged list on each call that misses the per-guard cache.
            List<BakedRecord> merged = new List<BakedRecord>(guard.pending);
            merged.AddRange(guard.materialized);
            rows = GetComfortRows(merged);
            // The result is kept per guard only when GetComfortRows cached the merged list, which
            // it does only when every prefab resolved; otherwise the next call merges again.
            if (comfortRows.TryGetValue(merged, out ComfortRows _)) restoringComfortRows.Add(guard, rows);
            return rows;
        }
        /// <summary>
        /// Filters records down to those whose prefab Piece has positive m_comfort, caching the
        /// result per source list.
        /// </summary>
        private List<BakedRecord> GetComfortRows(List<BakedRecord> source) {
            // A cached entry counts only if it was built against the current ZNetScene and for the
            // same record count; a new scene or an added or removed record forces a rebuild.
            if (comfortRows.TryGetValue(source, out ComfortRows cached) &&
                ReferenceEquals(cached.scene, ZNetScene.instance) && cached.count == source.Count)
                return cached.rows;
            comfortRows.Remove(source);
            ComfortRows next = new ComfortRows {scene = ZNetScene.instance, count = source.Count};
            bool cacheable = true;
            foreach (BakedRecord record in source) {
                GameObject prefab = ZNetScene.instance.GetPrefab(record.prefabHash);
                // A prefab that cannot be resolved yet is skipped for this call but blocks
                // caching, so the list is rebuilt once the prefab exists; e.g. 3 records with one
                // missing return rows from the other 2, uncached.
                if (prefab == null) { cacheable = false; continue; }
                Piece piece = prefab.GetComponent<Piece>();
                if (piece != null && piece.m_comfort > 0) next.rows.Add(record);
            }
            if (cacheable) comfortRows.Add(source, next);
            return next.rows;
        }
        /// <summary>
        /// Adds prefab Piece components for baked comfort records within 10 m of point to pieces,
        /// searching the point's cell and its eight neighbours.
        /// </summary>
        private void AddBakedComfort(Vector3 point, List<Piece> pieces) {
            // Nothing to scan when there are no baked records and no restoring cells, or no scene
            // to resolve prefabs.
            if (ZNetScene.instance == null || records.Count == 0 && restoreSupportCells.Count == 0) return;
            Vector2Int origin = GetCell(point);
            for (int dx = -1; dx <= 1; dx++)
            for (int dz = -1; dz <= 1; dz++) {
                Vector2Int current = origin + new Vector2Int(dx, dz);
                records.TryGetValue(current, out List<BakedRecord> bakedRows);
                bool manuallyRestorable = IsManuallyRestorableCell(current);
                restoreSupportCells.TryGetValue(current, out RestoreSupportCell local);
                bool hasLocal = local != null;
                // A cell is used when it has a restore guard, or when it is manually restorable
                // and has baked rows.
                if (!manuallyRestorable && !hasLocal) continue;
                if (bakedRows == null && !hasLocal) continue;
                // A guard's rows take precedence over the cell's baked rows, because they include
                // records already materialized.
                foreach (BakedRecord row in hasLocal ? GetRestoringComfortRows(local) : GetComfortRows(bakedRows)) {
                    // Records destroyed during the restore are skipped; a null customId is matched
                    // as an empty string.
                    if (hasLocal && local.destroyed.Contains(row.customId ?? "")) continue;
                    // 100 is 10 squared, so only records strictly closer than 10 m count.
                    if ((point - row.position).sqrMagnitude >= 100f) continue;
                    GameObject prefab = ZNetScene.instance.GetPrefab(row.prefabHash);
                    Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                    // Pieces that have an m_comfortObject are skipped.
                    if (piece == null || piece.m_comfortObject != null) continue;
                    bool exists = false;
                    // Deduplicates by reference, so several baked copies of one prefab add its
                    // Piece once.
                    foreach (Piece present in pieces) if (ReferenceEquals(present, piece)) { exists = true; break; }
                    if (!exists) pieces.Add(piece);
                }
            }
        }
        /// <summary>
        /// Binds one BakingMaterials entry per BakeMaterial value, seeding defaults from the Marble
        /// and Metal entries that are removed afterwards.
        /// </summary>
        private void ConfigureBakeFilters(ConfigFile config) {
            // Marble and Metal are read first only to seed defaults, and are removed from the
            // config further down.
            bool marble = config.Bind("BakingMaterials", "Marble", true, (ConfigDescription)null).Value;
            bool metal = config.Bind("BakingMaterials", "Metal", true, (ConfigDescription)null).Value;
            // Assumes BakeMaterial values run from 0 without gaps, since each value is used both
            // as an index here and into BakeMaterialNames.
            bakeMaterials = new ConfigEntry<bool>[Enum.GetValues(typeof(BakeMaterial)).Length];
            for (int i = 0; i < bakeMaterials.Length; i++) {
                var material = (BakeMaterial)i;
                bool defaultValue = true;
                if (material == BakeMaterial.Marble) defaultValue = marble;
                else if (material == BakeMaterial.Iron ||
                         material == BakeMaterial.Copper || material == BakeMaterial.Flametal) defaultValue = metal;
                else if (material == BakeMaterial.CoreWood || material == BakeMaterial.DarkWood ||
                         material == BakeMaterial.DarkWoodRoofs || material == BakeMaterial.AshWood ||
                         material == BakeMaterial.Thatch || material == BakeMaterial.Timberwood ||
                         material == BakeMaterial.Finewood) defaultValue = bakeMaterials[(int)BakeMaterial.Wood].Value;
                else if (material == BakeMaterial.Crystal || material == BakeMaterial.Ice) defaultValue = bakeMaterials[(int)BakeMaterial.Other].Value;
                // BepInEx uses defaultValue only when the key is absent from the config file; an
                // existing value is kept.
                bakeMaterials[i] = config.Bind("BakingMaterials", BakeMaterialNames[i], defaultValue,
                    BakeMaterialRussianNames[i] +
                    ". Allow NEW baking of this material group. False excludes the whole piece, including damaged " +
                    "pieces. Existing baked cells and restoration are unaffected. Host/server settings apply in " +
                    "multiplayer. Restart after editing.");
            }
            // Removing the seeding entries after the loop means later starts fall back to true for
            // them, which matters only for materials not yet written to the file.
            config.Remove(new ConfigDefinition("BakingMaterials", "Metal"));
            config.Remove(new ConfigDefinition("BakingMaterials", "Marble"));
            bakeDamagedPieces = config.Bind("Baking", "BakeDamagedPieces", true,
                "Allow damaged pieces within enabled material groups. False skips pieces below full health. " +
                "Does not repair pieces or affect restoration. True preserves previous behavior. Host/server " +
                "settings apply in multiplayer. Restart after editing.");
            // Writes the new entries and the removals to disk.
            config.Save();
        }
        /// <summary>
        /// Classifies a prefab into one BakeMaterial; the checks run in a fixed precedence, and the
        /// first match wins.
        /// </summary>
        private static BakeMaterial GetBakeMaterial(GameObject prefab) {
            // Fractured buildings are always Stone, before any component lookup.
            if (IsFracturedBuilding(prefab)) return BakeMaterial.Stone;
            WearNTear wear = prefab != null ? prefab.GetComponent<WearNTear>() : null;
            // Prefabs without WearNTear, including a null prefab, are Other.
            if (wear == null) return BakeMaterial.Other;
            int groups = 0;
            bool roofMaterial = false, finewoodMaterial = false;
            foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
            foreach (Material sharedMaterial in renderer.sharedMaterials) {
                // Collects one bit per group that GetMaterialGroup reports for any shared material
                // on any renderer, inactive children included.
                groups |= 1 << GetMaterialGroup(sharedMaterial);
                if (sharedMaterial != null && NormalizeMaterialName(sharedMaterial.name)
                        .Equals("finewood_log", StringComparison.OrdinalIgnoreCase)) finewoodMaterial = true;
                if (sharedMaterial != null && NormalizeMaterialName(sharedMaterial.name)
                        .Equals("RoofShingles", StringComparison.OrdinalIgnoreCase)) roofMaterial = true;
            }
            string prefabName = prefab.name;
            // 2048 is bit 11 and 1024 is bit 10; these bits or the name prefixes decide before the
            // material type is consulted, so e.g. a "crystal_" prefab is Crystal whatever its
            // WearNTear type.
            if ((groups & 2048) != 0 ||
                prefabName.StartsWith("crystal_", StringComparison.OrdinalIgnoreCase)) return BakeMaterial.Crystal;
            if ((groups & 1024) != 0 ||
                prefabName.StartsWith("Piece_flametal_", StringComparison.OrdinalIgnoreCase)) return BakeMaterial.Flametal;
            // 512 is bit 9, checked ahead of every name prefix below.
            if ((groups & 512) != 0) return BakeMaterial.Copper;
            if (prefabName.StartsWith("wood_roof", StringComparison.OrdinalIgnoreCase)) return BakeMaterial.Thatch;
            if (prefabName.StartsWith("darkwood_roof", StringComparison.OrdinalIgnoreCase)) return BakeMaterial.DarkWoodRoofs;
            if (prefabName.StartsWith("ashwood_", StringComparison.OrdinalIgnoreCase)) return BakeMaterial.AshWood;
            if (prefabName.StartsWith("darkwood_", StringComparison.OrdinalIgnoreCase)) return BakeMaterial.DarkWood;
            // Only when no bit or prefix above matched does the WearNTear material type decide;
            // unlisted types fall through to the further checks in default.
            switch (wear.m_materialType) {
                case WearNTear.MaterialType.Ashstone: return BakeMaterial.Grausten;
                case WearNTear.MaterialType.Marble: return BakeMaterial.Marble;
                case WearNTear.MaterialType.Stone: return BakeMaterial.Stone;
                case (WearNTear.MaterialType)7: return BakeMaterial.Ice;
                case WearNTear.MaterialType.Iron: return BakeMaterial.Iron;
                default:
                if (roofMaterial || prefabName.StartsWith("darkwood_roof", StringComparison.OrdinalIgnoreCase)) return BakeMaterial.DarkWoodRoofs;
                // In order: bit 4, bit 3, the finewood_log material, bit 5 and bit 6, each with
                // the single outcome shown.
                if ((groups & 16) != 0 ||
                    prefabName.StartsWith("ashwood_", StringComparison.OrdinalIgnoreCase)) return BakeMaterial.AshWood;
                if ((groups & 8) != 0 ||
                    prefabName.StartsWith("darkwood_", StringComparison.OrdinalIgnoreCase)) return BakeMaterial.DarkWood;
                if (finewoodMaterial) return BakeMaterial.Finewood;
                if ((groups & 32) != 0) return BakeMaterial.CoreWood;
                if ((groups & 64) != 0) return BakeMaterial.Thatch;
                // Then HardWood and Wood both give Wood, one more cast type gives Timberwood, and
                // anything else is Other.
                switch (wear.m_materialType) {
                    case WearNTear.MaterialType.HardWood:
                    case WearNTear.MaterialType.Wood: return BakeMaterial.Wood;
                }
                if (wear.m_materialType == (WearNTear.MaterialType)8) return BakeMaterial.Timberwood;
                return BakeMaterial.Other;
            }
        }
        /// <summary>
        /// Decides whether a new bake may include this prefab, applying the material filter and
        /// then the full-health rule.
        /// </summary>
        private bool IsNewBakeAllowed(GameObject prefab, ZDO zdo) {
            // Pieces named piece_dvergr_stake_wall or carrying an Aoe component are never baked,
            // whatever the config says.
            if (IsFunctionalDamagePrefab(prefab)) return false;
            bool allMaterialsEnabled = bakeMaterials == null;
            if (!allMaterialsEnabled) {
                allMaterialsEnabled = true;
                // One disabled group is enough to turn on per-prefab classification.
                foreach (ConfigEntry<bool> filter in bakeMaterials) if (!filter.Value) { allMaterialsEnabled = false; break; }
            }
            bool damagedPiecesEnabled = bakeDamagedPieces == null || bakeDamagedPieces.Value;
            // With every filter open the prefab and ZDO are not inspected, so even a null prefab
            // passes here.
            if (allMaterialsEnabled && damagedPiecesEnabled) return true;
            // Once any filter is active, a null prefab cannot be classified and is rejected.
            if (prefab == null) return false;
            if (!allMaterialsEnabled && !bakeMaterials[(int)GetBakeMaterial(prefab)].Value) return false;
            // Damaged pieces allowed: the material check alone decides.
            if (damagedPiecesEnabled) return true;
            // Fractured buildings use their own undamaged test rather than a WearNTear health
            // value.
            if (IsFracturedBuilding(prefab)) return IsUndamagedFracturedBuilding(prefab, zdo);
            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear == null || zdo == null) return false;
            // Health comes from the ZDO snapshot; NaN, a missing WearNTear or a missing ZDO all
            // reject. It must reach the prefab's full m_health: with 400, a snapshot of 399.5 is
            // rejected and 400 passes.
            float health = SnapshotWearHealth(wear, zdo);
            return !float.IsNaN(health) && health >= wear.m_health;
        }
        /// <summary>
        /// Searches inactive children too, so an Aoe anywhere in the hierarchy marks the prefab.
        /// </summary>
        private static bool IsFunctionalDamagePrefab(GameObject prefab) {
            return prefab != null && (prefab.name.Equals("piece_dvergr_stake_wall", StringComparison.OrdinalIgnoreCase) ||
                prefab.GetComponentsInChildren<Aoe>(true).Length != 0);
        }
    }
}
