/*
 * Keeps "baked" building pieces parked away from their stored positions. It moves them back only
 * while vanilla writes the world save, and also runs the guest side of multiplayer cell sync.
 * BeforeVanillaWorldSave restores each baked ZDO to the position and cell stored on it and starts
 * ReparkAfterVanillaSave. That coroutine waits until the same ZNet stops saving, drops cells
 * queued in pendingWorldSaveRestores and reparks the remaining cells. On a guest,
 * MultiplayerUpdate runs each frame: it resets the session when the server changes or the
 * connection closes, times out transfers and requests, and sends hellos until a manifest arrives.
 * It also drives cell queues and portal prewarming, where remote GPU builds are throttled per
 * frame against a dedicated server's streaming. The shared records, clusters and multiplayer sets
 * tie these paths together, and multiplayerBuildSession marks queued build coroutines from an
 * older session as stale.
 */
#pragma warning disable CS1591
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Debug = UnityEngine.Debug;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        /// <summary>
        /// Lazily reflects over every instance field of ZDOMan and scans each one that holds an
        /// IDictionary, yielding its ZDO values. A field whose read throws is skipped, so with no
        /// ZDOMan.instance the instance-field reads throw and nothing is yielded.
        /// </summary>
        static IEnumerable<ZDO> EnumerateAllWorldZdos()
        {
            // A ZDO kept in more than one dictionary is yielded only at its first occurrence,
            // keyed by m_uid.
            var yielded = new HashSet<ZDOID>();

            foreach (var field in typeof(ZDOMan).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                object raw;
                try { raw = field.GetValue(ZDOMan.instance); } catch { continue; }
                if (!(raw is IDictionary dict)) continue;
                foreach (DictionaryEntry de in dict)
                {
                    if (!(de.Value is ZDO z) || !yielded.Add(z.m_uid)) continue;
                    yield return z;
                }
            }
        }

        static string FormatFloat(float value)
        {
            // "R" asks for a round-trippable form and the invariant culture always uses '.', so
            // parsing the text back gives the same float on any locale.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns how many baked ZDOs were moved back; guests and a missing ZDOMan restore nothing
        /// and return 0.
        /// </summary>
        int RestoreCoordinatesForVanillaSave(string reason)
        {
            int restored = 0;
            if (IsMultiplayerGuest()) return restored;
            if (ZDOMan.instance == null) return restored;

            var index = BuildStableZdoIndex();
            foreach (var pair in records)
            {
                foreach (var record in pair.Value)
                {
                    var zdo = ResolveRecordZdo(record, pair.Key, index, true);
                    // Only ZDOs still flagged with BakedKey are touched; unresolved or unflagged
                    // records are not counted.
                    if (zdo == null || !zdo.GetBool(BakedKey, false)) continue;
                    // The original position stored on the ZDO wins; the record's position is used
                    // only when the ZDO has no PositionKey value.
                    Vector3 original = zdo.GetVec3(PositionKey, record.position);
                    // The sector is read from CellXKey/CellZKey, and each axis falls back to the
                    // cell computed from the original position when its key is absent.
                    var originalCell = new Vector2Int(zdo.GetInt(CellXKey, GetCell(original).x), zdo.GetInt(CellZKey, GetCell(original).y));
                    RestoreZdoPositionAndSector(zdo, original, originalCell);
                    ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                    // A live instance is moved too, so the scene object matches the restored ZDO
                    // during the save.
                    if (view != null) view.transform.position = original;
                    restored++;
                }
            }
            return restored;
        }

        void ReparkBakedCell(Vector2Int cell)
        {
            // Multiplayer staging owns these hidden rows until the client has
            // completed its private pasted build. Reparking changes saved ZDO
            // fields immediately, which the staging path must remain free of.
            if (IsMultiplayerRemoteCell(cell)) return;
            // Cells with no records, or no ZDOMan, have nothing to park.
            if (!records.TryGetValue(cell, out var cellRecords) || ZDOMan.instance == null) return;
            // This runs in an immediate save callback. Use stable player anchors
            // only; never request a world sector dump or create world-wide ZDO
            // fanout just to restore a private save marker.
            var index = GetStableZdoIndex(false);
            foreach (var record in cellRecords)
            {
                ZDO zdo = ResolveRecordZdo(record, cell, index, true);
                // Records whose ZDO cannot be resolved or is not owned by this cell are left where
                // they are.
                if (!IsZdoOwnedByCell(zdo, cell)) continue;
                uint id = zdo.m_uid.ID;
                Vector3 original = zdo.GetVec3(PositionKey, record.position);
                // Spreads parked ZDOs over a 200 by 200 grid of 0.05-unit steps from
                // ParkingCoordinate, keeping the original height. Example: id 12345 gives 12345 %
                // 200 = 145, so x is ParkingCoordinate + 7.25. It also gives (12345 / 200) % 200 =
                // 61, so z is ParkingCoordinate + 3.05.
                Vector3 parked = new Vector3(ParkingCoordinate + (id % 200u) * 0.05f, original.y, ParkingCoordinate + ((id / 200u) % 200u) * 0.05f);
                zdo.SetPosition(parked);
                ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                if (view != null)
                {
                    view.transform.position = parked;
                    // The moved view's original renderers are hidden as well as relocated.
                    HideOriginalRenderers(view);
                }
            }
        }

        IEnumerator ReparkBakedCellStreaming(Vector2Int cell, float handoffStarted)
        {
            // Runs the streaming repark inside GuardZoneTransition under the "repark" label.
            return GuardZoneTransition(cell, ReparkBakedCellStreamingCore(cell, handoffStarted), "repark");
        }

        IEnumerator ReparkBakedCellStreamingCore(Vector2Int cell, float handoffStarted)
        {
            // When nothing can be parked, the three single-player handoff/repark markers for the
            // cell are still cleared so the cell is not left marked as running.
            if (!records.TryGetValue(cell, out var cellRecords) || ZDOMan.instance == null)
            {
                singlePlayerVisualHandoffNeedsParking.Remove(cell);
                singlePlayerVisualHandoffStarted.Remove(cell);
                singlePlayerReparkRunning.Remove(cell);
                yield break;
            }
            // The ZDOMan captured here lets the loop detect a world change between frames and
            // stop.
            var owner = ZDOMan.instance;
            var stableIndex = GetStableZdoIndex(false);
            int parked = 0;
            float stepStarted = Time.realtimeSinceStartup;
            foreach (var record in cellRecords)
            {
                // Stops early if ZDOMan was replaced or strict single-player fast mode ended; the
                // markers below are cleared either way.
                if (owner != ZDOMan.instance || !IsStrictSinglePlayerFastMode()) break;
                ZDO zdo = ResolveRecordZdo(record, cell, stableIndex, true);
                if (IsZdoOwnedByCell(zdo, cell))
                {
                    uint id = zdo.m_uid.ID;
                    Vector3 original = zdo.GetVec3(PositionKey, record.position);
                    Vector3 parkedPosition = new Vector3(ParkingCoordinate + (id % 200u) * 0.05f, original.y, ParkingCoordinate + ((id / 200u) % 200u) * 0.05f);
                    zdo.SetPosition(parkedPosition);
                    ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                    if (view != null)
                    {
                        view.transform.position = parkedPosition;
                        HideOriginalRenderers(view);
                    }
                    parked++;
                }

                // Yields for a frame once about 2 ms of real time has passed in this slice. The
                // check follows each record, so one record can overrun the budget.
                if ((Time.realtimeSinceStartup - stepStarted) * 1000f >= 2.0)
                {
                    yield return null;
                    stepStarted = Time.realtimeSinceStartup;
                }
            }
            // Reached both after a full pass and after an early break, so the cell is always
            // released from the handoff and repark sets here.
            singlePlayerVisualHandoffNeedsParking.Remove(cell);
            singlePlayerVisualHandoffStarted.Remove(cell);
            singlePlayerReparkRunning.Remove(cell);
        }

        IEnumerator ReparkAfterVanillaSave(ZNet saveNet)
        {
            // Waits one frame before polling IsSaving, then keeps waiting while this same ZNet is
            // still saving.
            yield return null;
            while (!applicationQuitting && ZNet.instance == saveNet && saveNet != null && saveNet.IsSaving()) yield return null;
            // If the game is quitting or the ZNet changed, no cleanup or repark happens, but the
            // in-progress flag below is still cleared.
            if (!applicationQuitting && ZNet.instance == saveNet && saveNet != null)
            {
                // Iterates a copy because the loop body edits sets that may share entries, and
                // pendingWorldSaveRestores is cleared only after the loop.
                foreach (var cell in pendingWorldSaveRestores.ToList())
                {
                    // A partial compatible cache would remain "valid" and could
                    // later pass the inspection hash. Remove it from both fast
                    // rows and disk so the next start cannot resurrect it.
                    records.Remove(cell);
                    cacheIds.Remove(cell);
                    failedCacheCells.Remove(cell);
                    attemptedInvalidCacheRecoveryCells.Remove(cell);
                    staleCleanupPending.Remove(cell);
                    DeleteCellCacheFiles(cell);
                }
                // Counted before Clear so the persist and broadcast step below runs only when at
                // least one cell was dropped.
                int repairedCells = pendingWorldSaveRestores.Count;
                pendingWorldSaveRestores.Clear();
                // Every remaining cell is reparked synchronously, using the same path as an
                // immediate save callback.
                foreach (var cell in records.Keys.ToList()) ReparkBakedCell(cell);
                if (repairedCells > 0)
                {
                    // Persists the removals and tells guests about the new manifest only when
                    // cells were actually discarded.
                    SaveState();
                    BroadcastMultiplayerManifest();
                }
            }
            safeSaveRestoreInProgress = false;
        }

        void BeforeVanillaWorldSave()
        {
            // The flag stays set until ReparkAfterVanillaSave finishes, so a second save request
            // meanwhile does not restore again or start a second coroutine.
            if (safeSaveRestoreInProgress || records.Count == 0) return;
            safeSaveRestoreInProgress = true;
            // Vanilla's world save can enumerate every placed ZDO. Put every
            // baked prefab back at its normal position only for that save;
            // the coroutine below reparks the cells once saving has finished.
            RestoreCoordinatesForVanillaSave("world save");
            StartCoroutine(ReparkAfterVanillaSave(ZNet.instance));
        }
        bool ShouldBlockSupportUpdate()
        {
            // While any collider or metadata work is pending, the guard deadline is pushed out by
            // SupportGuardGraceSeconds. Mathf.Max keeps a later deadline that is already set.
            // Example: if pending was last true at time 10, updates stay blocked until 10 +
            // SupportGuardGraceSeconds.
            bool pending = CollisionMetadataPending() || processing || activeColliderLoads > 0 || pendingSubClusterLoads > 0 || HasPendingSinglePlayerFastSupportColliders();
            if (pending) supportGuardUntil = Mathf.Max(supportGuardUntil, Time.time + SupportGuardGraceSeconds);

            // Spawning a grouped collider can briefly expose one or two frames
            // of incomplete nearby metadata. Keep the whole support recalculation
            // deferred through that window rather than destroying wood by
            // evaluating a half-published collider family.
            return pending || Time.time < supportGuardUntil;
        }

        bool IsUnbakedObjectNearActiveBakedCell(WearNTear wear)
        {
            // Only valid networked pieces that are not themselves baked can qualify.
            if (wear == null) return false;
            var view = wear.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            var zdo = view.GetZDO();
            if (zdo == null || zdo.GetBool(BakedKey, false)) return false;
            Vector2Int cell = GetCell(wear.transform.position);
            // Checks the object's cell and its eight neighbours. For cell (4, -2) that covers x
            // 3..5 and z -3..-1, and any one with a cluster returns true.
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    if (clusters.ContainsKey(new Vector2Int(cell.x + dx, cell.y + dz))) return true;
            return false;
        }

        // A late replacement attachment can briefly own an unchanged vanilla
        // support value and report grounded. If neighbouring metadata still
        // says this exact object was unsupported while a live replacement or
        // collider boundary exists, keep its previous value instead of
        // committing the transient change to collapse. Objects without
        // pending dependent collision are left to vanilla immediately.
        void PreserveDependentSupport(WearNTear wear, float previousSupport)
        {
            // Nothing to keep when there was no earlier support, or when the support field could
            // not be found.
            if (wear == null || previousSupport <= 0f || WearSupportField == null) return;
            float current = ReadWearSupport(wear);
            // Acts only when support fell and the native check reports no support; a rise, an
            // unchanged value or a supported piece is left alone.
            if (NativeHasSupport(wear) || current >= previousSupport) return;
            if (!DependentCollisionPending(wear)) return;
            // Writes the previous value to both the component field and the ZDO's s_support, so
            // the local value and the networked value agree.
            WearSupportField.SetValue(wear, previousSupport);
            var view = wear.GetComponent<ZNetView>();
            var zdo = view != null ? view.GetZDO() : null;
            if (zdo != null) zdo.Set(ZDOVars.s_support, previousSupport);
        }

        void ShowMessage(string message)
        {
            // Without a MessageHud the message is dropped silently.
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message, 0, null, false, true);
        }

        void LogMessage(BepInEx.Logging.LogLevel level, string message)
        {
            Logger.Log(level, message);
        }

        /// <summary>
        /// Writes the element count as an int32, then the array's raw bytes through a reused 64 KiB
        /// buffer. An empty array writes only the count. Example: 10000 Vector3 values are 120000
        /// bytes, written as chunks of 65536 and 54464 bytes.
        /// </summary>
        static unsafe void WriteMeshArray<T>(BinaryWriter writer, T[] values) where T : unmanaged
        {
            writer.Write(values.Length);
            // checked makes an oversized byte count throw OverflowException instead of wrapping.
            int byteCount = checked(values.Length * sizeof(T));
            if (byteCount == 0) return;
            var buffer = meshWriteBuffer ?? (meshWriteBuffer = new byte[64 * 1024]);
            fixed (T* source = values)
            {
                byte* bytes = (byte*)source;
                int offset = 0;
                while (offset < byteCount)
                {
                    int copy = Math.Min(buffer.Length, byteCount - offset);
                    Marshal.Copy((IntPtr)(bytes + offset), buffer, 0, copy);
                    if (!BitConverter.IsLittleEndian)
                    {
                        // On big-endian hosts each 4-byte group of the chunk is reversed before
                        // writing.
                        for (int i = 0; i < copy; i += sizeof(float)) Array.Reverse(buffer, i, sizeof(float));
                    }
                    writer.Write(buffer, 0, copy);
                    offset += copy;
                }
            }
        }

        bool IsMultiplayerGuest()
        {
            // Outside a session (no ZNet) this returns false, so single-player and menu code paths
            // count as host-side.
            return ZNet.instance != null && !ZNet.instance.IsServer();
        }

        bool IsMultiplayerRemoteCell(Vector2Int cell)
        {
            // Only a guest can own remote cells; on a host the map is ignored.
            return IsMultiplayerGuest() && multiplayerRemoteCells.ContainsKey(cell);
        }

        void InitializeMultiplayerSync()
        {
            // Resets every piece of guest and host sync state to its startup value and tears down
            // pending remote builds and visuals.
            pendingClientRebakes.Clear();
            ReleaseZoneBodyGuards();
            multiplayerRpc = null;
            multiplayerManifestReceived = false;
            multiplayerServerAdminAllowed = false;
            multiplayerRemoteServerDedicated = false;
            multiplayerStartupProgressCells.Clear();
            multiplayerStartupReadyCells.Clear();
            multiplayerStartupProgressCaptured = false;
            multiplayerStartupProgressCompleted = false;
            multiplayerLastReceivedManifestRevision = -1L;
            if (multiplayerSpawnSafety != null) UnityEngine.Object.Destroy(multiplayerSpawnSafety);
            multiplayerSpawnSafety = null;
            multiplayerRejected = false;
            multiplayerRemoteCells.Clear();
            multiplayerRequestedCells.Clear();
            multiplayerPendingLoadCells.Clear();
            multiplayerBuildGenerations.Clear();
            ReleaseSuppressedRemoteZdos(null);
            multiplayerPendingVanillaRestore.Clear();
            multiplayerRestoredViews.Clear();
            multiplayerStartupProgressCells.Clear();
            multiplayerStartupReadyCells.Clear();
            multiplayerStartupProgressCaptured = false;
            multiplayerStartupProgressCompleted = false;
            multiplayerRemotePhysicsReady.Clear();
            multiplayerProvisionalVisualCells.Clear();
            verifiedRemoteReplacements.Clear();
            replacementRetryAt.Clear();
            validatedReplacementRoots.Clear();
            validatedReplacementCacheIds.Clear();
            expectedReplacementSolids.Clear();
            multiplayerProvisionalBuildsInProgress.Clear();
            multiplayerRemoteBuildsInProgress.Clear();
            multiplayerRemoteBuildsExecuting.Clear();
            // Bumping the session makes every RunRemoteGpuBuild still queued see itself as stale.
            // It also stops that build's finally block from removing entries that belong to the
            // new session.
            multiplayerBuildSession++;
            DestroyPendingRemoteFinalVisualHandoffs();
            DestroyPendingRemoteProvisionalVisualPublications();
            multiplayerPendingVisualHandoffs.Clear();
            multiplayerGpuSubmittedFrames.Clear();
            multiplayerHandoffPublishedFrames.Clear();
            multiplayerHandoffPublishedTimes.Clear();
            multiplayerPortalPrewarmUntil.Clear();
            multiplayerDedicatedPortalPending = false;
            multiplayerClientShutdownInProgress = false;
            multiplayerProvisionalCacheScanned = false;
            multiplayerRestoreProgress.Clear();
            multiplayerIncomingTransfer = null;
            multiplayerIncomingRecords = null;
            multiplayerDiskCachedRecords.Clear();
            multiplayerRemoteCreationIndex.Clear();
            multiplayerVerifiedPeers.Clear();
            multiplayerPeerFirstSeen.Clear();
            multiplayerSendingPeers.Clear();
            multiplayerPendingChunkAcks.Clear();
            multiplayerPendingRestoreAcks.Clear();
            multiplayerPendingBakeReady.Clear();
            multiplayerServerPeerUid = 0;
            multiplayerLastConnectionStatus = ZNet.ConnectionStatus.None;
            multiplayerOutstandingRequest = null;
            multiplayerOutstandingRequestStarted = 0f;
            nextMultiplayerCellRequestAllowed = 0f;
            multiplayerManifestRevision = 0L;
            multiplayerLastReceivedManifestRevision = -1L;
        }

        void MultiplayerUpdate()
        {
            // Does nothing until networking, routed RPC and a named world all exist.
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
            if (ZNet.instance.GetWorldName() == null) return;

            // A dedicated server never instantiates the ordinary world root that
            // normally forces this file load. Join and world-save notifications
            // can arrive before the following server update, so make the server
            // own the same bounded persistence lifecycle explicitly.
            if (ZNet.instance.IsServer() && !ReferenceEquals(loadedZNet, ZNet.instance) && ZDOMan.instance != null && ZNet.instance.GetWorldUID() != 0)
            {
                LoadState();
            }

            // RPC handlers are registered again whenever ZRoutedRpc is replaced.
            if (!ReferenceEquals(multiplayerRpc, ZRoutedRpc.instance)) RegisterMultiplayerRpc();

            if (ZNet.instance.IsServer())
            {
                // A server checks its peers at most once per second and does none of the guest
                // work below.
                if (Time.realtimeSinceStartup >= nextMultiplayerPeerCheck)
                {
                    nextMultiplayerPeerCheck = Time.realtimeSinceStartup + 1f;
                    ValidateMultiplayerPeers();
                }
                return;
            }

            ZNet.ConnectionStatus connection = ZNet.GetConnectionStatus();
            ZNetPeer server = ZNet.instance.GetServerPeer();
            // connectedServer is 0 when there is no server peer; a reset happens only for a
            // non-zero uid that differs from the stored one.
            long connectedServer = server != null ? server.m_uid : 0L;
            if (connectedServer != 0L && connectedServer != multiplayerServerPeerUid)
            {
                ResetMultiplayerGuestSession(connectedServer, "server peer changed");
            }

            // A reset happens only on the transition out of Connected, so repeated frames while
            // disconnected do not reset again.
            if (connection != ZNet.ConnectionStatus.Connected)
            {
                if (multiplayerLastConnectionStatus == ZNet.ConnectionStatus.Connected)
                    ResetMultiplayerGuestSession(0L, "connection closed");
                multiplayerLastConnectionStatus = connection;
                return;
            }
            multiplayerLastConnectionStatus = connection;

            if (multiplayerRejected) return;

            // An incoming transfer is aborted after MultiplayerReceiveTimeout seconds with no
            // activity.
            if (multiplayerIncomingTransfer != null && Time.realtimeSinceStartup - multiplayerIncomingTransfer.lastActivity > MultiplayerReceiveTimeout)
            {
                AbortIncomingTransfer("receive timeout");
            }
            // An unanswered request times out only while no transfer is active. Removing the cell
            // from the requested set lets it be requested again.
            if (multiplayerIncomingTransfer == null && multiplayerOutstandingRequest.HasValue && Time.realtimeSinceStartup - multiplayerOutstandingRequestStarted > MultiplayerReceiveTimeout)
            {
                multiplayerRequestedCells.Remove(multiplayerOutstandingRequest.Value);
                multiplayerOutstandingRequest = null;
            }
            // Sends a hello every 2 seconds until the manifest arrives.
            if (!multiplayerManifestReceived && Time.realtimeSinceStartup >= nextMultiplayerHello)
            {
                nextMultiplayerHello = Time.realtimeSinceStartup + 2f;
                SendMultiplayerHello();
            }
            StartNearbyManifestCachedVisuals();
            ProcessRemoteCellQueue();
            ProcessPendingRemoteCellLoads();
            UpdateRemoteSpawnSafety();
            UpdatePortalPrewarmRetention();
        }

        void PrewarmRemotePortalDestination(Vector3 target)
        {
            if (!IsMultiplayerGuest()) return;
            // Remote cells within a CellDistanceSquared of 4096 of the target, nearest first.
            var nearby = multiplayerRemoteCells.Values
                .Where(value => CellDistanceSquared(value.cell, target) <= 4096f)
                .OrderBy(value => CellDistanceSquared(value.cell, target))
                .ToList();
            // A dedicated server raises the portal curtain with a 20-second deadline, but only
            // when a nearby cell exists. It builds only the nearest cell, and only if that cell
            // has disk-cached records.
            if (multiplayerRemoteServerDedicated)
            {
                multiplayerDedicatedPortalPending = nearby.Count > 0;
                multiplayerDedicatedPortalTarget = target;
                multiplayerDedicatedPortalDeadline = Time.realtimeSinceStartup + 20f;
                if (nearby.Count == 0) return;
                var remote = nearby[0];
                if (multiplayerDiskCachedRecords.TryGetValue(remote.cell, out var cellRecords))
                {
                    multiplayerPortalPrewarmUntil[remote.cell] = multiplayerDedicatedPortalDeadline;
                    StartRemoteGpuBuild(remote, cellRecords, "portal");
                }
                return;
            }
            // Each cell with cached records is held until now plus MultiplayerChunkAckTimeout,
            // even when it is already built. Only list position 0 gets a full build, so if the
            // nearest cell has no cached records, no cell gets one. The others get provisional
            // visuals unless already built or building.
            for (int index = 0; index < nearby.Count; index++)
            {
                var remote = nearby[index];
                Vector2Int cell = remote.cell;
                if (!multiplayerDiskCachedRecords.TryGetValue(cell, out var cellRecords)) continue;
                multiplayerPortalPrewarmUntil[cell] = Time.realtimeSinceStartup + MultiplayerChunkAckTimeout;
                if (clusters.ContainsKey(cell) && multiplayerRemotePhysicsReady.Contains(cell)) continue;
                if (index == 0)
                {
                    StartRemoteGpuBuild(remote, cellRecords, "portal");
                }
                else if (!clusters.ContainsKey(cell) && !multiplayerRemoteBuildsInProgress.Contains(cell) && !multiplayerProvisionalBuildsInProgress.Contains(cell))
                {
                    multiplayerProvisionalVisualCells.Add(cell);
                    StartProvisionalCachedVisual(remote, cellRecords);
                }
            }
        }

        void UpdatePortalPrewarmRetention()
        {
            if (multiplayerPortalPrewarmUntil.Count == 0) return;
            Vector2Int? current = Player.m_localPlayer != null ? GetCell(Player.m_localPlayer.transform.position) : (Vector2Int?)null;
            // Iterates a key copy so expired holds can be removed during the loop.
            foreach (var cell in multiplayerPortalPrewarmUntil.Keys.ToList())
            {
                // A hold ends once the player stands in that cell with physics ready, or its time
                // has run out.
                if ((current.HasValue && current.Value == cell && multiplayerRemotePhysicsReady.Contains(cell)) ||
                    Time.realtimeSinceStartup >= multiplayerPortalPrewarmUntil[cell])
                {
                    // The terrain and inactive shell stay cached. Only the hold
                    // on the one-chunk portal volume is released here.
                    multiplayerPortalPrewarmUntil.Remove(cell);
                }
            }
            // Drops the dedicated portal flag when the curtain is no longer needed or its deadline
            // has passed.
            if (multiplayerDedicatedPortalPending && (!ShouldHoldRemotePortalCurtain() || Time.realtimeSinceStartup >= multiplayerDedicatedPortalDeadline))
            {
                multiplayerDedicatedPortalPending = false;
            }
        }

        bool ShouldHoldRemotePortalCurtain()
        {
            // Holds only for a dedicated-server guest with a portal arrival pending.
            if (!IsMultiplayerGuest() || !multiplayerRemoteServerDedicated || !multiplayerDedicatedPortalPending) return false;
            if (Time.realtimeSinceStartup >= multiplayerDedicatedPortalDeadline)
            {
                multiplayerDedicatedPortalPending = false;
                return false;
            }
            Vector2Int destination = GetCell(multiplayerDedicatedPortalTarget);
            // A destination that is not a remote cell counts as ready; a remote one needs a
            // cluster, a ready GPU cache and ready physics.
            bool cacheReady = !multiplayerRemoteCells.ContainsKey(destination) ||
                (clusters.ContainsKey(destination) && gpuCacheReadyCells.Contains(destination) && multiplayerRemotePhysicsReady.Contains(destination));
            bool terrainReady = ZoneSystem.instance != null &&
                ZoneSystem.instance.IsZoneLoaded(multiplayerDedicatedPortalTarget) &&
                ZoneSystem.instance.IsActiveAreaLoaded();
            // Recomputes the pending flag on every call, so this query also releases the curtain
            // once both terrain and cache are ready.
            multiplayerDedicatedPortalPending = !terrainReady || !cacheReady;
            return multiplayerDedicatedPortalPending;
        }

        bool IsDedicatedVanillaStreamingReady(Vector2Int? cell = null)
        {
            if (!multiplayerRemoteServerDedicated) return true;
            // ZoneSystem may treat an empty active set as ready. Do not add cache CPU
            // while the dedicated server has not actually reached its normal spawn area.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.IsActiveAreaLoaded()) return false;
            if (!cell.HasValue) return true;
            // Tests the zone at the cell's centre: cell (2, -1) maps to (2.5 * CellSize, 0, -0.5 *
            // CellSize).
            Vector3 position = new Vector3((cell.Value.x + 0.5f) * CellSize, 0f, (cell.Value.y + 0.5f) * CellSize);
            return ZoneSystem.instance.IsZoneLoaded(position);
        }

        /// <summary>
        /// Per-frame CPU budget for builds. It is never exhausted off a dedicated server, and
        /// always exhausted while dedicated streaming is not ready.
        /// </summary>
        bool DedicatedBuildBudgetExhausted()
        {
            if (!multiplayerRemoteServerDedicated) return false;
            if (!IsDedicatedVanillaStreamingReady()) return true;
            // The first call in a new frame records the start time and allows work. Later calls in
            // that frame compare elapsed milliseconds with 1.5, or 3.0 while a portal is pending.
            // Example: a call 2 ms after the start, with no portal pending, reports exhausted.
            if (multiplayerDedicatedBudgetFrame != Time.frameCount)
            {
                multiplayerDedicatedBudgetFrame = Time.frameCount;
                multiplayerDedicatedBudgetStarted = Stopwatch.GetTimestamp();
                return false;
            }
            double elapsed = (Stopwatch.GetTimestamp() - multiplayerDedicatedBudgetStarted) * 1000.0 / Stopwatch.Frequency;
            return elapsed >= (multiplayerDedicatedPortalPending ? 3.0 : 1.5);
        }

        bool ShouldRetainPortalPrewarmCell(Vector2Int cell)
        {
            // A cell is kept if single-player fast retention wants it or its portal hold has not
            // expired.
            return ShouldRetainSinglePlayerFastCell(cell) || (multiplayerPortalPrewarmUntil.TryGetValue(cell, out float until) && Time.realtimeSinceStartup < until);
        }

        void StartRemoteGpuBuild(RemoteCellManifest remote, List<BakedRecord> cellRecords, string reason)
        {
            if (remote == null || cellRecords == null) return;
            // Respects a retry backoff, and yields to a provisional build already running for the
            // cell.
            if (replacementRetryAt.TryGetValue(remote.cell, out float retryAt) && Time.realtimeSinceStartup < retryAt) return;
            if (multiplayerProvisionalBuildsInProgress.Contains(remote.cell)) return;
            // Skips a cell that is already fully built, physics-ready and matches this cacheId
            // with a current replacement.
            if (gpuCacheReadyCells.Contains(remote.cell) && clusters.ContainsKey(remote.cell) && multiplayerRemotePhysicsReady.Contains(remote.cell) &&
                multiplayerRemoteCells.TryGetValue(remote.cell, out var current) && current.cacheId == remote.cacheId &&
                HasCurrentRemoteReplacement(remote.cell, remote.cacheId)) return;
            // Add fails for a cell already queued or building, so each cell has at most one build
            // coroutine.
            if (!multiplayerRemoteBuildsInProgress.Add(remote.cell)) return;
            StartCoroutine(RunRemoteGpuBuild(remote, cellRecords));
        }

        IEnumerator RunRemoteGpuBuild(RemoteCellManifest remote, List<BakedRecord> cellRecords)
        {
            // The session captured here ties this coroutine to the sync session it was started in.
            int session = multiplayerBuildSession;
            try
            {
                // Queue ENTER work without immediately invalidating the cell
                // the guest is already standing inside. Only start it while
                // the guest's dedicated parent has finished native vanilla
                // streaming, then admit at most two of those active builds.
                while (multiplayerRemoteServerDedicated &&
                    (!IsDedicatedVanillaStreamingReady(remote.cell) || multiplayerRemoteBuildsExecuting.Count >= 2))
                {
                    if (!IsRemoteQueuedBuildCurrent(remote, session)) yield break;
                    yield return null;
                }
                if (!IsRemoteQueuedBuildCurrent(remote, session)) yield break;
                multiplayerRemoteBuildsExecuting.Add(remote.cell);
                yield return BuildRemoteGpuCellLocally(remote, cellRecords);
            }
            finally
            {
                // Runs on completion, cancellation or exception. It skips removal when a reset
                // started a new session, because the new session may already own these entries.
                if (session == multiplayerBuildSession)
                {
                    multiplayerRemoteBuildsExecuting.Remove(remote.cell);
                    multiplayerRemoteBuildsInProgress.Remove(remote.cell);
                }
            }

            // Reached only after the build ran. The cell counts toward startup progress only if
            // physics, cluster and GPU group all exist.
            if (multiplayerRemotePhysicsReady.Contains(remote.cell) && clusters.ContainsKey(remote.cell) && gpuBakedGroups.ContainsKey(remote.cell))
            {
                multiplayerStartupReadyCells.Add(remote.cell);
            }
        }

        bool IsRemoteQueuedBuildCurrent(RemoteCellManifest remote, int session)
        {
            // A queued build is current only in the same session, outside client shutdown, and
            // while the cell's manifest still has the same cacheId, record count and fingerprint.
            return session == multiplayerBuildSession &&
                !multiplayerClientShutdownInProgress &&
                multiplayerRemoteCells.TryGetValue(remote.cell, out var current) &&
                current.cacheId == remote.cacheId &&
                current.recordCount == remote.recordCount &&
                current.fingerprint == remote.fingerprint;
        }

        void BeginMultiplayerClientShutdown()
        {
            // Runs only on a guest, and the flag stops a nested call during the reset.
            if (!IsMultiplayerGuest() || multiplayerClientShutdownInProgress) return;
            // While the flag is set, any IsRemoteQueuedBuildCurrent check during the reset reports
            // stale; the flag is cleared again once the reset returns.
            multiplayerClientShutdownInProgress = true;
            ResetMultiplayerGuestSession(0L, "dedicated client shutdown");
            multiplayerClientShutdownInProgress = false;
        }
    }
}
#pragma warning restore CS1591
