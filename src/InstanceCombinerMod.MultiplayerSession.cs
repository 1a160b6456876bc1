/*
 * Runs the multiplayer session between a guest and the server: the version handshake, the manifest
 * of baked cells, routed admin commands and a temporary floor under a guest whose remote cell has
 * no physics yet. RegisterMultiplayerRpc binds every handler, and a non-server then sends a hello
 * with protocol, version, schema and world UID. The server checks the hello, adds the sender to
 * multiplayerVerifiedPeers, tells it whether it may use admin commands and sends the manifest.
 * ValidateMultiplayerPeers disconnects peers that never finish the handshake.
 * ResetMultiplayerGuestSession clears the guest-side state that these steps fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        /// <summary>
        /// Keeps an 8 by 8 box collider under a guest's feet while the cell they stand in has a
        /// remote manifest entry but its physics is not ready yet, or while no manifest has arrived
        /// at all. The collider is removed once that cell's physics has been ready for about three
        /// fixed steps, or at once when debug flying.
        /// </summary>
        private void UpdateRemoteSpawnSafety()
        {
            // Hosts and servers never get the platform; a guest with no spawned player has nothing
            // to hold up.
            if (!IsMultiplayerGuest() || Player.m_localPlayer == null)
            {
                return;
            }
            if (Player.m_localPlayer.IsDebugFlying())
            {
                if (multiplayerSpawnSafety != null)
                {
                    // Destroy takes effect only at the end of the frame, so the collider is
                    // deactivated first to stop it blocking the flying player straight away.
                    multiplayerSpawnSafety.SetActive(false);
                    Destroy(multiplayerSpawnSafety);
                    multiplayerSpawnSafety = null;
                }
                multiplayerSpawnSafetyReadySince = -1f;
                return;
            }

            Vector3 playerPosition = Player.m_localPlayer.transform.position;
            // When the player's own cell has no remote entry, the nearest remote cell within a
            // CellDistanceSquared of 4096 is used instead; if there is none, the player's own cell
            // is kept.
            Vector2Int cell = GetCell(playerPosition);
            if (!multiplayerRemoteCells.ContainsKey(cell))
            {
                // The cast to a nullable pair makes FirstOrDefault return null on an empty result
                // rather than a default pair whose key is cell (0,0).
                KeyValuePair<Vector2Int, RemoteCellManifest>? nearest = multiplayerRemoteCells
                    .Where(entry => CellDistanceSquared(entry.Key, playerPosition) <= 4096f)
                    .OrderBy(entry => CellDistanceSquared(entry.Key, playerPosition))
                    .Cast<KeyValuePair<Vector2Int, RemoteCellManifest>?>()
                    .FirstOrDefault();
                if (nearest.HasValue)
                {
                    cell = nearest.Value.Key;
                }
            }

            // The floor is needed when no manifest has arrived yet, whatever the cell, or when the
            // chosen cell is remote but not yet in multiplayerRemotePhysicsReady.
            if (!multiplayerManifestReceived || (multiplayerRemoteCells.ContainsKey(cell) && !multiplayerRemotePhysicsReady.Contains(cell)))
            {
                // Clearing the timestamp restarts the three-step grace below each time the cell
                // falls back to not ready.
                multiplayerSpawnSafetyReadySince = -1f;
                RemoteCellManifest manifest;
                List<BakedRecord> cachedRecords;
                // While this branch runs, a build from disk-cached records is started for the
                // chosen cell, unless that cell is waiting for a vanilla restore or has no
                // manifest or cached records.
                if (!multiplayerPendingVanillaRestore.Contains(cell) &&
                    multiplayerRemoteCells.TryGetValue(cell, out manifest) &&
                    multiplayerDiskCachedRecords.TryGetValue(cell, out cachedRecords))
                {
                    StartRemoteGpuBuild(manifest, cachedRecords, "safety");
                }
                // The collider is rebuilt only when it is missing or the chosen cell changed. Its
                // height is fixed at creation, 0.35 below the feet. With a 0.5 thick box centred
                // there, the top face sits 0.1 below the player's y.
                if (multiplayerSpawnSafety == null || multiplayerSpawnSafetyCell != cell)
                {
                    if (multiplayerSpawnSafety != null)
                    {
                        Destroy(multiplayerSpawnSafety);
                    }
                    multiplayerSpawnSafety = new GameObject("PUP_MP_SpawnSafety");
                    multiplayerSpawnSafetyCell = cell;
                    multiplayerSpawnSafetyY = playerPosition.y - 0.35f;
                    multiplayerSpawnSafety.AddComponent<BoxCollider>().size = new Vector3(8f, 0.5f, 8f);
                }
                // The platform follows the player in x and z on every call but stays at the stored
                // height, so it does not rise with a falling or jumping player.
                multiplayerSpawnSafety.transform.position = new Vector3(playerPosition.x, multiplayerSpawnSafetyY, playerPosition.z);
                return;
            }

            // From here on the manifest exists and the chosen cell is either not remote or already
            // physics-ready.
            if (multiplayerSpawnSafety == null)
            {
                return;
            }
            // The platform stays for three fixed timesteps of real time after the cell became
            // ready, for example 0.06 s at a fixed step of 0.02. If the platform's own cell never
            // became ready, for instance because the player walked into a non-remote cell, it is
            // removed at once.
            if (multiplayerRemotePhysicsReady.Contains(multiplayerSpawnSafetyCell))
            {
                if (multiplayerSpawnSafetyReadySince < 0f)
                {
                    multiplayerSpawnSafetyReadySince = Time.realtimeSinceStartup;
                }
                if (Time.realtimeSinceStartup - multiplayerSpawnSafetyReadySince < Time.fixedDeltaTime * 3f)
                {
                    multiplayerSpawnSafety.transform.position = new Vector3(playerPosition.x, multiplayerSpawnSafetyY, playerPosition.z);
                    return;
                }
            }
            Destroy(multiplayerSpawnSafety);
            multiplayerSpawnSafety = null;
            multiplayerSpawnSafetyReadySince = -1f;
        }

        /// <summary>
        /// Drops all guest state tied to the current server, used with newServerUid 0 when there is
        /// no server and with the new server's uid on a new connection. Saved state is reloaded
        /// only when there is a new server and the ZNet instance differs from the one it was loaded
        /// for.
        /// </summary>
        private void ResetMultiplayerGuestSession(long newServerUid, string reason)
        {
            InvalidateWearDataReadiness();
            ReleaseZoneBodyGuards();
            if (newServerUid != 0L && !ReferenceEquals(loadedZNet, ZNet.instance))
            {
                LoadState();
            }
            // An incoming transfer is aborted with the given reason before the tables it may write
            // to are cleared below.
            if (multiplayerIncomingTransfer != null)
            {
                AbortIncomingTransfer(reason);
            }
            // The keys are copied with ToList because the generation for every known cell is
            // advanced while the dictionary is being iterated.
            foreach (Vector2Int cell in multiplayerBuildGenerations.Keys.ToList())
            {
                NextRemoteBuildGeneration(cell);
            }
            ReleaseSuppressedRemoteZdos(null);
            multiplayerPendingVanillaRestore.Clear();
            multiplayerRestoredViews.Clear();
            multiplayerRemotePhysicsReady.Clear();
            multiplayerProvisionalVisualCells.Clear();
            multiplayerRemoteBuildsInProgress.Clear();
            multiplayerRemoteBuildsExecuting.Clear();
            // The build session counter is increased rather than reset, so its value differs from
            // the one any build started before this reset holds.
            multiplayerBuildSession++;
            DestroyPendingRemoteFinalVisualHandoffs();
            DestroyPendingRemoteProvisionalVisualPublications();
            multiplayerPendingVisualHandoffs.Clear();
            multiplayerGpuSubmittedFrames.Clear();
            multiplayerHandoffPublishedFrames.Clear();
            multiplayerHandoffPublishedTimes.Clear();
            multiplayerPortalPrewarmUntil.Clear();
            multiplayerRemoteServerDedicated = false;
            multiplayerDedicatedPortalPending = false;
            multiplayerProvisionalCacheScanned = false;
            multiplayerRestoreProgress.Clear();
            // Only cells that came from the remote manifest lose their cluster, records and cache
            // ids; local entries in records and cacheIds are kept.
            foreach (Vector2Int cell in multiplayerRemoteCells.Keys.ToList())
            {
                DestroyRemoteCluster(cell);
                records.Remove(cell);
                cacheIds.Remove(cell);
            }
            multiplayerRemoteCells.Clear();
            multiplayerDiskCachedRecords.Clear();
            multiplayerRemoteCreationIndex.Clear();
            multiplayerRequestedCells.Clear();
            multiplayerPendingLoadCells.Clear();
            multiplayerManifestReceived = false;
            multiplayerServerAdminAllowed = false;
            multiplayerLastReceivedManifestRevision = -1L;
            multiplayerRejected = false;
            // The request and hello timers are set to zero so a new server can be asked right
            // away.
            multiplayerServerPeerUid = newServerUid;
            multiplayerOutstandingRequest = null;
            multiplayerOutstandingRequestStarted = 0f;
            nextMultiplayerCellRequestAllowed = 0f;
            nextMultiplayerHello = 0f;
            if (multiplayerSpawnSafety != null)
            {
                Destroy(multiplayerSpawnSafety);
            }
            multiplayerSpawnSafety = null;
        }

        /// <summary>
        /// Binds every routed RPC name to its handler on the current ZRoutedRpc instance and resets
        /// the manifest, admin and reject flags. Only a non-server sends the hello, and
        /// SendMultiplayerHello does nothing while the server peer's uid is still 0.
        /// </summary>
        private void RegisterMultiplayerRpc()
        {
            multiplayerRpc = ZRoutedRpc.instance;
            multiplayerManifestReceived = false;
            multiplayerServerAdminAllowed = false;
            multiplayerRejected = false;
            multiplayerRpc.Register<ZPackage>(RpcHello, RpcMultiplayerHello);
            multiplayerRpc.Register<ZPackage>(RpcReject, RpcMultiplayerReject);
            multiplayerRpc.Register<ZPackage>(RpcManifest, RpcMultiplayerManifest);
            multiplayerRpc.Register<ZPackage>(RpcZoneBarrier, RpcReceiveZoneBarrier);
            multiplayerRpc.Register<ZPackage>(RpcZoneBarrierAck, RpcReceiveZoneAck);
            multiplayerRpc.Register<ZPackage>(RpcRequestCell, RpcMultiplayerRequestCell);
            multiplayerRpc.Register<ZPackage>(RpcCellFiles, RpcMultiplayerCellFiles);
            multiplayerRpc.Register<ZPackage>(RpcCellChunk, RpcMultiplayerCellChunk);
            multiplayerRpc.Register<ZPackage>(RpcCellAck, RpcMultiplayerCellAck);
            multiplayerRpc.Register<ZPackage>(RpcCellRemoved, RpcMultiplayerCellRemoved);
            multiplayerRpc.Register<ZPackage>(RpcCellRecords, RpcMultiplayerCellRecords);
            multiplayerRpc.Register<ZPackage>(RpcRecordAck, RpcMultiplayerRecordAck);
            multiplayerRpc.Register<ZPackage>(RpcAdminCommand, RpcServerAdminCommand);
            multiplayerRpc.Register<ZPackage>(RpcAdminResult, RpcServerAdminResult);
            multiplayerRpc.Register<ZPackage>(RpcAdminHighlight, RpcServerAdminHighlight);
            multiplayerRpc.Register<ZPackage>(RpcRestoreAck, RpcMultiplayerRestoreAck);
            multiplayerRpc.Register<ZPackage>(RpcRestoreProgress, RpcMultiplayerRestoreProgress);
            multiplayerRpc.Register<ZPackage>(RpcBakeReady, RpcMultiplayerBakeReady);
            if (!ZNet.instance.IsServer())
            {
                SendMultiplayerHello();
            }
        }

        /// <summary>
        /// Sends an admin command from a guest to the server. Going by the server's replies, 1
        /// bakes, 2 restores, 3 is an emergency restore and 4 toggles cluster highlighting. Nothing
        /// is sent until the server has granted admin use, or after this guest was rejected.
        /// </summary>
        private void SendServerAdminCommand(int command)
        {
            if (!multiplayerServerAdminAllowed)
            {
                return;
            }
            if (!IsMultiplayerGuest() || multiplayerRpc == null || multiplayerRejected)
            {
                return;
            }
            // A bake request in a cell listed in restoreSupportCells is handled locally instead.
            // HashSet.Add returns false for a cell already queued, so the rebake coroutine starts
            // at most once per cell and nothing goes to the server.
            if (command == 1 && Player.m_localPlayer != null)
            {
                Vector2Int playerCell = GetCell(Player.m_localPlayer.transform.position);
                if (restoreSupportCells.ContainsKey(playerCell))
                {
                    if (pendingClientRebakes.Add(playerCell))
                    {
                        StartCoroutine(ResumeClientBakeAfterRestore(playerCell, ZNet.instance));
                    }
                    return;
                }
            }
            // While a vanilla restore is pending, every command waits. Commands 1 to 3 also wait
            // during cell loads and incoming transfers, while command 4 may still go through.
            if (multiplayerPendingVanillaRestore.Count != 0 ||
                ((command == 1 || command == 2 || command == 3) &&
                 (multiplayerPendingLoadCells.Count != 0 || multiplayerIncomingTransfer != null || multiplayerIncomingRecords != null)))
            {
                ShowMessage("Please wait for the current synchronization");
                return;
            }
            // A missing server peer or a uid of 0 means there is no target to route to yet.
            ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
            if (serverPeer == null || serverPeer.m_uid == 0L)
            {
                ShowMessage("Server connection is not ready");
                return;
            }

            ZPackage package = new ZPackage();
            package.Write(command);
            if (command == 1)
            {
                Vector2Int cell = Player.m_localPlayer != null ? GetCell(Player.m_localPlayer.transform.position) : Vector2Int.zero;
                // Collects the bake targets in the player's cell that have a ZDO and keeps one
                // entry per ZDO uid, the first one seen.
                List<ZDO> zdos = CollectTargets(cell)
                    .Where(target => target.Item1 != null && target.Item1.GetZDO() != null)
                    .Select(target => target.Item1.GetZDO())
                    .GroupBy(zdo => zdo.m_uid)
                    .Select(group => group.First())
                    .ToList();
                package.Write(cell.x);
                package.Write(cell.y);
                package.Write(zdos.Count);
                // Each target is written as user id, id widened to long, prefab hash and x, y, z.
                // RpcServerAdminCommand reads the same fields in the same order and narrows the id
                // back to uint, so the two lists must change together.
                foreach (ZDO zdo in zdos)
                {
                    package.Write(zdo.m_uid.UserID);
                    package.Write((long)zdo.m_uid.ID);
                    package.Write(zdo.GetPrefab());
                    Vector3 position = zdo.GetPosition();
                    package.Write(position.x);
                    package.Write(position.y);
                    package.Write(position.z);
                }
            }
            else if (command == 2)
            {
                Vector2Int cell = Player.m_localPlayer != null ? GetCell(Player.m_localPlayer.transform.position) : Vector2Int.zero;
                package.Write(cell.x);
                package.Write(cell.y);
            }
            // Commands 3 and 4 carry only the command number.
            multiplayerRpc.InvokeRoutedRPC(serverPeer.m_uid, RpcAdminCommand, new object[] { package });
        }

        /// <summary>
        /// Server-to-guest text reply; a null message is replaced with a generic failure text, and
        /// peer 0 means there is nobody to send it to.
        /// </summary>
        private void SendServerAdminResult(long peer, string message)
        {
            if (multiplayerRpc == null || peer == 0L)
            {
                return;
            }
            ZPackage package = new ZPackage();
            package.Write(message ?? "Server command failed");
            multiplayerRpc.InvokeRoutedRPC(peer, RpcAdminResult, new object[] { package });
        }

        /// <summary>
        /// A server peer whose uid is still 0 never matches, so nothing sent before the connection
        /// is set up is accepted as coming from the server.
        /// </summary>
        private bool IsSenderServerPeer(long sender)
        {
            ZNetPeer serverPeer = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            return serverPeer != null && serverPeer.m_uid != 0L && sender == serverPeer.m_uid;
        }

        private void RpcServerAdminResult(long sender, ZPackage package)
        {
            if (!IsMultiplayerGuest() || !IsSenderServerPeer(sender))
            {
                return;
            }
            ShowMessage(package.ReadString());
        }

        private void SendServerAdminHighlight(long peer, bool allowed, bool toggle)
        {
            if (multiplayerRpc == null || peer == 0L)
            {
                return;
            }
            ZPackage package = new ZPackage();
            package.Write(allowed);
            package.Write(toggle);
            multiplayerRpc.InvokeRoutedRPC(peer, RpcAdminHighlight, new object[] { package });
        }

        /// <summary>
        /// The allowed flag always replaces the guest's admin permission. Revoking it turns
        /// highlighting off if it was on. Toggle is honoured only when allowed, so the server can
        /// send its permission alone with allowed true and toggle false.
        /// </summary>
        private void RpcServerAdminHighlight(long sender, ZPackage package)
        {
            if (!IsMultiplayerGuest() || !IsSenderServerPeer(sender))
            {
                return;
            }
            bool allowed = package.ReadBool();
            bool toggle = package.ReadBool();
            multiplayerServerAdminAllowed = allowed;
            if (!allowed)
            {
                if (highlightEnabled)
                {
                    highlightEnabled = false;
                    RefreshHighlights();
                }
                return;
            }
            if (!toggle)
            {
                return;
            }
            highlightEnabled = !highlightEnabled;
            RefreshHighlights();
            ShowMessage(highlightEnabled ? "Cluster highlighting enabled" : "Cluster highlighting disabled");
        }

        /// <summary>
        /// Server-side handler for the guest's admin commands. The whole payload is read first, in
        /// the order SendServerAdminCommand wrote it.
        /// </summary>
        private void RpcServerAdminCommand(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || multiplayerRpc == null)
            {
                return;
            }
            int command = package.ReadInt();
            Vector2Int bakeCell = default(Vector2Int);
            Vector2Int restoreCell = default(Vector2Int);
            List<DedicatedBakeTarget> targets = null;
            if (command == 1)
            {
                bakeCell = new Vector2Int(package.ReadInt(), package.ReadInt());
                int count = package.ReadInt();
                // The target count is checked before it is used as the list capacity, so a
                // negative or huge count never reaches the allocation.
                if (count < 0 || count > 1000000)
                {
                    SendServerAdminResult(sender, "Invalid bake capability data");
                    return;
                }
                targets = new List<DedicatedBakeTarget>(count);
                for (int i = 0; i < count; i++)
                {
                    targets.Add(new DedicatedBakeTarget
                    {
                        userId = package.ReadLong(),
                        id = (uint)package.ReadLong(),
                        prefabHash = package.ReadInt(),
                        position = new Vector3(package.ReadSingle(), package.ReadSingle(), package.ReadSingle())
                    });
                }
            }
            else if (command == 2)
            {
                restoreCell = new Vector2Int(package.ReadInt(), package.ReadInt());
            }

            // Commands from peers that have not passed the hello check are dropped without any
            // reply.
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null || peer.m_socket == null || !multiplayerVerifiedPeers.Contains(sender))
            {
                return;
            }
            string hostName = peer.m_socket.GetHostName();
            // A non-admin sender receives allowed false, which also clears any permission and
            // highlighting on that guest.
            if (!ZNet.instance.IsAdmin(hostName))
            {
                SendServerAdminHighlight(sender, false, false);
                return;
            }
            // Command 4 is answered with a highlight toggle instead of a text result, and only
            // when no bake, cell load, safe-save restore or world save is in progress.
            if (command == 4)
            {
                if (processing || loadingCells.Count != 0 || safeSaveRestoreInProgress || (ZNet.instance != null && ZNet.instance.IsSaving()))
                {
                    SendServerAdminResult(sender, "Please wait for the current operation");
                    return;
                }
                SendServerAdminHighlight(sender, true, true);
                return;
            }
            if (processing || loadingCells.Count != 0 || safeSaveRestoreInProgress || (ZNet.instance != null && ZNet.instance.IsSaving()))
            {
                SendServerAdminResult(sender, "Please wait for the current operation");
                return;
            }

            // On a dedicated server the requested cell is baked only if its centre lies within a
            // squared horizontal distance of 16384 from the admin's reference position. For
            // example, an offset of (100, 80) gives 10000 + 6400 = 16400, which is rejected.
            Vector3 adminPosition = peer.m_refPos;
            if (command == 1)
            {
                if (IsDedicatedServerRuntime())
                {
                    Vector3 cellCenter = new Vector3((bakeCell.x + 0.5f) * CellSize, adminPosition.y, (bakeCell.y + 0.5f) * CellSize);
                    Vector2 offset = new Vector2(adminPosition.x - cellCenter.x, adminPosition.z - cellCenter.z);
                    if (offset.sqrMagnitude > 16384f)
                    {
                        SendServerAdminResult(sender, "Requested bake cell is too far from the administrator");
                        return;
                    }
                    StartCoroutine(BakeDedicatedAdminCell(bakeCell, targets, sender));
                    return;
                }
                // Off a dedicated server, the requested cell and target list are ignored and the
                // cell at the admin's reference position is baked.
                SendServerAdminResult(sender, "Server accepted bake command");
                StartCoroutine(BakeCell(GetCell(adminPosition)));
                return;
            }
            if (command == 2)
            {
                // A restore is started only for cells that IsManuallyRestorableCell accepts; other
                // cells get a not-baked reply.
                if (!IsManuallyRestorableCell(restoreCell))
                {
                    SendServerAdminResult(sender, "Cell is not baked");
                    return;
                }
                SendServerAdminResult(sender, "Server accepted restore command");
                StartCoroutine(UnbakeCell(restoreCell));
                return;
            }
            if (command == 3)
            {
                SendServerAdminResult(sender, "Server accepted emergency restore");
                StartCoroutine(RestoreAllParked());
                return;
            }
            // Any other command number falls through to here.
            SendServerAdminResult(sender, "Invalid server command");
        }

        /// <summary>
        /// The server compares each of these four fields, so their order must match the reads in
        /// RpcMultiplayerHello. Nothing is sent while the RPC object is missing or the server peer
        /// uid is 0.
        /// </summary>
        private void SendMultiplayerHello()
        {
            ZNetPeer serverPeer = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            long serverUid = multiplayerRpc != null && serverPeer != null ? serverPeer.m_uid : 0L;
            if (serverUid == 0L)
            {
                return;
            }
            ZPackage message = new ZPackage();
            message.Write(MultiplayerProtocol);
            message.Write(MultiplayerVersion);
            message.Write(CacheSchema);
            message.Write(ZNet.instance.GetWorldUID());
            multiplayerRpc.InvokeRoutedRPC(serverUid, RpcHello, new object[] { message });
        }

        /// <summary>
        /// Server side of the handshake. A differing protocol, version or schema string gets a
        /// reject. The world UID is checked only when the guest sent a non-zero one.
        /// </summary>
        private void RpcMultiplayerHello(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            string protocol = package.ReadString();
            string version = package.ReadString();
            string schema = package.ReadString();
            long clientWorldUid = package.ReadLong();
            if (protocol != MultiplayerProtocol || version != MultiplayerVersion || schema != CacheSchema ||
                (clientWorldUid != 0L && clientWorldUid != ZNet.instance.GetWorldUID()))
            {
                SendMultiplayerReject(sender, "PUP FPS 1.0.38 is required");
                return;
            }
            // HashSet.Add returns false on a repeated hello, so the permission and manifest are
            // sent only the first time. The first-seen entry is dropped in both cases so the
            // handshake timeout cannot fire for a verified peer.
            bool newlyVerified = multiplayerVerifiedPeers.Add(sender);
            multiplayerPeerFirstSeen.Remove(sender);
            if (!newlyVerified)
            {
                return;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            string hostName = peer != null && peer.m_socket != null ? peer.m_socket.GetHostName() : "";
            // An unknown or empty host name counts as not admin.
            SendServerAdminHighlight(sender, !string.IsNullOrEmpty(hostName) && ZNet.instance.IsAdmin(hostName), false);
            SendMultiplayerManifest(sender);
        }

        /// <summary>
        /// A null reason falls back to a generic mismatch text.
        /// </summary>
        private void SendMultiplayerReject(long peer, string reason)
        {
            ZPackage package = new ZPackage();
            package.Write(reason ?? "PUP FPS version mismatch");
            multiplayerRpc.InvokeRoutedRPC(peer, RpcReject, new object[] { package });
        }

        /// <summary>
        /// The rejected flag blocks any later admin command from this guest, and the guest asks the
        /// server to disconnect it if the link is still up.
        /// </summary>
        private void RpcMultiplayerReject(long sender, ZPackage package)
        {
            if (!IsMultiplayerGuest() || !IsSenderServerPeer(sender))
            {
                return;
            }
            multiplayerRejected = true;
            ShowMessage(package.ReadString());
            ZRpc serverRpc = ZNet.instance.GetServerRPC();
            if (serverRpc != null && serverRpc.IsConnected())
            {
                serverRpc.Invoke("Disconnect");
            }
        }

        /// <summary>
        /// Server-only check over connected peers. A peer that is not verified is timed from the
        /// first time it is seen here and dropped once MultiplayerHandshakeTimeout has passed.
        /// Peers with uid 0 are skipped and are not counted as connected.
        /// </summary>
        private void ValidateMultiplayerPeers()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            HashSet<long> connected = new HashSet<long>();
            foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
            {
                if (peer == null || peer.m_uid == 0L)
                {
                    continue;
                }
                connected.Add(peer.m_uid);
                if (multiplayerVerifiedPeers.Contains(peer.m_uid))
                {
                    continue;
                }
                float firstSeen;
                if (!multiplayerPeerFirstSeen.TryGetValue(peer.m_uid, out firstSeen))
                {
                    multiplayerPeerFirstSeen[peer.m_uid] = Time.realtimeSinceStartup;
                }
                else if (!(Time.realtimeSinceStartup - firstSeen < MultiplayerHandshakeTimeout))
                {
                    // Exceptions from the error call or the socket close are swallowed so the
                    // remaining peers are still checked. The first-seen entry is removed, so a
                    // peer that is still listed restarts its timer on the next pass.
                    try
                    {
                        peer.m_rpc.Invoke("Error", new object[] { ZNet.ConnectionStatus.ErrorVersion });
                        peer.m_socket.Close();
                    }
                    catch (Exception)
                    {
                    }
                    multiplayerPeerFirstSeen.Remove(peer.m_uid);
                }
            }
            // Verified peers, pending restore acks and first-seen times are pruned to the peers
            // still connected, so a uid that reconnects has to do the handshake again.
            multiplayerVerifiedPeers.RemoveWhere(uid => !connected.Contains(uid));
            foreach (HashSet<long> pendingAcks in multiplayerPendingRestoreAcks.Values)
            {
                pendingAcks.RemoveWhere(uid => !connected.Contains(uid));
            }
            foreach (long uid in multiplayerPeerFirstSeen.Keys.Where(uid => !connected.Contains(uid)).ToList())
            {
                multiplayerPeerFirstSeen.Remove(uid);
            }
        }

        /// <summary>
        /// Manifest layout: protocol, version, schema, world UID, taken from the stored worldUid
        /// when there is no ZNet instance, then the revision and dedicated flag. After these come
        /// the cell count and, per cell, x, y, cache id, record count and fingerprint.
        /// </summary>
        private ZPackage BuildMultiplayerManifest()
        {
            long currentWorldUid = ZNet.instance != null ? ZNet.instance.GetWorldUID() : worldUid;
            ZPackage package = new ZPackage();
            package.Write(MultiplayerProtocol);
            package.Write(MultiplayerVersion);
            package.Write(CacheSchema);
            package.Write(currentWorldUid);
            package.Write(multiplayerManifestRevision);
            package.Write(IsDedicatedServerRuntime());
            // Only cells with a non-empty cache id that is not the restore-pending marker and that
            // are not waiting for a world-save restore are listed. The count is written after this
            // filter so it matches the entries that follow.
            List<Vector2Int> cells = records.Keys.Where(cell =>
            {
                string cacheId;
                return cacheIds.TryGetValue(cell, out cacheId) && !string.IsNullOrEmpty(cacheId) &&
                       cacheId != RestorePendingCacheId && !pendingWorldSaveRestores.Contains(cell);
            }).ToList();
            package.Write(cells.Count);
            foreach (Vector2Int cell in cells)
            {
                List<BakedRecord> cellRecords = records[cell];
                package.Write(cell.x);
                package.Write(cell.y);
                package.Write(cacheIds[cell]);
                package.Write(cellRecords.Count);
                package.Write(GetCellFingerprint(cellRecords));
            }
            return package;
        }

        /// <summary>
        /// Only verified peers get a manifest. Zone barriers for every active ticket are sent to
        /// the peer just before the manifest.
        /// </summary>
        private void SendMultiplayerManifest(long peer)
        {
            if (multiplayerRpc == null || !multiplayerVerifiedPeers.Contains(peer))
            {
                return;
            }
            foreach (KeyValuePair<long, Vector2Int> ticket in activeZoneTickets)
            {
                SendZoneBarrier(ticket.Key, ticket.Value, true, new long[] { peer });
            }
            multiplayerRpc.InvokeRoutedRPC(peer, RpcManifest, new object[] { BuildMultiplayerManifest() });
        }

        /// <summary>
        /// The revision is raised once per broadcast, not once per peer, so every verified peer
        /// gets the same revision. The peer set is copied first and walked as that copy.
        /// </summary>
        private void BroadcastMultiplayerManifest()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || multiplayerRpc == null)
            {
                return;
            }
            multiplayerManifestRevision++;
            foreach (long peer in multiplayerVerifiedPeers.ToList())
            {
                SendMultiplayerManifest(peer);
            }
        }
    }
}
