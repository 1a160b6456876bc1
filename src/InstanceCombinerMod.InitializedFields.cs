/*
 * Declares and initializes every instance field of the plugin class in one place: collections
 * keyed by Vector2Int grid cells, by ZDOID, by long peer ids, by renderers and by records, plus
 * scratch lists, fixed-size buffers and frame markers. All collections exist from construction.
 * Most fields are readonly, so their references never change and any change to them is made in
 * place. Five ConditionalWeakTable fields attach data to objects without keeping those objects
 * alive. No logic runs here; these fields are the state that the class's other methods share.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        /// <summary>
        /// A ConditionalWeakTable holds its keys weakly and matches them by reference, so an entry
        /// vanishes once its list is otherwise unreferenced, and two lists with equal contents are
        /// still separate keys.
        /// </summary>
        private readonly ConditionalWeakTable<List<BakedRecord>, ComfortRows> comfortRows = new ConditionalWeakTable<List<BakedRecord>, ComfortRows>();
        /// <summary>
        /// Keyed weakly by RestoreSupportCell; the stored record list stays reachable through this
        /// table only while that cell object is alive.
        /// </summary>
        private readonly ConditionalWeakTable<RestoreSupportCell, List<BakedRecord>> restoringComfortRows = new ConditionalWeakTable<RestoreSupportCell, List<BakedRecord>>();
        /// <summary>
        /// A HashSet ignores repeated adds, so requesting the same cell several times leaves one
        /// entry.
        /// </summary>
        private readonly HashSet<Vector2Int> pendingClientRebakes = new HashSet<Vector2Int>();
        /// <summary>
        /// Unlike the weak tables, this Dictionary references each Character key strongly, and the
        /// key stays in the table until it is removed explicitly.
        /// </summary>
        private readonly Dictionary<Character, MobCollisionState> mobCollisionStates = new Dictionary<Character, MobCollisionState>();
        private readonly Dictionary<Vector2Int, float> actorCollisionRetention = new Dictionary<Vector2Int, float>();
        private readonly Dictionary<GpuDrawGroup, CrystalBatchState> crystalBatches = new Dictionary<GpuDrawGroup, CrystalBatchState>();
        private readonly List<CrystalBatchState> submittedCrystalBatches = new List<CrystalBatchState>();
        /// <summary>
        /// These scratch collections are readonly, so the same instances last for the plugin's
        /// lifetime, and their contents persist between uses unless they are cleared.
        /// </summary>
        private readonly HashSet<Renderer> crystalTransparentCandidates = new HashSet<Renderer>();
        private readonly List<Renderer> crystalRendererScratch = new List<Renderer>();
        private readonly CrystalExternalBarriers crystalSharedBarriers = new CrystalExternalBarriers();
        private readonly List<Bounds> crystalVisibleExternalBounds = new List<Bounds>();
        private readonly List<Bounds> crystalExternalBounds = new List<Bounds>();
        private readonly List<ReflectionProbeBlendInfo> crystalProbeScratch = new List<ReflectionProbeBlendInfo>();
        private readonly List<Material> crystalMaterialScratch = new List<Material>();
        /// <summary>
        /// Both frame markers start at -1, below any non-negative frame number, so the first
        /// comparison against a real frame cannot match.
        /// </summary>
        private int crystalSceneLastFrame = -1;
        private int crystalEnvironmentFrame = -1;
        private readonly Dictionary<int, CrystalProbeSnapshot> crystalProbeSnapshots = new Dictionary<int, CrystalProbeSnapshot>();
        /// <summary>
        /// Starts as a zero-length array rather than null, so Length reads 0 and loops over it do
        /// nothing until a new array is assigned; the field is not readonly so it can be replaced.
        /// </summary>
        private Light[] crystalFrameLights = new Light[0];
        private ReflectionProbe[] crystalFrameProbes = new ReflectionProbe[0];
        private readonly Dictionary<int, bool> crystalUniformProbeChecks = new Dictionary<int, bool>();
        /// <summary>
        /// Same pattern: an empty array, with its companion frame marker at -1 until the first
        /// fill.
        /// </summary>
        private CrystalSimpleLight[] crystalSimpleLights = new CrystalSimpleLight[0];
        private int crystalSimpleLightFrame = -1;
        /// <summary>
        /// All four buffers have length 4, so indexes 0 to 3 are valid in each and index 4 throws
        /// IndexOutOfRangeException; the arrays themselves cannot be resized, only overwritten.
        /// </summary>
        private readonly Vector4[] crystalSimplePositions = new Vector4[4];
        private readonly Vector4[] crystalSimpleColors = new Vector4[4];
        private readonly Vector4[] crystalSimpleDirections = new Vector4[4];
        private readonly float[] crystalSimpleScores = new float[4];
        private readonly CrystalBatchPlanner crystalUnifiedPlanner = new CrystalBatchPlanner();
        private readonly List<CrystalBatchState> crystalUnifiedSources = new List<CrystalBatchState>();
        private readonly Dictionary<CrystalBatchState, int> crystalUnifiedKinds = new Dictionary<CrystalBatchState, int>();
        private readonly List<CrystalBatchState> crystalUnifiedMaterials = new List<CrystalBatchState>();
        /// <summary>
        /// String keys here use the default string comparer, which is ordinal and case-sensitive,
        /// matching the explicit StringComparer.Ordinal used on other fields.
        /// </summary>
        private readonly Dictionary<string, CrystalBatchState> crystalUnifiedDrawSources = new Dictionary<string, CrystalBatchState>();
        private readonly Dictionary<CrystalUnifiedBindingKey, string> crystalUnifiedReflections = new Dictionary<CrystalUnifiedBindingKey, string>();
        private readonly Dictionary<MaterialPropertyBlock, string> crystalUnifiedBlockNames = new Dictionary<MaterialPropertyBlock, string>();
        private readonly Dictionary<string, MaterialPropertyBlock> crystalUnifiedBlocks = new Dictionary<string, MaterialPropertyBlock>();
        /// <summary>
        /// The fully qualified System.Collections.Generic.List&lt;string&gt; is the same type as
        /// List&lt;string&gt; elsewhere in the file.
        /// </summary>
        private readonly System.Collections.Generic.List<string> crystalUnifiedNames = new System.Collections.Generic.List<string>();
        private readonly Dictionary<MaterialPropertyBlock, string> crystalUnifiedPreviousNames = new Dictionary<MaterialPropertyBlock, string>();
        private readonly Dictionary<CrystalBatchState, int> crystalUnifiedMembership = new Dictionary<CrystalBatchState, int>();
        /// <summary>
        /// Starts with the text "not-submitted", so reading it before any submission yields that
        /// text instead of null.
        /// </summary>
        private string crystalUnifiedRejectReason = "not-submitted";
        /// <summary>
        /// The argument 1 sets only the initial capacity; Count starts at 0 and the list grows if
        /// more items are added.
        /// </summary>
        private readonly List<Vector4> crystalSharedAmbientReadback = new List<Vector4> (1);
        /// <summary>
        /// Fixed at seven Vector4 slots, indexes 0 to 6.
        /// </summary>
        private readonly Vector4[] crystalSharedAmbientVectors = new Vector4[7];
        private readonly List<MeshRenderer> submittedCrystalVisuals = new List<MeshRenderer>();
        /// <summary>
        /// A Queue returns items first in, first out, so guards are dequeued in the order they were
        /// enqueued.
        /// </summary>
        private readonly Queue<ZoneBodyGuard> dedicatedCollisionQueue = new Queue<ZoneBodyGuard> ();
        private readonly ConditionalWeakTable<MeshRenderer, RainDrawData> rainDrawData = new ConditionalWeakTable<MeshRenderer, RainDrawData>();
        private readonly ConditionalWeakTable<BaseAI, AiCharacterReference> aiCharacters = new ConditionalWeakTable<BaseAI, AiCharacterReference>();
        private readonly HashSet<Vector2Int> partialGpuVisualCells = new HashSet<Vector2Int>();
        private readonly HashSet<Vector2Int> attemptedInvalidCacheRecoveryCells = new HashSet<Vector2Int>();

        /// <summary>
        /// The Harmony instance is built during field initialization, before any Unity callback
        /// runs, and Harmony tags every patch made through it with this id, so those patches can
        /// later be removed together without affecting other ids.
        /// </summary>
        private readonly Harmony harmony = new Harmony("com.pup.instancecombiner.safe");
        private readonly Dictionary<Vector2Int, GameObject> clusters = new Dictionary<Vector2Int, GameObject>();
        private readonly Dictionary<Vector2Int, List<Mesh>> generatedMeshes = new Dictionary<Vector2Int, List<Mesh>>();
        private readonly Dictionary<Vector2Int, List<BakedRecord>> records = new Dictionary<Vector2Int, List<BakedRecord>>();
        private readonly Dictionary<Vector2Int, string> cacheIds = new Dictionary<Vector2Int, string>();
        /// <summary>
        /// Ordinal comparison is culture-independent and case-sensitive: "Stone" and "stone" are
        /// separate keys.
        /// </summary>
        private readonly Dictionary<string, Material> materialCopies = new Dictionary<string, Material>(StringComparer.Ordinal);
        private readonly HashSet<Vector2Int> failedCacheCells = new HashSet<Vector2Int>();
        private readonly HashSet<Vector2Int> staleCleanupPending = new HashSet<Vector2Int> ();
        private readonly HashSet<Vector2Int> pendingWorldSaveRestores = new HashSet<Vector2Int> ();
        /// <summary>
        /// Each cell maps to its own HashSet of ZDOIDs, so one id can appear under several cells
        /// but only once per cell.
        /// </summary>
        private readonly Dictionary<Vector2Int, HashSet<ZDOID>> pendingRestoredInstances = new Dictionary<Vector2Int, HashSet<ZDOID>> ();
        private readonly Dictionary<ZDOID, List<MeshRenderer>> hiddenRenderers = new Dictionary<ZDOID, List<MeshRenderer>>();
        private readonly Dictionary<ZDOID, List<LODGroup>> hiddenLodGroups = new Dictionary<ZDOID, List<LODGroup>>();
        /// <summary>
        /// UnityEngine.Vector2Int, written in full here, is the same type as the Vector2Int used by
        /// the other cell-keyed fields, so keys can move between these sets.
        /// </summary>
        private readonly HashSet<UnityEngine.Vector2Int> gpuCacheReadyCells = new HashSet<UnityEngine.Vector2Int>();
        private readonly HashSet<UnityEngine.Vector2Int> suppressedVisualCells = new HashSet<UnityEngine.Vector2Int>();
        private readonly HashSet<UnityEngine.Vector2Int> startupVisualBatchCells = new HashSet<UnityEngine.Vector2Int>();
        private readonly HashSet<UnityEngine.Vector2Int> warmingStartupCells = new HashSet<UnityEngine.Vector2Int>();
        private readonly HashSet<UnityEngine.Vector2Int> revealedStartupCells = new HashSet<UnityEngine.Vector2Int>();
        private readonly HashSet<UnityEngine.Vector2Int> loadingCells = new HashSet<UnityEngine.Vector2Int>();
        private readonly HashSet<UnityEngine.Vector2Int> singlePlayerFullGpuCells = new HashSet<UnityEngine.Vector2Int>();
        /// <summary>
        /// The bool value allows three states per cell: absent, present with false and present with
        /// true; TryGetValue distinguishes absent from false.
        /// </summary>
        private readonly Dictionary<UnityEngine.Vector2Int, bool> colliderCellActive = new Dictionary<UnityEngine.Vector2Int, bool>();
        private readonly Dictionary<UnityEngine.Vector2Int, HashSet<string>> protectedSupportColliders = new Dictionary<UnityEngine.Vector2Int, HashSet<string>>();
        private readonly HashSet<UnityEngine.Vector2Int> highlightSuppressedCells = new HashSet<UnityEngine.Vector2Int>();
        private readonly HashSet<UnityEngine.Vector2Int> multiplayerStartupProgressCells = new HashSet<UnityEngine.Vector2Int>();
        private readonly HashSet<UnityEngine.Vector2Int> multiplayerStartupReadyCells = new HashSet<UnityEngine.Vector2Int>();

        private string worldName = "";

        private readonly Dictionary<int, Material> highlightMaterials = new Dictionary<int, Material>();
        private readonly Dictionary<MeshRenderer, Material[]> highlightedClusterMaterials = new Dictionary<MeshRenderer, Material[]>();
        /// <summary>
        /// A SortedDictionary enumerates keys in ascending order, so with queues under keys 2 and 0
        /// the queue for 0 is visited first, and each queue yields its colliders first in, first
        /// out.
        /// </summary>
        private readonly SortedDictionary<int, Queue<PendingCollider>> pendingColliders = new SortedDictionary<int, Queue<PendingCollider>>();
        private readonly Dictionary<Vector2Int, List<GpuDrawGroup>> gpuBakedGroups = new Dictionary<Vector2Int, List<GpuDrawGroup>>();
        private readonly HashSet<UnityEngine.Material> retiredGpuMaterials = new HashSet<UnityEngine.Material> ();
        private readonly Dictionary<Vector2Int, List<MeshRenderer>> gpuClusterHidden = new Dictionary<Vector2Int, List<MeshRenderer>>();
        /// <summary>
        /// Maps each cell to its own list of renderers; the wrapped declaration is an ordinary
        /// Dictionary&lt;Vector2Int, List&lt;MeshRenderer&gt;&gt;.
        /// </summary>
        private readonly Dictionary<UnityEngine.Vector2Int, System.Collections.Generic.List<UnityEngine.MeshRenderer>> precipitationRenderers =
            new Dictionary<UnityEngine.Vector2Int, System.Collections.Generic.List<UnityEngine.MeshRenderer>>();
        /// <summary>
        /// These three dictionaries share the MeshRenderer key type and store separately a
        /// renderer's enabled flag, layer and shadow casting mode, so any one of them can be looked
        /// up independently.
        /// </summary>
        private readonly Dictionary<MeshRenderer, bool> skyAlphaPreviousEnabled = new Dictionary<MeshRenderer, bool>();
        private readonly Dictionary<MeshRenderer, int> skyAlphaPreviousLayer = new Dictionary<MeshRenderer, int>();
        private readonly Dictionary<MeshRenderer, ShadowCastingMode> skyAlphaPreviousShadowMode = new Dictionary<MeshRenderer, ShadowCastingMode>();
        /// <summary>
        /// Six entries, one for each plane of a camera frustum.
        /// </summary>
        private readonly Plane[] gpuFrustumPlanes = new Plane[6];
        private readonly Dictionary<Vector2Int, Bounds> gpuCellWorldBounds = new Dictionary<Vector2Int, Bounds>();
        private readonly Dictionary<Vector2Int, bool> gpuCellCameraVisible = new Dictionary<Vector2Int, bool>();
        /// <summary>
        /// Starts true, so the visibility state counts as stale before any check has been made.
        /// </summary>
        private bool gpuCullVisibilityDirty = true;
        private int meshStreamingBudgetFrame = -1;

        /// <summary>
        /// Peer state is keyed by long ids; the HashSet holds each peer once, and the dictionary
        /// stores one float per peer.
        /// </summary>
        private readonly HashSet<long> multiplayerVerifiedPeers = new HashSet<long>();
        private readonly Dictionary<long, float> multiplayerPeerFirstSeen = new Dictionary<long, float>();
        private readonly Dictionary<Vector2Int, RemoteCellManifest> multiplayerRemoteCells = new Dictionary<Vector2Int, RemoteCellManifest>();
        private readonly HashSet<Vector2Int> multiplayerRequestedCells = new HashSet<Vector2Int>();
        private readonly HashSet<Vector2Int> multiplayerPendingLoadCells = new HashSet<Vector2Int>();
        private readonly Dictionary<Vector2Int, int> multiplayerBuildGenerations = new Dictionary<Vector2Int, int>();
        private readonly HashSet<Vector2Int> multiplayerPendingVanillaRestore = new HashSet<Vector2Int>();
        private readonly Dictionary<ZDOID, Vector2Int> multiplayerRestoreTrackedZdos = new Dictionary<ZDOID, Vector2Int>();
        private readonly Dictionary<Vector2Int, List<ZNetView>> multiplayerRestoredViews = new Dictionary<Vector2Int, List<ZNetView>>();
        private readonly HashSet<long> multiplayerSendingPeers = new HashSet<long>();
        /// <summary>
        /// Pending acknowledgements are stored as strings, so a duplicate add leaves one entry.
        /// </summary>
        private readonly HashSet<string> multiplayerPendingChunkAcks = new HashSet<string>();
        private readonly Dictionary<Vector2Int, List<BakedRecord>> multiplayerDiskCachedRecords = new Dictionary<Vector2Int, List<BakedRecord>>();
        /// <summary>
        /// A per-cell index from string keys to queues of records; within each key, records come
        /// out in the order they were enqueued.
        /// </summary>
        private readonly Dictionary<Vector2Int, Dictionary<string, Queue<BakedRecord>>> multiplayerRemoteCreationIndex =
            new Dictionary<Vector2Int, Dictionary<string, Queue<BakedRecord>>>();
        private readonly Dictionary<ZDOID, ZDO> multiplayerSuppressedRemoteZdos = new Dictionary<ZDOID, ZDO>();
        /// <summary>
        /// Ordinal, case-sensitive string keys, each mapped to a single cell.
        /// </summary>
        private readonly Dictionary<string, Vector2Int> multiplayerSuppressedStableCells =
            new Dictionary<string, Vector2Int>(StringComparer.Ordinal);
        private readonly Dictionary<Vector2Int, HashSet<long>> multiplayerPendingRestoreAcks = new Dictionary<Vector2Int, HashSet<long>>();
        private readonly Dictionary<Vector2Int, Dictionary<long, float>> multiplayerRestoreProgress = new Dictionary<Vector2Int, Dictionary<long, float>>();
        private readonly HashSet<Vector2Int> multiplayerRemotePhysicsReady = new HashSet<Vector2Int>();
        private readonly HashSet<Vector2Int> multiplayerProvisionalVisualCells = new HashSet<Vector2Int>();
        private readonly HashSet<Vector2Int> multiplayerProvisionalBuildsInProgress = new HashSet<Vector2Int>();
        private readonly HashSet<Vector2Int> multiplayerRemoteBuildsInProgress = new HashSet<Vector2Int>();
        private readonly HashSet<Vector2Int> multiplayerRemoteBuildsExecuting = new HashSet<Vector2Int>();
        private readonly Dictionary<Vector2Int, List<RemoteVisualHandoff>> multiplayerPendingVisualHandoffs = new Dictionary<Vector2Int, List<RemoteVisualHandoff>>();
        private readonly Dictionary<Vector2Int, int> multiplayerGpuSubmittedFrames = new Dictionary<Vector2Int, int>();
        private readonly Dictionary<Vector2Int, int> multiplayerHandoffPublishedFrames = new Dictionary<Vector2Int, int>();
        private readonly Dictionary<Vector2Int, float> multiplayerHandoffPublishedTimes = new Dictionary<Vector2Int, float>();
        private readonly Dictionary<Vector2Int, RemoteFinalVisualHandoff> multiplayerPendingFinalVisualHandoffs =
            new Dictionary<Vector2Int, RemoteFinalVisualHandoff>();
        private readonly Dictionary<Vector2Int, RemoteProvisionalVisualPublication> multiplayerPendingProvisionalVisualPublications =
            new Dictionary<Vector2Int, RemoteProvisionalVisualPublication>();
        private readonly Dictionary<Vector2Int, float> multiplayerPortalPrewarmUntil = new Dictionary<Vector2Int, float>();
        /// <summary>
        /// Integer markers start at -1 and the float at -1f, values below any non-negative frame
        /// number or time, so they read as not yet set.
        /// </summary>
        private int multiplayerDedicatedBudgetFrame = -1;
        private int multiplayerDedicatedLastProvisionalStartFrame = -1;
        private long multiplayerLastReceivedManifestRevision = -1;
        private float multiplayerSpawnSafetyReadySince = -1f;
        private readonly Dictionary<Vector2Int, HashSet<long>> multiplayerPendingBakeReady = new Dictionary<Vector2Int, HashSet<long>>();
        /// <summary>
        /// HashSet&lt;Vector3&gt; uses Vector3.Equals, which compares components exactly, so two
        /// points that differ only in the last float bit are stored as separate entries.
        /// </summary>
        private readonly HashSet<Vector3> navUniquePoints = new HashSet<Vector3>();
        /// <summary>
        /// List&lt;T&gt; does not override equality, so this set matches lists by reference and two
        /// lists holding the same pairs are distinct members.
        /// </summary>
        private readonly HashSet<List<KeyValuePair<Vector3, UnityEngine.AI.NavMeshLinkInstance>>> replacingNavLinks =
            new HashSet<List<KeyValuePair<Vector3, UnityEngine.AI.NavMeshLinkInstance>>>();
        private readonly Dictionary<Vector2Int, PlantSupportCell> plantSupports = new Dictionary<Vector2Int, PlantSupportCell>();
        /// <summary>
        /// Each GameObject maps to its own set of meshes, and the dictionary references both the
        /// objects and the meshes strongly until their entries are removed.
        /// </summary>
        private readonly Dictionary<UnityEngine.GameObject, System.Collections.Generic.HashSet<UnityEngine.Mesh>> remoteOwnedColliderMeshes =
            new Dictionary<UnityEngine.GameObject, System.Collections.Generic.HashSet<UnityEngine.Mesh>>();
        private readonly HashSet<UnityEngine.Vector2Int> verifiedRemoteReplacements = new HashSet<UnityEngine.Vector2Int>();
        private readonly HashSet<GameObject> validatedReplacementRoots = new HashSet<GameObject> ();
        private readonly Dictionary<GameObject, string> validatedReplacementCacheIds = new Dictionary<GameObject, string> ();
        private readonly Dictionary<UnityEngine.Vector2Int, float> replacementRetryAt = new Dictionary<UnityEngine.Vector2Int, float>();
        private readonly Dictionary<Vector2Int, int> expectedReplacementSolids = new Dictionary<Vector2Int, int>();

        /// <summary>
        /// Another weak table, keyed by BakedRecord, so the attached StateText is dropped along
        /// with its record.
        /// </summary>
        private readonly ConditionalWeakTable<BakedRecord, StateText> stateText = new ConditionalWeakTable<BakedRecord, StateText>();
        private int remoteRestoreWorkFrame = -1;
        private readonly Dictionary<Vector2Int, RestoreSupportCell> restoreSupportCells = new Dictionary<Vector2Int, RestoreSupportCell>();
        /// <summary>
        /// Ordinal string keys map to ZNetView references, one view per key.
        /// </summary>
        private readonly Dictionary<string, ZNetView> restoreSupportViews = new Dictionary<string, ZNetView>(StringComparer.Ordinal);
        private readonly Dictionary<Vector2Int, RoofQueryIndex> inactiveRoofQueries = new Dictionary<Vector2Int, RoofQueryIndex>();
        private readonly List<Collider> roofQueryEnabled = new List<Collider>();
        /// <summary>
        /// Per-cell state for the fast collider path, including a set of string names per cell in
        /// which each name appears at most once.
        /// </summary>
        private readonly Dictionary<Vector2Int, FastColliderCellState> fastColliderCells = new Dictionary<Vector2Int, FastColliderCellState>();
        private readonly Dictionary<Vector2Int, HashSet<string>> fastLoadedSubclusters = new Dictionary<Vector2Int, HashSet<string>>();
        private readonly Dictionary<Vector2Int, Vector3> singlePlayerFastFocus = new Dictionary<Vector2Int, Vector3>();
        private readonly Dictionary<Vector2Int, float> singlePlayerFastRetainUntil = new Dictionary<Vector2Int, float>();
        private readonly HashSet<Vector2Int> singlePlayerDormantCells = new HashSet<Vector2Int>();
        private readonly Dictionary<Vector2Int, float> singlePlayerFastLastUsed = new Dictionary<Vector2Int, float>();
        /// <summary>
        /// Per-cell records of prepared GPU reads and handoff start times, each cell holding at
        /// most one value of each kind.
        /// </summary>
        private readonly Dictionary<Vector2Int, PreparedGpuRead> singlePlayerPreparedGpuReads = new Dictionary<Vector2Int, PreparedGpuRead>();
        private readonly Dictionary<Vector2Int, float> singlePlayerVisualHandoffStarted = new Dictionary<Vector2Int, float>();
        private readonly HashSet<Vector2Int> fastWaitingBodyCells = new HashSet<Vector2Int>();
        private readonly HashSet<Vector2Int> singlePlayerStartupCurtainCells = new HashSet<Vector2Int>();
        private readonly HashSet<Vector2Int> singlePlayerVisualHandoffNeedsParking = new HashSet<Vector2Int>();
        private readonly HashSet<Vector2Int> singlePlayerReparkRunning = new HashSet<Vector2Int>();
        private readonly HashSet<Vector2Int> invalidCacheRecoveryCells = new HashSet<Vector2Int>();
        /// <summary>
        /// Each cell maps to its own list of ZNetView references, and a list may contain
        /// duplicates.
        /// </summary>
        private readonly Dictionary<Vector2Int, List<ZNetView>> pendingSoloBakePublications =
            new Dictionary<Vector2Int, List<ZNetView>>();
        /// <summary>
        /// Per-cell bool readiness, with a frame marker starting at -1 until first set.
        /// </summary>
        private readonly Dictionary<Vector2Int, bool> wearLoadingReadiness = new Dictionary<Vector2Int, bool>();
        private int wearReadinessFrame = -1;
        private readonly Dictionary<Vector2Int, int> zoneTransitions = new Dictionary<Vector2Int, int>();
        private readonly HashSet<ZoneBodyGuard> zoneBodies = new HashSet<ZoneBodyGuard>();
        private readonly HashSet<Vector2Int> activeBodyCollisionCells = new HashSet<Vector2Int>();
        /// <summary>
        /// Maps a long id to the set of long ids recorded for it, so each one is counted once per
        /// key.
        /// </summary>
        private readonly Dictionary<long, HashSet<long>> zoneAcks = new Dictionary<long, HashSet<long>>();
        /// <summary>
        /// Two maps from long ids to grid cells; an id can map to only one cell in each.
        /// </summary>
        private readonly Dictionary<long, Vector2Int> remoteZoneTickets = new Dictionary<long, Vector2Int>();
        private readonly Dictionary<long, Vector2Int> activeZoneTickets = new Dictionary<long, Vector2Int>();
    }
}
