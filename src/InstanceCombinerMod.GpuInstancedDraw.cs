/*
 * Draws baked building cells with instanced GPU draw calls each frame and handles the per-frame
 * work around that drawing. A startup cache-loading counter is computed from the multiplayer cell
 * sets, and OnGUI shows it once loading has stayed active for two seconds. Player movement is
 * smoothed into a travel velocity that gives a predicted position. Collider activation uses that
 * position to switch each clustered cell's colliders on or off, and builds roof-query indexes for
 * cells it turns off. EnableGpuBakedRenderTest batches mesh filters into chunks of up to 1023
 * matrices and hides the cluster's own renderers, and DrawGpuRenderTest frustum-culls and submits
 * those chunks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        /// <summary>
        /// Computes the multiplayer startup counter. On the first pass after a manifest arrives, it
        /// takes a snapshot of the nearby remote cells that are eligible. On every call it then
        /// counts how many still-eligible snapshot cells have become ready. When all of them are
        /// ready, or none were eligible, it sets the completed flag. From then on, every call
        /// resets the display and returns early.
        /// </summary>
        private void UpdateMultiplayerCacheLoadingProgress()
        {
            if (!multiplayerManifestReceived)
            {
                // Without a manifest there is nothing to measure, so any counter on screen is
                // cleared.
                ResetCacheLoadingProgress();
                return;
            }

            // On a dedicated server the whole update waits until vanilla streaming reports ready.
            // The progress state is left as it is rather than reset, so a counter that is already
            // visible keeps its last values.
            if (multiplayerRemoteServerDedicated &&
                !IsDedicatedVanillaStreamingReady(null))
            {
                return;
            }

            Vector3 playerPosition = Player.m_localPlayer.transform.position;
            // Distances are compared squared, which avoids square roots. This can be a const only
            // because MultiplayerRequestRadius is a compile-time constant.
            const float requestRadiusSquared = MultiplayerRequestRadius * MultiplayerRequestRadius;
            // The snapshot is taken only once, so cells that enter the radius later never join the
            // total. This keeps the denominator from growing while the player walks.
            if (!multiplayerStartupProgressCaptured)
            {
                multiplayerStartupProgressCells.Clear();
                multiplayerStartupProgressCells.UnionWith(multiplayerRemoteCells.Keys.Where(cell =>
                    CellDistanceSquared(cell, playerPosition) <= requestRadiusSquared &&
                    (!multiplayerRemoteServerDedicated ||
                        IsDedicatedVanillaStreamingReady(cell)) &&
                    !multiplayerPendingVanillaRestore.Contains(cell)));
                multiplayerStartupProgressCaptured = true;
                // An empty snapshot counts as finished straight away, so no counter is shown when
                // nothing nearby needs loading.
                multiplayerStartupProgressCompleted =
                    multiplayerStartupProgressCells.Count == 0;
            }
            if (multiplayerStartupProgressCompleted)
            {
                ResetCacheLoadingProgress();
                return;
            }

            // Snapshot cells are filtered again on every call with the same eligibility rules. A
            // cell that leaves the radius, drops out of the remote set or goes back to pending
            // vanilla restore stops counting. Example: 10 captured cells, 2 walk out of range, and
            // the total becomes 8.
            List<Vector2Int> requiredCells = multiplayerStartupProgressCells.Where(cell =>
                multiplayerRemoteCells.ContainsKey(cell) &&
                !multiplayerPendingVanillaRestore.Contains(cell) &&
                CellDistanceSquared(cell, playerPosition) <= requestRadiusSquared &&
                (!multiplayerRemoteServerDedicated ||
                    IsDedicatedVanillaStreamingReady(cell))).ToList();
            int total = requiredCells.Count;
            foreach (Vector2Int cell in requiredCells)
            {
                // A cell counts as ready only if all of these hold: it has a cluster, its GPU
                // cache is ready, its visuals are not suppressed and its remote physics is ready.
                // If any one is missing, the cell is not added on this call.
                if (!clusters.ContainsKey(cell) ||
                    !gpuCacheReadyCells.Contains(cell) ||
                    suppressedVisualCells.Contains(cell) ||
                    !multiplayerRemotePhysicsReady.Contains(cell) ||
                    multiplayerPendingVanillaRestore.Contains(cell))
                {
                    continue;
                }

                // Ready cells go into a set that this method never removes from. A cell that once
                // qualified keeps counting even if one of its conditions lapses later.
                multiplayerStartupReadyCells.Add(cell);
            }
            // completed is counted against the current required list, so ready cells that have
            // since dropped out of it are ignored.
            int completed = requiredCells.Count(cell =>
                multiplayerStartupReadyCells.Contains(cell));
            // total can be zero here when every captured cell has dropped out, and that also ends
            // the startup display.
            if (total <= 0 || completed >= total)
            {
                multiplayerStartupProgressCompleted = true;
                ResetCacheLoadingProgress();
                return;
            }

            // The start time is stamped only on the first active call, so the two-second delay
            // below has a fixed starting point.
            if (!cacheLoadingProgressActive)
            {
                cacheLoadingProgressActive = true;
                cacheLoadingProgressStarted = Time.realtimeSinceStartup;
            }

            // The clamp keeps completed within 0..total. The count taken from requiredCells cannot
            // exceed total anyway.
            cacheLoadingProgressCompleted = Mathf.Clamp(
                completed,
                0,
                total);
            cacheLoadingProgressTotal = total;
            // The counter appears only after progress has been active for two seconds of real
            // time, so short loads never flash text. realtimeSinceStartup does not follow
            // Time.timeScale.
            cacheLoadingProgressVisible =
                Time.realtimeSinceStartup -
                    cacheLoadingProgressStarted >= 2f;
        }

        /// <summary>
        /// Returns every display field to the hidden idle state. OnGUI checks both the visible flag
        /// and the total, so either one alone stops drawing.
        /// </summary>
        private void ResetCacheLoadingProgress()
        {
            cacheLoadingProgressActive = false;
            cacheLoadingProgressVisible = false;
            cacheLoadingProgressStarted = 0f;
            cacheLoadingProgressCompleted = 0;
            cacheLoadingProgressTotal = 0;
        }

        /// <summary>
        /// Unity IMGUI callback that draws the counter centred near the top of the screen, with a
        /// dark shadow copy behind it.
        /// </summary>
        private void OnGUI()
        {
            if (!cacheLoadingProgressVisible || cacheLoadingProgressTotal <= 0)
            {
                return;
            }

            // The styles are built lazily inside OnGUI because GUI.skin is only usable there. The
            // shadow style copies the main style and changes only its text colour, to 90% opaque
            // black.
            if (cacheLoadingProgressStyle == null)
            {
                cacheLoadingProgressStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 20,
                    fontStyle = FontStyle.Bold
                };
                cacheLoadingProgressStyle.normal.textColor = Color.white;
                cacheLoadingProgressShadowStyle = new GUIStyle(
                    cacheLoadingProgressStyle);
                cacheLoadingProgressShadowStyle.normal.textColor =
                    new Color(0f, 0f, 0f, 0.9f);
            }

            // total is above zero because of the guard above, so the division is safe. Example: 3
            // of 7 zones gives 42.86, which rounds to 43 percent.
            int percent = Mathf.Clamp(
                Mathf.RoundToInt(cacheLoadingProgressCompleted * 100f /
                    cacheLoadingProgressTotal),
                0,
                100);
            // Produces text such as "Cache loading: 3 / 7 zones (43%)".
            string label = string.Format(
                "Cache loading: {0} / ",
                cacheLoadingProgressCompleted) +
                string.Format(
                "{0} zones ({1}%)",
                cacheLoadingProgressTotal,
                percent);
            // The width is capped at 640 pixels and shrinks on narrow screens to leave 10 pixels
            // on each side. The label box sits 92 pixels from the top and is 34 pixels tall.
            float width = Mathf.Min(640f, Screen.width - 20f);
            Rect area = new Rect(
                (Screen.width - width) * 0.5f,
                92f,
                width,
                34f);
            // The shadow is drawn first, 2 pixels right and down, so the white label drawn over it
            // stays readable on bright scenes.
            GUI.Label(
                new Rect(area.x + 2f, area.y + 2f, area.width, area.height),
                label,
                cacheLoadingProgressShadowStyle);
            GUI.Label(area, label, cacheLoadingProgressStyle);
        }

        /// <summary>
        /// Keeps an exponential moving average of the player's horizontal velocity.
        /// GetPredictedPlayerPosition reads the result.
        /// </summary>
        private void UpdateTravelPrediction()
        {
            Vector3 currentPlayerPosition = Player.m_localPlayer.transform.position;
            // A zero previous position is treated as having no earlier sample, so the first frame
            // only records the position.
            if (previousPlayerPosition != Vector3.zero)
            {
                Vector3 frameMovement = currentPlayerPosition - previousPlayerPosition;
                frameMovement.y = 0f;
                // Movements under 0.05 units per frame (0.0025 squared) are ignored. Standing
                // still therefore keeps the last direction instead of fading it toward zero.
                if (frameMovement.sqrMagnitude > 0.0025f)
                {
                    // Dividing by delta time turns per-frame movement into units per second. The
                    // 0.001 floor stops a near-zero frame time from producing a huge spike.
                    Vector3 frameVelocity = frameMovement /
                        Mathf.Max(Time.deltaTime, 0.001f);
                    // Each sample moves the average 20% of the way toward the new velocity.
                    // Example: an average of (0,0,0) and a velocity of (10,0,0) give (2,0,0).
                    smoothedTravelDirection = Vector3.Lerp(
                        smoothedTravelDirection,
                        frameVelocity,
                        0.2f);
                }
            }

            previousPlayerPosition = currentPlayerPosition;
        }

        /// <summary>
        /// Looks about two seconds ahead along the smoothed velocity, capped at one CellSize so a
        /// spike never predicts farther than one cell. Example: 5 units per second gives 10 units
        /// ahead unless CellSize is smaller. The height stays at the player's own.
        /// </summary>
        private Vector3 GetPredictedPlayerPosition()
        {
            Vector3 predicted = Player.m_localPlayer.transform.position +
                Vector3.ClampMagnitude(smoothedTravelDirection * 2f, CellSize);
            predicted.y = Player.m_localPlayer.transform.position.y;
            return predicted;
        }

        /// <summary>
        /// Returns a flat unit direction taken from the main camera. It falls back to the player's
        /// facing when there is no camera, and to world forward when the view points almost
        /// straight up or down.
        /// </summary>
        private static Vector3 GetHorizontalViewForward()
        {
            Camera mainCamera = Camera.main;
            Vector3 forward = mainCamera != null && mainCamera.transform != null ?
                mainCamera.transform.forward :
                Player.m_localPlayer.transform.forward;
            forward.y = 0f;
            return forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
        }

        /// <summary>
        /// Sort key for ordering zones: the player's own cell comes first. After it come cells
        /// ahead of the view, then cells to the side, then cells behind, each band ordered by
        /// squared distance.
        /// </summary>
        private static float GetForwardZonePriority(Vector2Int cell,
            Vector2Int playerCell,
            Vector3 playerPosition,
            Vector3 viewForward)
        {
            if (cell == playerCell)
            {
                return -1000000000f;
            }

            // Cell centres sit at half-cell offsets. y is copied from the player and then zeroed,
            // so only the horizontal direction counts.
            Vector3 toCell = new Vector3((cell.x + 0.5f) * CellSize,
                playerPosition.y,
                (cell.y + 0.5f) * CellSize) - playerPosition;
            toCell.y = 0f;
            float distanceSquared = toCell.sqrMagnitude;
            // The dot product is the cosine of the angle between the view and the cell direction.
            // The cutoffs of ±0.35 fall at roughly 70 and 110 degrees. A cell centred on the
            // player counts as ahead.
            float direction = distanceSquared > 0.001f ?
                Vector3.Dot(toCell / Mathf.Sqrt(distanceSquared), viewForward) :
                1f;
            float band = direction >= 0.35f ? 0f : direction >= -0.35f ? 1f : 2f;
            // The million-unit band offset outweighs squared distance only while that distance
            // stays under one million, about 1000 units. Example: a cell behind at squared
            // distance 400 scores 2000400, which sorts after an ahead cell at 900000.
            return band * 1000000f + distanceSquared;
        }

        /// <summary>
        /// Switches the colliders of clustered cells on or off. A cell stays active if any of these
        /// hold: it is inside the radius of the player or the predicted position, it is the
        /// player's cell, or it is kept by a zone body, an actor or portal prewarm.
        /// </summary>
        private void UpdateColliderActivation()
        {
            // The set is rebuilt from scratch on each call, so cells that no body guard adds any
            // more drop out.
            activeBodyCollisionCells.Clear();
            foreach (ZoneBodyGuard bodyGuard in zoneBodies)
            {
                if (bodyGuard != null)
                {
                    bodyGuard.AddActiveCollisionCells(activeBodyCollisionCells);
                }
            }

            // The body-cell set is still refreshed when there is no local player; only the
            // per-cell switching is skipped.
            if (Player.m_localPlayer == null)
            {
                return;
            }
            Vector3 playerPosition = Player.m_localPlayer.transform.position;
            Vector3 predictedPlayerPosition = GetPredictedPlayerPosition();

            Vector2Int playerCell = GetCell(playerPosition);
            foreach (KeyValuePair<Vector2Int, GameObject> pair in clusters)
            {
                if (pair.Value == null)
                {
                    continue;
                }

                Vector3 cellCenter = new Vector3(
                    (pair.Key.x + 0.5f) * CellSize,
                    playerPosition.y,
                    (pair.Key.y + 0.5f) * CellSize);
                bool currentlyActive = colliderCellActive.TryGetValue(
                    pair.Key,
                    out bool stored) && stored;
                // An active cell is tested against ColliderDisableRadius and an inactive one
                // against ColliderEnableRadius. Turning colliders on and turning them off can
                // therefore happen at different distances.
                float activationRadius = currentlyActive ?
                    ColliderDisableRadius : ColliderEnableRadius;
                float activationRadiusSquared = activationRadius * activationRadius;
                bool shouldActivate =
                    activeBodyCollisionCells.Contains(pair.Key) ||
                    ShouldRetainActorCollisionCell(pair.Key) ||
                    ShouldRetainPortalPrewarmCell(pair.Key) ||
                    pair.Key == playerCell ||
                    (cellCenter - playerPosition).sqrMagnitude <=
                        activationRadiusSquared ||
                    (cellCenter - predictedPlayerPosition).sqrMagnitude <=
                        activationRadiusSquared;
                // Colliders are walked only on a cell's first visit or when its wanted state
                // flips. Otherwise every child collider of every cluster would be visited each
                // frame.
                if (!colliderCellActive.ContainsKey(pair.Key) ||
                    currentlyActive != shouldActivate)
                {
                    // Any old roof index is dropped. A new one is built only when the cell is
                    // being turned off, so its disabled colliders can still be queried through the
                    // index.
                    inactiveRoofQueries.Remove(pair.Key);
                    RoofQueryIndex index = shouldActivate ? null : new RoofQueryIndex
                    {
                        root = pair.Value
                    };
                    // Passing true also returns colliders on inactive child objects.
                    foreach (Collider collider in pair.Value
                        .GetComponentsInChildren<Collider>(true))
                    {
                        if (collider == null)
                        {
                            continue;
                        }
                        // Protected support colliders stay enabled in an inactive cell. They are
                        // left out of the roof index, since they remain real colliders.
                        bool protectedSupport = !shouldActivate &&
                            IsProtectedSupportCollider(pair.Key, collider);
                        if (index != null && !protectedSupport)
                        {
                            IndexRoofQueryShape(index, collider);
                        }
                        collider.enabled = shouldActivate || protectedSupport;
                    }
                    if (index != null)
                    {
                        inactiveRoofQueries[pair.Key] = index;
                    }
                    colliderCellActive[pair.Key] = shouldActivate;
                    // The revision is bumped on every state change, so code that caches collision
                    // coverage can tell that it is stale.
                    collisionCoverageRevision++;
                }
            }
        }

        /// <summary>
        /// Splits the collider's object name on underscores and reads fields 2, 3 and 4 as sub-x,
        /// sub-z and index. Example: "a_b_3_7_12" yields 3, 7 and 12. Fewer than five fields, or
        /// any non-numeric field, returns false.
        /// </summary>
        private static bool TryGetColliderCoordinates(Collider collider,
            out int subX,
            out int subZ,
            out int colliderIndex)
        {
            subX = subZ = colliderIndex = -1;
            string[] parts = collider.gameObject.name.Split('_');
            return parts.Length >= 5 &&
                int.TryParse(parts[2], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out subX) &&
                int.TryParse(parts[3], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out subZ) &&
                int.TryParse(parts[4], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out colliderIndex);
        }

        /// <summary>
        /// Decides whether a collider must stay enabled when its cell is turned off. A "*" entry
        /// protects the whole cell. A collider whose name cannot be parsed is also protected.
        /// Otherwise the key has the form "subX:subZ:index", for example "3:7:12".
        /// </summary>
        private bool IsProtectedSupportCollider(Vector2Int cell,
            Collider collider)
        {
            if (!protectedSupportColliders.TryGetValue(cell,
                    out HashSet<string> protectedKeys) ||
                protectedKeys.Count == 0)
            {
                return false;
            }
            if (protectedKeys.Contains("*"))
            {
                return true;
            }
            if (!TryGetColliderCoordinates(collider,
                out int subX,
                out int subZ,
                out int colliderIndex))
            {
                return true;
            }
            return protectedKeys.Contains(string.Format("{0}:{1}:{2}",
                subX,
                subZ,
                colliderIndex));
        }

        /// <summary>
        /// Per-frame instanced draw of every baked cell. It first resets crystal submission and
        /// commits pending remote publications and handoffs. It then refreshes the frustum planes
        /// only when the camera has changed, culls per cell and per group, and submits the chunks.
        /// Cells that drew then publish and may be reparked.
        /// </summary>
        private void DrawGpuRenderTest()
        {
            ResetCrystalSubmission();
            CommitRemoteProvisionalVisualPublicationsBeforeDraw();
            CommitRemoteFinalVisualHandoffsBeforeDraw();
            Vector3 playerPosition = Player.m_localPlayer.transform.position;
            Camera renderCamera = Camera.main;
            bool useGpuCulling = renderCamera != null;
            // The planes are recomputed when visibility is marked dirty, the camera object
            // changes, or the camera moves more than 0.1 units. A turn of more than 0.25 degrees,
            // or a change in field of view or aspect, also triggers it. Otherwise the cached cell
            // and group visibility is reused.
            bool refreshGpuFrustum = useGpuCulling && (
                gpuCullVisibilityDirty ||
                gpuCullCamera != renderCamera ||
                (gpuCullCameraPosition -
                    renderCamera.transform.position).sqrMagnitude >
                        0.01f ||
                Quaternion.Angle(gpuCullCameraRotation,
                    renderCamera.transform.rotation) > 0.25f ||
                Mathf.Abs(gpuCullCameraFieldOfView -
                    renderCamera.fieldOfView) > 0.01f ||
                Mathf.Abs(gpuCullCameraAspect -
                    renderCamera.aspect) > 0.001f);
            if (refreshGpuFrustum)
            {
                GeometryUtility.CalculateFrustumPlanes(renderCamera,
                    gpuFrustumPlanes);
                gpuCullCamera = renderCamera;
                gpuCullCameraPosition = renderCamera.transform.position;
                gpuCullCameraRotation = renderCamera.transform.rotation;
                gpuCullCameraFieldOfView = renderCamera.fieldOfView;
                gpuCullCameraAspect = renderCamera.aspect;
                gpuCullVisibilityDirty = false;
            }

            foreach (KeyValuePair<Vector2Int,
                List<GpuDrawGroup>> pair in gpuBakedGroups)
            {
                // Cells with a pending solo bake publication skip culling, so they are always
                // submitted and can publish this frame.
                bool publicationOwnedVisual = pendingSoloBakePublications
                    .ContainsKey(pair.Key);
                // Suppressed cells are skipped, except in single player when their GPU cache is
                // ready.
                if (suppressedVisualCells.Contains(pair.Key) &&
                    !(ZNet.IsSinglePlayer &&
                        gpuCacheReadyCells.Contains(pair.Key)))
                    continue;

                bool visibleByCurrentCamera = true;
                if (useGpuCulling && !publicationOwnedVisual)
                {
                    // The cell's combined bounds are tested first, so an off-screen cell skips all
                    // its groups. After a refresh, a cell with no bounds stays visible. Without a
                    // refresh, the cached result is used, and a cell never tested defaults to
                    // visible.
                    if (refreshGpuFrustum &&
                        TryGetGpuCellWorldBounds(pair.Key,
                            pair.Value,
                            out Bounds cellBounds))
                    {
                        visibleByCurrentCamera = GeometryUtility
                            .TestPlanesAABB(gpuFrustumPlanes, cellBounds);
                        gpuCellCameraVisible[pair.Key] = visibleByCurrentCamera;
                    }
                    else if (!refreshGpuFrustum &&
                        !gpuCellCameraVisible.TryGetValue(
                            pair.Key,
                            out visibleByCurrentCamera))
                    {
                        visibleByCurrentCamera = true;
                    }
                    if (!visibleByCurrentCamera)
                    {
                        continue;
                    }
                }

                Vector3 cellCenter = new Vector3(
                    (pair.Key.x + 0.5f) * CellSize,
                    playerPosition.y,
                    (pair.Key.y + 0.5f) * CellSize);
                // The cell centre uses the player's height, so this is really horizontal distance.
                float playerDistance = Vector3.Distance(
                    playerPosition,
                    cellCenter
                );
                bool drewAnyGpuChunk = false;
                bool highlightedZone = ShouldDrawCellHighlight(pair.Key);
                foreach (GpuDrawGroup group in pair.Value)
                {
                    if (group == null || group.mesh == null ||
                        group.material == null)
                        continue;
                    if (useGpuCulling && !publicationOwnedVisual)
                    {
                        if (refreshGpuFrustum)
                        {
                            EnsureGpuGroupWorldBounds(group);
                            // A group with no computable bounds counts as visible.
                            group.cameraVisible = !group.hasWorldBounds ||
                                GeometryUtility.TestPlanesAABB(
                                    gpuFrustumPlanes,
                                    group.worldBounds);
                        }
                        if (!group.cameraVisible)
                        {
                            continue;
                        }
                    }

                    // An enabled group keeps tessellation until 128 units away. A disabled group
                    // turns it back on only inside ColliderDisableRadius. The material keyword is
                    // touched only when the wanted state changes.
                    if (group.usesTessellation)
                    {
                        bool want = group.tessellationEnabled
                            ? playerDistance < 128f
                            : playerDistance < ColliderDisableRadius;
                        if (want != group.tessellationEnabled)
                        {
                            group.tessellationEnabled = want;
                            if (want)
                            {
                                group.material.EnableKeyword(
                                    "TESSELATION_ON");
                            }
                            else
                            {
                                group.material.DisableKeyword(
                                    "TESSELATION_ON");
                            }
                        }
                    }

                    // When crystal visuals take the group, it counts as drawn and its chunks are
                    // skipped. Highlighted zones bypass this, so the highlight material covers
                    // every group.
                    if (!highlightedZone &&
                        SubmitCrystalVisuals(group, renderCamera))
                    {
                        drewAnyGpuChunk = true;
                        continue;
                    }

                    Material renderMaterial = group.material;
                    if (highlightedZone)
                    {
                        // Material group 0 is looked up as 1 for the highlight material.
                        int materialGroup = GetMaterialGroup(
                            group.material);
                        renderMaterial = GetGpuHighlightMaterial(group.material,
                            materialGroup == 0 ? 1 : materialGroup);
                    }

                    // Chunks built by EnableGpuBakedRenderTest hold at most 1023 matrices, which
                    // is the per-call limit of DrawMeshInstanced.
                    foreach (Matrix4x4[] chunk in group.chunks)
                    {
                        if (highlightedZone)
                        {
                            // Highlight draws pass receiveShadows false. Both paths turn shadow
                            // casting off and target renderCamera; a null camera means Unity draws
                            // in every camera.
                            Graphics.DrawMeshInstanced(
                                group.mesh,
                                group.subMesh,
                                renderMaterial,
                                chunk,
                                chunk.Length,
                                null,
                                ShadowCastingMode.Off,
                                false,
                                0,
                                renderCamera
                            );
                        }
                        else
                        {
                            Graphics.DrawMeshInstanced(
                                group.mesh,
                                group.subMesh,
                                group.material,
                                chunk,
                                chunk.Length,
                                null,
                                ShadowCastingMode.Off,
                                receiveShadows: true,
                                0,
                                renderCamera
                            );
                        }
                        drewAnyGpuChunk = true;
                    }
                }

                // Only cells that actually submitted something publish and record the frame.
                // CommitRemoteVisualHandoffsBeforeMainCameraCull hides vanilla renderers only for
                // cells recorded in the current frame.
                if (drewAnyGpuChunk)
                {
                    PublishSoloBakeAfterDraw(pair.Key);
                    multiplayerGpuSubmittedFrames[pair.Key] = Time.frameCount;
                    if (singlePlayerVisualHandoffStarted.TryGetValue(
                            pair.Key, out float handoffStartedAt))
                    {
                        if (singlePlayerVisualHandoffNeedsParking.Contains(pair.Key))
                        {
                            // Reparking requires the cell to be parkable and this component to be
                            // active. The Add on singlePlayerReparkRunning fails if the cell is
                            // already being reparked. Handoff entries are removed only after a
                            // repark, so a blocked cell tries again on its next drawn frame.
                            if (CanParkSinglePlayerCell(pair.Key) &&
                                isActiveAndEnabled &&
                                gameObject.activeInHierarchy &&
                                singlePlayerReparkRunning.Add(pair.Key))
                            {
                                ReparkBakedCell(pair.Key);
                                singlePlayerVisualHandoffNeedsParking.Remove(
                                    pair.Key);
                                singlePlayerVisualHandoffStarted.Remove(
                                    pair.Key);
                                singlePlayerReparkRunning.Remove(pair.Key);
                            }
                        }
                        else
                        {
                            // A handoff that needs no parking finishes as soon as its cell draws
                            // once.
                            singlePlayerVisualHandoffStarted.Remove(
                                pair.Key);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs only on dedicated-server sessions. It hides the vanilla renderers and LOD groups of
        /// pending handoffs, but only for cells whose GPU chunks were submitted in this same frame.
        /// Hiding therefore happens only once GPU drawing for the cell has begun.
        /// </summary>
        private void CommitRemoteVisualHandoffsBeforeMainCameraCull()
        {
            if (!multiplayerRemoteServerDedicated ||
                multiplayerPendingVisualHandoffs.Count == 0)
            {
                return;
            }
            // The keys are copied with ToList because entries are removed inside the loop.
            foreach (Vector2Int cell in multiplayerPendingVisualHandoffs.Keys.ToList())
            {
                if (!multiplayerGpuSubmittedFrames.TryGetValue(cell,
                        out int submittedFrame) ||
                    submittedFrame != Time.frameCount)
                {
                    continue;
                }
                foreach (RemoteVisualHandoff handoff in
                    multiplayerPendingVisualHandoffs[cell])
                {
                    if (handoff == null)
                    {
                        continue;
                    }
                    // Only renderers that were enabled at handoff time are recorded under the
                    // handoff id, without duplicates. Every listed renderer is switched off
                    // regardless.
                    if (!hiddenRenderers.TryGetValue(
                            handoff.id,
                            out List<MeshRenderer> hidden))
                    {
                        hiddenRenderers[handoff.id] = hidden =
                            new List<MeshRenderer>();
                    }
                    foreach (MeshRenderer renderer in handoff.enabledRenderers)
                    {
                        if (renderer != null && !hidden.Contains(renderer))
                        {
                            hidden.Add(renderer);
                        }
                    }
                    foreach (MeshRenderer renderer in handoff.allRenderers)
                    {
                        if (renderer != null)
                        {
                            renderer.enabled = false;
                        }
                    }
                    // LOD groups follow the same pattern: enabled ones are recorded without
                    // duplicates, and all listed ones are disabled.
                    if (!hiddenLodGroups.TryGetValue(
                            handoff.id,
                            out List<LODGroup> hiddenGroups))
                    {
                        hiddenLodGroups[handoff.id] = hiddenGroups =
                            new List<LODGroup>();
                    }
                    foreach (LODGroup lodGroup in handoff.enabledLodGroups)
                    {
                        if (lodGroup != null && !hiddenGroups.Contains(lodGroup))
                        {
                            hiddenGroups.Add(lodGroup);
                        }
                    }
                    foreach (LODGroup lodGroup in handoff.allLodGroups)
                    {
                        if (lodGroup != null)
                        {
                            lodGroup.enabled = false;
                        }
                    }
                }
                // Once a cell's handoffs are applied, all of its per-cell handoff bookkeeping is
                // cleared.
                multiplayerPendingVisualHandoffs.Remove(cell);
                multiplayerGpuSubmittedFrames.Remove(cell);
                multiplayerHandoffPublishedFrames.Remove(cell);
                multiplayerHandoffPublishedTimes.Remove(cell);
            }
        }

        /// <summary>
        /// Returns the union of a cell's group bounds and caches it per cell. When no group has
        /// bounds it returns false and caches nothing, so the next call tries again.
        /// EnableGpuBakedRenderTest clears this cache when it rebuilds the cell.
        /// </summary>
        private bool TryGetGpuCellWorldBounds(Vector2Int cell,
            List<GpuDrawGroup> groups,
            out Bounds bounds)
        {
            if (gpuCellWorldBounds.TryGetValue(cell,
                    out bounds))
            {
                return true;
            }

            bool hasBounds = false;
            bounds = new Bounds();
            foreach (GpuDrawGroup group in groups)
            {
                if (group == null)
                {
                    continue;
                }
                EnsureGpuGroupWorldBounds(group);
                if (!group.hasWorldBounds)
                {
                    continue;
                }
                if (!hasBounds)
                {
                    bounds = group.worldBounds;
                    hasBounds = true;
                }
                else
                {
                    bounds.Encapsulate(group.worldBounds);
                }
            }

            if (hasBounds)
            {
                gpuCellWorldBounds[cell] = bounds;
            }
            return hasBounds;
        }

        /// <summary>
        /// Computes a group's world box once, by transforming the mesh's local box with every
        /// instance matrix. The result is kept through hasWorldBounds.
        /// </summary>
        private static void EnsureGpuGroupWorldBounds(GpuDrawGroup group)
        {
            if (group.hasWorldBounds || group.mesh == null)
            {
                return;
            }

            Bounds localBounds = group.mesh.bounds;
            bool initialized = false;
            Bounds aggregate = default;
            foreach (Matrix4x4[] chunk in group.chunks)
            {
                if (chunk == null)
                {
                    continue;
                }
                foreach (Matrix4x4 matrix in chunk)
                {
                    Vector3 worldCenter = matrix.MultiplyPoint3x4(
                        localBounds.center);
                    Vector3 extents = localBounds.extents;
                    // Each world extent is the sum of the local extents weighted by the absolute
                    // rotation-and-scale entries. Example: a 90-degree turn about Y swaps the x
                    // and z extents.
                    Vector3 worldExtents = new Vector3(
                        Mathf.Abs(matrix.m00) * extents.x +
                            Mathf.Abs(matrix.m01) * extents.y +
                            Mathf.Abs(matrix.m02) * extents.z,
                        Mathf.Abs(matrix.m10) * extents.x +
                            Mathf.Abs(matrix.m11) * extents.y +
                            Mathf.Abs(matrix.m12) * extents.z,
                        Mathf.Abs(matrix.m20) * extents.x +
                            Mathf.Abs(matrix.m21) * extents.y +
                            Mathf.Abs(matrix.m22) * extents.z);
                    Bounds instanceBounds = new Bounds(
                        worldCenter,
                        worldExtents * 2f);
                    if (!initialized)
                    {
                        aggregate = instanceBounds;
                        initialized = true;
                    }
                    else
                    {
                        aggregate.Encapsulate(instanceBounds);
                    }
                }
            }

            // A group with no matrices stays without bounds, is treated as visible, and is
            // computed again on the next call.
            if (!initialized)
            {
                return;
            }
            // Expand grows the box's size by 4 units, which is 2 units on each side.
            aggregate.Expand(4f);
            group.worldBounds = aggregate;
            group.hasWorldBounds = true;
        }

        /// <summary>
        /// Rebuilds a cell's GPU draw groups from its targets and then hides the cluster's own
        /// renderers. Any previous GPU state for the cell is removed first.
        /// </summary>
        private void EnableGpuBakedRenderTest(Vector2Int cell,
            List<(ZNetView view, Piece piece)> targets,
            GameObject cluster)
        {
            RemoveGpuBakedCell(cell, true);
            List<GpuDrawGroup> groups = new List<GpuDrawGroup>();
            // The key combines the mesh instance id, the submesh index and the material instance
            // id. Every filter that shares all three falls into one instanced batch.
            Dictionary<string, (Mesh mesh, int subMesh, Material material,
                List<Matrix4x4> transforms)> grouped =
                new Dictionary<string, (Mesh, int, Material, List<Matrix4x4>)>(
                    StringComparer.Ordinal);

            foreach ((ZNetView view, Piece piece) in targets)
            {
                foreach (MeshFilter filter in GetRemoteGpuVisualMeshFilters(
                    TargetRoot(view, piece)))
                {
                    MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                    // For pieces, disabled renderers are skipped. When piece is null, disabled
                    // renderers are still included.
                    if (renderer == null || piece != null &&
                        !renderer.enabled)
                        continue;
                    if (filter.sharedMesh == null) continue;
                    // A renderer whose every material is crystal_window_lod is skipped entirely. A
                    // renderer with no materials is not skipped here, but it adds nothing because
                    // the submesh loop below has no material to pair with.
                    if (renderer.sharedMaterials.Length > 0 &&
                        renderer.sharedMaterials.All(material => material != null &&
                            NormalizeMaterialName(material.name).Equals(
                                "crystal_window_lod",
                                StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    // The loop stops at the smaller of the submesh count and the material count,
                    // so extra submeshes or extra materials are ignored.
                    for (int sub = 0;
                         sub < filter.sharedMesh.subMeshCount && sub < renderer.sharedMaterials.Length;
                         sub++)
                    {
                        Material material = renderer.sharedMaterials[sub];
                        if (material == null) continue;
                        string key = string.Format(CultureInfo.InvariantCulture,
                            "{0}|{1}|{2}",
                            filter.sharedMesh.GetInstanceID(),
                            sub,
                            material.GetInstanceID());
                        if (!grouped.TryGetValue(key, out var group))
                        {
                            group = (filter.sharedMesh, sub, material, new List<Matrix4x4>());
                            grouped[key] = group;
                        }
                        // The world matrix is captured now, so later moves do not show until the
                        // cell is rebuilt.
                        group.transforms.Add(filter.transform.localToWorldMatrix);
                    }
                }
            }

            foreach (var group in grouped.Values)
            {
                // Each group gets its own copy of the material with instancing on, so the keyword
                // changes made in DrawGpuRenderTest affect only this copy. tessellationEnabled
                // starts true.
                Material gpuMaterial = UnityEngine.Object.Instantiate(group.material);
                gpuMaterial.enableInstancing = true;
                GpuDrawGroup drawGroup = new GpuDrawGroup
                {
                    mesh = group.mesh,
                    subMesh = group.subMesh,
                    material = gpuMaterial,
                    usesTessellation = gpuMaterial.IsKeywordEnabled(
                        "TESSELATION_ON"),
                    tessellationEnabled = true
                };
                // Splits the transforms into arrays of at most 1023. Example: 2500 transforms
                // become 1023, 1023 and 454.
                for (int i = 0; i < group.transforms.Count; i += 1023)
                {
                    drawGroup.chunks.Add(group.transforms.Skip(i).Take(1023).ToArray());
                }
                groups.Add(drawGroup);
            }

            // Only enabled renderers on active objects that are neither shadow-only nor crystal
            // markers are hidden. Shadow-only renderers stay, while the GPU draws use
            // ShadowCastingMode.Off.
            List<MeshRenderer> hiddenRenderers = new List<MeshRenderer>();
            foreach (MeshRenderer renderer in cluster.GetComponentsInChildren<MeshRenderer>(false))
            {
                if (renderer == null || !renderer.enabled ||
                    renderer.shadowCastingMode ==
                        ShadowCastingMode.ShadowsOnly ||
                    renderer.GetComponent<CrystalVisualMarker>() != null)
                    continue;
                hiddenRenderers.Add(renderer);
                renderer.enabled = false;
            }

            // The bounds and visibility caches are cleared and the dirty flag forces a frustum
            // refresh, because the new groups can change the cell's extent.
            gpuBakedGroups[cell] = groups;
            gpuCellWorldBounds.Remove(cell);
            gpuCellCameraVisible.Remove(cell);
            gpuCullVisibilityDirty = true;
            gpuClusterHidden[cell] = hiddenRenderers;
            BuildRoofDepthRenderers(cell, cluster, groups);
            BuildCompositeAshwoodDepthRenderers(cell, cluster, targets);
        }

        /// <summary>
        /// Hides the cluster renderers again for a cell that already has a complete GPU visual.
        /// Unlike the build path, it also scans inactive objects. It adds to the existing hidden
        /// list without duplicates, and still disables renderers that were already listed.
        /// </summary>
        private void HideClusterRenderersForGpu(Vector2Int cell,
            GameObject root)
        {
            if (root == null || !HasCompleteGpuVisual(cell))
                return;
            if (!gpuClusterHidden.TryGetValue(cell, out List<MeshRenderer> hiddenRenderers))
            {
                hiddenRenderers = new List<MeshRenderer>();
                gpuClusterHidden[cell] = hiddenRenderers;
            }

            foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (renderer == null || !renderer.enabled ||
                    renderer.shadowCastingMode ==
                        ShadowCastingMode.ShadowsOnly ||
                    renderer.GetComponent<CrystalVisualMarker>() != null)
                    continue;
                if (!hiddenRenderers.Contains(renderer))
                    hiddenRenderers.Add(renderer);
                renderer.enabled = false;
            }
        }
    }
}
